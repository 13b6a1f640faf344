/*
 * Imports WAV files made by TestLibrary through LibraryImporter and checks what lands in the
 * library: per-run counts, tag values read back through BrowseQueries, edits written with
 * TagLibTagWriter and picked up by RefreshTrack, and how tracks are grouped into albums.
 */
using DorriLio.Library.Import;
using DorriLio.Library.Models;

namespace DorriLio.Tests;

public class ImportTests
{
    [Fact]
    public void ImportingAFolderCountsImportsDuplicatesAndFailures()
    {
        using var lib = new TestLibrary();
        lib.Wav("a/1.wav", "One", "Ann", "Blue", "Jazz", track: 1);
        lib.Wav("a/2.wav", "Two", "Ann", "Blue", "Jazz", track: 2, rate: 96000, bits: 24);
        // A .flac file holding text counts as a failure; the .txt file is not a music file and is
        // counted nowhere.
        File.WriteAllText(Path.Combine(lib.Music, "a", "broken.flac"), "not audio");
        File.WriteAllText(Path.Combine(lib.Music, "a", "notes.txt"), "skipped: not a music file");

        var first = lib.Importer.ImportFolder(lib.Music);
        // The second run finds both WAVs already in the library and skips them as duplicates; the
        // broken file fails again.
        var second = lib.Importer.ImportFolder(lib.Music);

        Assert.Equal((2, 0, 1), (first.Imported, first.SkippedDuplicates, first.Failed));
        Assert.EndsWith("broken.flac", first.FirstFailure!.FilePath);
        Assert.Equal((0, 2, 1), (second.Imported, second.SkippedDuplicates, second.Failed));
        var two = lib.Browse.AllTracksWithNames().Single(t => t.Track.Title == "Two");
        Assert.Equal(("Ann", "Blue", "Jazz", 2, 96000, 24, "wav"),
            (two.ArtistName, two.AlbumTitle, two.Track.Genre, two.Track.TrackNo, two.Track.SampleRate, two.Track.BitDepth, two.Track.FileFormat));
        // 200 ms comes from the 0.2 s default length; the format is the bare extension in lower
        // case.
        Assert.Equal(200, two.Track.DurationMs);
    }

    [Fact]
    public void TagEditIsWrittenToTheFileAndRefreshedInTheLibrary()
    {
        using var lib = new TestLibrary();
        var path = lib.Wav("a/1.wav", "Old Title", "Ann", "Blue", "Jazz", track: 1);
        lib.Importer.ImportFolder(lib.Music);
        var imported = lib.Tracks.Find(path)!;
        var (id, added) = (imported.Id, imported.DateAdded);
        // Marked favourite before the edit so the refresh can be seen to keep it.
        lib.Tracks.SetFavorite(id!.Value, true);

        // The empty genre ends up as a null genre; fields left out of TagEdits, such as the
        // artist, stay as they were in the file.
        new TagLibTagWriter().Write(path, new TagEdits { Title = "New Title", Genre = "", TrackNo = 7 });
        // RefreshTrack returns true when it rereads the file and saves a change.
        Assert.True(lib.Importer.RefreshTrack(path));

        var track = lib.Tracks.Find(path)!;
        // Same id and favourite flag: the refresh updates the existing row.
        Assert.Equal(("New Title", null, 7, id, true), (track.Title, track.Genre, track.TrackNo, track.Id, track.IsFavorite));
        // The date added is read back as UTC, so saving the track again keeps it.
        Assert.Equal((added, DateTimeKind.Utc), (track.DateAdded, track.DateAdded!.Value.Kind));
        Assert.Equal("Ann", new TagLibMetadataReader().Read(path).Artist);
        // Nothing changed since, so a second refresh saves nothing.
        Assert.False(lib.Importer.RefreshTrack(path));
    }

    [Fact]
    public void TracksInOneFolderByDifferentArtistsShareAnAlbumWithNoArtist()
    {
        using var lib = new TestLibrary();
        lib.Wav("mix/1.wav", "One", "Ann", "Mix", "Pop", track: 1);
        lib.Wav("mix/2.wav", "Two", "Bob", "Mix", "Pop", track: 2);
        // Same artist and album title as a track in "mix", but in another folder, so it forms a
        // separate album.
        lib.Wav("other/1.wav", "Three", "Ann", "Mix", "Pop", track: 1);
        lib.Importer.ImportFolder(lib.Music);

        var albums = lib.Browse.AlbumSummaries();
        // The mix folder's two artists give one album under "Various Artists" with two tracks; the
        // other folder gives Ann's one-track album.
        Assert.Equal(2, albums.Count);
        Assert.Contains(albums, a => a.ArtistName == "Various Artists" && a.TrackCount == 2);
        Assert.Contains(albums, a => a.ArtistName == "Ann" && a.TrackCount == 1);
    }
}
