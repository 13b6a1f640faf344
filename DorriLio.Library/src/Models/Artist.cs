namespace DorriLio.Library.Models;

/// <summary>An artist in the library. (<see cref="SortName"/> is an optional spelling of the
/// artist name used for ordering.)</summary>
public sealed record Artist
{
    /// <summary>
    /// Null until the artist has been stored and given an id.
    /// </summary>
    public long? Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Null when no separate ordering spelling is set.
    /// </summary>
    public string? SortName { get; init; }
}
