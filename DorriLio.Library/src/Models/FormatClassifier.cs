namespace DorriLio.Library.Models;

/// <summary>
/// Classifies library items using the same vocabulary the scan summary uses. For
/// groups, the first matching label in priority order wins (DSD, MQA, Hi-Res, CD,
/// Lossy). DSD labels from file extension (.dsf, .dff); MQA from metadata. Hi-Res =
/// PCM sample rate &gt; 48 kHz or bit depth &gt; 16; CD = otherwise native PCM;
/// Lossy has no PCM source rate (bit depth null).
/// </summary>
public static class FormatClassifier
{
    public static FormatClass Classify(IFormatClassifiable item)
    {
        // Order matters: DSD and MQA are checked before the rate and depth tests, so an MQA group
        // at 44100/16 still reads Mqa.
        if (item.DsdTrackCount > 0) return FormatClass.Dsd;
        if (item.MqaTrackCount > 0) return FormatClass.Mqa;
        // Example: 44100 Hz at 24 bits is HiRes; 48000 Hz at 16 bits falls through to Cd.
        if (item.MaxSampleRate is > 48_000 || item.MaxBitDepth is > 16) return FormatClass.HiRes;
        // A non-null depth at or below 16 with rate at most 48000 means native PCM.
        if (item.MaxBitDepth is not null) return FormatClass.Cd;
        return FormatClass.Lossy;
    }

    /// <summary>
    /// Track-level classifier. Mirrors <see cref="Classify"/> but reads from a
    /// single track's audio-property fields.
    /// </summary>
    public static FormatClass ClassifyTrack(Track track)
    {
        // The match is case-sensitive, so "DSF" would not be labelled DSD here.
        if (track.FileFormat is "dsf" or "dff") return FormatClass.Dsd;
        if (track.IsMQA) return FormatClass.Mqa;
        if (track.SampleRate is > 48_000 || track.BitDepth is > 16) return FormatClass.HiRes;
        if (track.BitDepth is not null) return FormatClass.Cd;
        return FormatClass.Lossy;
    }
}
