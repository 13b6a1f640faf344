namespace DorriLio.Library.Models;

/// <summary>A track together with the names needed to display it — artist, album, and the
/// album's artwork.</summary>
public sealed record TrackWithNames
{
    public required Track Track { get; init; }
    /// <summary>
    /// Required non-null here, so rows lacking an artist or album name must supply a value.
    /// </summary>
    public required string ArtistName { get; init; }
    public required string AlbumTitle { get; init; }
    public string? ArtworkPath { get; init; }
}
