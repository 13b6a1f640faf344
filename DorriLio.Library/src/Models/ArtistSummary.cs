namespace DorriLio.Library.Models;

/// <summary>
/// Aggregated artist statistics for the browse button row. Includes format-label
/// flags so the UI can show badges per scan vocabulary (DSD/Hi-Res/CD/Lossy)
/// without fetching the individual tracks. Not persisted — materialized by
/// <c>BrowseQueries.ArtistSummaries</c>.
/// </summary>
public sealed record ArtistSummary : IFormatClassifiable
{
    public required long Id { get; init; }
    public required string Name { get; init; }
    public bool IsFavorite { get; init; }
    public int AlbumCount { get; init; }
    public int TrackCount { get; init; }
    /// <summary>
    /// Read by FormatClassifier: above 48000 counts as Hi-Res even when MaxBitDepth is 16 or null.
    /// </summary>
    public int? MaxSampleRate { get; init; }
    /// <summary>
    /// Null means no track reported a bit depth, which the classifier labels Lossy unless DSD or
    /// MQA counts are positive.
    /// </summary>
    public int? MaxBitDepth { get; init; }
    /// <summary>
    /// Any positive count makes the whole artist DSD, whatever the sample rate or bit depth.
    /// </summary>
    public int DsdTrackCount { get; init; }
    public int LossyTrackCount { get; init; }
    public int MqaTrackCount { get; init; }
}
