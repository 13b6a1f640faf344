/*
 * Holds one audio file's metadata and audio properties, which FormatClassifier.ClassifyTrack reads
 * to pick its format label.
 */
namespace DorriLio.Library.Models;

/// <summary>
/// A single playable audio file. Audio properties populated post-scan.
/// </summary>
public sealed record Track
{
    public long? Id { get; init; }
    public required string Title { get; init; }
    public long? AlbumId { get; init; }
    public long? ArtistId { get; init; }
    public string? Genre { get; init; }
    public int? TrackNo { get; init; }
    public int? DiscNo { get; init; }
    public required int DurationMs { get; init; }
    public required string FilePath { get; init; }
    /// <summary>
    /// ClassifyTrack gives DSD only for the exact strings "dsf" or "dff", with no leading dot.
    /// </summary>
    public string? FileFormat { get; init; }
    public int? SampleRate { get; init; }
    /// <summary>
    /// With no DSD or MQA flag, 44100 Hz and 16 bits classify as CD, while 96000 Hz or 24 bits
    /// classify as Hi-Res. A null value at 48000 Hz or less classifies as Lossy.
    /// </summary>
    public int? BitDepth { get; init; }
    public long? FileSize { get; init; }
    public DateTime? DateAdded { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsMQA { get; init; }
    public int? MqaOriginalSampleRate { get; init; }
}
