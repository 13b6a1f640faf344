namespace DorriLio.Library.Models;

/// <summary>A row shape for a library album listing, carrying the artist name, track count,
/// and format-classification counts. Implements <see cref="IFormatClassifiable"/>.</summary>
public sealed record AlbumSummary : IFormatClassifiable
{
    /// <summary>
    /// Required and non-nullable, unlike Album.Id, because summary rows describe albums already
    /// stored.
    /// </summary>
    public required long Id { get; init; }
    public required string Title { get; init; }
    public string? ArtistName { get; init; }
    public int? Year { get; init; }
    public string? ArtworkPath { get; init; }
    public int TrackCount { get; init; }
    public bool IsFavorite { get; init; }
    /// <summary>
    /// Null when no track reports a sample rate; otherwise the highest across the album's tracks.
    /// </summary>
    public int? MaxSampleRate { get; init; }
    public int? MaxBitDepth { get; init; }
    /// <summary>
    /// These counts feed the IFormatClassifiable classification; zero means no matching tracks.
    /// </summary>
    public int DsdTrackCount { get; init; }
    public int LossyTrackCount { get; init; }
    public int MqaTrackCount { get; init; }
}
