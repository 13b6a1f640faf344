namespace DorriLio.Library.Models;

/// <summary>A named, ordered playlist of tracks.</summary>
public sealed record Playlist
{
    /// <summary>
    /// Null until stored; CreatedAt may likewise be absent.
    /// </summary>
    public long? Id { get; init; }
    public required string Name { get; init; }
    public DateTime? CreatedAt { get; init; }
}
