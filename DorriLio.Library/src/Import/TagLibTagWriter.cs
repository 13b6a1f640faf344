/*
 * Writes the chosen TagEdits fields into an audio file's tags through TagLib and saves the file,
 * opening it the same way the reader does.
 */
using System;
using TagLib;

namespace DorriLio.Library.Import;

/// <summary>
/// Tag fields to write with TagLib: null leaves a field unchanged, an empty
/// string clears it.
/// </summary>
public sealed record TagEdits
{
    public string Title { get; init; }
    public string Artist { get; init; }
    public string Album { get; init; }
    public string Genre { get; init; }
    public int? Year { get; init; }
    public int? TrackNo { get; init; }
}

public sealed class TagLibTagWriter
{
    public void Write(string filePath, TagEdits edits)
    {
        using var file = TagLibFile.Open(filePath);
        if (edits.Title != null) file.Tag.Title = NullIfEmpty(edits.Title);
        // An empty artist replaces the performer list with an empty one, not a single blank name.
        if (edits.Artist != null)
            file.Tag.Performers = edits.Artist.Length == 0 ? System.Array.Empty<string>() : new[] { edits.Artist };
        if (edits.Album != null) file.Tag.Album = NullIfEmpty(edits.Album);
        if (edits.Genre != null)
            file.Tag.Genres = edits.Genre.Length == 0 ? System.Array.Empty<string>() : new[] { edits.Genre };
        // Negative values are stored as 0, which TagLibMetadataReader reads back as no year, so -3
        // becomes 0.
        if (edits.Year is { } year) file.Tag.Year = (uint)Math.Max(year, 0);
        if (edits.TrackNo is { } track) file.Tag.Track = (uint)Math.Max(track, 0);
        // Save runs even when every edit is null.
        file.Save();
    }

    private static string NullIfEmpty(string value) => value.Length == 0 ? null : value;
}
