namespace DorriLio.Library.Models;

/// <summary>
/// Aggregated genre statistics. Includes format-label flags for per-button
/// badging. Not persisted — materialized by <c>BrowseQueries.GenreSummaries</c>.
/// </summary>
public sealed record GenreSummary : IFormatClassifiable
{
    public required string Name { get; init; }
    public bool IsFavorite { get; init; }
    public int TrackCount { get; init; }
    /// <summary>
    /// Same thresholds as ArtistSummary: above 48000 means Hi-Res.
    /// </summary>
    public int? MaxSampleRate { get; init; }
    /// <summary>
    /// Null here, with no DSD or MQA tracks, classifies the genre as Lossy.
    /// </summary>
    public int? MaxBitDepth { get; init; }
    /// <summary>
    /// A single DSD track outranks every other label for the genre.
    /// </summary>
    public int DsdTrackCount { get; init; }
    public int LossyTrackCount { get; init; }
    public int MqaTrackCount { get; init; }
}
