/*
 * Reads tags and audio properties through TagLib into TrackMetadata, turning blank strings and
 * zero numbers into null. Read lets TagLib exceptions reach its caller, while ReadArtwork turns
 * any failure into null. Both open files through TagLibFile.Open, which picks the TagLib file type
 * from the extension.
 */
using System.IO;
using System.Linq;
using TagLib;

namespace DorriLio.Library.Import;

public sealed record TrackMetadata
{
    public string Title { get; init; }
    public string Artist { get; init; }
    public string Album { get; init; }
    public string AlbumArtist { get; init; }
    public string Genre { get; init; }
    public int? Year { get; init; }
    public int? TrackNo { get; init; }
    public int? DiscNo { get; init; }
    public int DurationMs { get; init; }
    public int? SampleRate { get; init; }
    public int? BitDepth { get; init; }
    public bool IsMQA { get; init; }
    public int? MqaOriginalSampleRate { get; init; }
}

public sealed class TagLibMetadataReader : IMetadataReader
{
    public byte[] ReadArtwork(string filePath)
    {
        try
        {
            using var file = TagLibFile.Open(filePath);
            var bytes = file.Tag.Pictures.FirstOrDefault()?.Data?.Data;
            // An empty picture is treated as no picture.
            return bytes is { Length: > 0 } ? bytes : null;
        }
        catch
        {
            return null;
        }
    }

    public TrackMetadata Read(string filePath)
    {
        using var file = TagLibFile.Open(filePath);
        var tag = file.Tag;
        var props = file.Properties;
        // MQA files carry their encoder and original rate in Xiph comment fields.
        var xiph = file.GetTag(TagTypes.Xiph) as TagLib.Ogg.XiphComment;
        // IsMQA is set only when this field holds non-blank text; a file without a Xiph tag gives
        // null here.
        var mqaEncoder = NonEmpty(xiph?.GetFirstField("MQAENCODER"));
        return new TrackMetadata
        {
            Title = NonEmpty(tag.Title),
            Artist = NonEmpty(tag.FirstPerformer),
            Album = NonEmpty(tag.Album),
            AlbumArtist = NonEmpty(tag.FirstAlbumArtist),
            Genre = NonEmpty(tag.FirstGenre),
            Year = tag.Year == 0 ? null : (int)tag.Year,
            TrackNo = tag.Track == 0 ? null : (int)tag.Track,
            DiscNo = tag.Disc == 0 ? null : (int)tag.Disc,
            DurationMs = (int)(props?.Duration.TotalMilliseconds ?? 0),
            SampleRate = props?.AudioSampleRate,
            BitDepth = props is { BitsPerSample: > 0 } ? props.BitsPerSample : null,
            IsMQA = mqaEncoder != null,
            MqaOriginalSampleRate = int.TryParse(xiph?.GetFirstField("ORIGINALSAMPLERATE"), out var rate) ? rate : null,
        };
    }

    private static string NonEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

}

internal static class TagLibFile
{
    internal static TagLib.File Open(string filePath)
    {
        // The lowercased extension becomes a TagLib type key, so Song.FLAC opens as taglib/flac; a
        // file with no extension is left for TagLib to detect.
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        return ext.Length > 0
            ? TagLib.File.Create(filePath, "taglib/" + ext, ReadStyle.Average)
            : TagLib.File.Create(filePath);
    }
}
