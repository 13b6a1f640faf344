/*
 * Checks the library's browse summaries for albums, artists and genres against a two-album
 * fixture, together with their track lists and favourite flags. It also checks the order in which
 * format classes are chosen. Each fact builds a fresh TestLibrary and disposes it at the end.
 */
using DorriLio.Library.Database;
using DorriLio.Library.Models;

namespace DorriLio.Tests;

public class BrowseTests
{
    [Fact]
    public void AlbumsScreenSummariesTracksAndFavourites()
    {
        using var lib = new TestLibrary().WithTwoAlbums();

        var albums = lib.Browse.AlbumSummaries();
        // The fixture yields exactly two albums, Blue and Red, in this order.
        Assert.Equal(["Blue", "Red"], albums.Select(a => a.Title));
        var blue = albums[0];
        // Blue is Ann's three-track 2020 album and classifies as CD; Red classifies as hi-res.
        Assert.Equal(("Ann", 3, 2020, FormatClass.Cd), (blue.ArtistName, blue.TrackCount, blue.Year, FormatClassifier.Classify(blue)));
        Assert.Equal(FormatClass.HiRes, FormatClassifier.Classify(albums[1]));
        // Disc, then track order.
        Assert.Equal(["Blue One", "Blue Two", "Blue Three"], lib.Browse.Tracks(blue.Id).Select(t => t.Title));

        // Only the album marked here should appear among the favourites.
        lib.Albums.SetFavorite(blue.Id, true);
        Assert.Equal(["Blue"], lib.Browse.FavoriteAlbumSummaries().Select(a => a.Title));
    }

    [Fact]
    public void ArtistsScreenSummariesTracksAndFavourites()
    {
        using var lib = new TestLibrary().WithTwoAlbums();

        var artists = lib.Browse.ArtistSummaries();
        Assert.Equal(["Ann", "Bob"], artists.Select(a => a.Name));
        // Ann has one album of three tracks, so her artist summary shares Blue's CD class.
        Assert.Equal((1, 3, FormatClass.Cd), (artists[0].AlbumCount, artists[0].TrackCount, FormatClassifier.Classify(artists[0])));
        Assert.Equal(FormatClass.HiRes, FormatClassifier.Classify(artists[1]));
        Assert.Equal(["Blue One", "Blue Two", "Blue Three"], lib.Browse.TracksByArtist(artists[0].Id).Select(t => t.Title));

        // Artist favourites are set through a separate repository on the same connection, and the
        // summary reads IsFavorite back.
        new ArtistRepository(lib.Db.Connection).SetFavorite(artists[1].Id, true);
        Assert.Equal(["Bob"], lib.Browse.ArtistSummaries().Where(a => a.IsFavorite).Select(a => a.Name));
    }

    [Fact]
    public void GenresScreenSummariesTracksAndFavourites()
    {
        using var lib = new TestLibrary().WithTwoAlbums();

        var genres = lib.Browse.GenreSummaries();
        // Jazz groups Blue's three tracks, while Rock has a single hi-res track.
        Assert.Equal([("Jazz", 3, FormatClass.Cd), ("Rock", 1, FormatClass.HiRes)],
            genres.Select(g => (g.Name, g.TrackCount, FormatClassifier.Classify(g))));
        Assert.Equal(["Blue One", "Blue Two", "Blue Three"], lib.Browse.TracksByGenre("Jazz").Select(t => t.Title));

        var favorites = new GenreFavoriteRepository(lib.Db.Connection);
        favorites.SetFavorite("Rock", true);
        Assert.True(favorites.IsFavorite("Rock"));
        Assert.False(favorites.IsFavorite("Jazz"));
        Assert.Equal(["Rock"], lib.Browse.GenreSummaries().Where(g => g.IsFavorite).Select(g => g.Name));
        // Clearing the flag must also read back, so a genre favourite can be toggled both ways.
        favorites.SetFavorite("Rock", false);
        Assert.False(favorites.IsFavorite("Rock"));
    }

    /// <summary>
    /// The rows fix the priority: any DSD track beats MQA, and MQA beats hi-res. Hi-res is reached
    /// by 24 bits at 44.1 kHz or by 88.2 kHz at 16 bits. 48 kHz at 16 bits stays CD, and no bit
    /// depth means lossy.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 96000, 24, FormatClass.Dsd)]
    [InlineData(0, 1, 96000, 24, FormatClass.Mqa)]
    [InlineData(0, 0, 44100, 24, FormatClass.HiRes)]
    [InlineData(0, 0, 88200, 16, FormatClass.HiRes)]
    [InlineData(0, 0, 48000, 16, FormatClass.Cd)]
    [InlineData(0, 0, 44100, null, FormatClass.Lossy)]
    public void ClassesGoInPriorityOrder(int dsd, int mqa, int rate, int? bits, FormatClass expected)
    {
        var summary = new AlbumSummary
        {
            Id = 1, Title = "x", DsdTrackCount = dsd, MqaTrackCount = mqa, MaxSampleRate = rate, MaxBitDepth = bits,
        };
        // The same values go into a single track, with dsf as the format when DSD is expected, so
        // album and track classification must agree.
        var track = new Track
        {
            Title = "x", DurationMs = 1, FilePath = "x", FileFormat = dsd > 0 ? "dsf" : "flac",
            IsMQA = mqa > 0, SampleRate = rate, BitDepth = bits,
        };
        Assert.Equal(expected, FormatClassifier.Classify(summary));
        Assert.Equal(expected, FormatClassifier.ClassifyTrack(track));
    }
}
