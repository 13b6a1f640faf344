namespace DorriLio.Library.Models;

/// <summary>An album in the library. <see cref="ArtworkPath"/> is the path to the album's
/// artwork, or <see langword="null"/> if there is none. (<see cref="IsFavorite"/> indicates the
/// album is marked as a favorite.)</summary>
public sealed record Album
{
    /// <summary>
    /// Null until the album has been stored and assigned an id; a record built for insertion leaves
    /// it unset.
    /// </summary>
    public long? Id { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Nullable, so an album can exist without a linked artist.
    /// </summary>
    public long? ArtistId { get; init; }
    public int? Year { get; init; }
    public string? ArtworkPath { get; init; }
    public bool IsFavorite { get; init; }
}
