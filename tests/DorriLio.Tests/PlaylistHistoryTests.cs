/*
 * Runs PlaylistRepository, PlaybackHistoryRepository and the favourite queries of BrowseQueries
 * against the two-album library from TestLibrary.WithTwoAlbums, looking tracks up by title.
 */
using System.Globalization;
using DorriLio.Library.Database;

namespace DorriLio.Tests;

public class PlaylistHistoryTests
{
    [Fact]
    public void PlaylistKeepsItsOrderLosesRemovedAndDeletedTracks()
    {
        using var lib = new TestLibrary().WithTwoAlbums();
        var ids = lib.Tracks.FetchAll().ToDictionary(t => t.Title, t => t.Id!.Value);
        var playlists = new PlaylistRepository(lib.Db.Connection);
        var road = playlists.Create("Road");
        var id = road.Id!.Value;
        foreach (var title in new[] { "Blue One", "Red One", "Blue Two", "Blue Three" })
            playlists.AddTrack(id, ids[title]);
        // Red One is added a second time; after the removal below no copy of it remains.
        playlists.AddTrack(id, ids["Red One"]);

        playlists.SetOrder(id, [ids["Blue Two"], ids["Red One"], ids["Blue One"], ids["Blue Three"]]);
        playlists.RemoveTrack(id, ids["Red One"]);
        // Deleting the track from the library also drops it from the playlist.
        lib.Tracks.Delete(ids["Blue One"]);

        Assert.Equal(["Blue Two", "Blue Three"], playlists.Tracks(id).Select(t => t.Title));
        playlists.Rename(id, "Trip");
        Assert.Equal(["Trip"], playlists.All().Select(p => p.Name));
        playlists.Delete(id);
        Assert.Empty(playlists.All());
    }

    [Fact]
    public void HistoryCountsPlaysAndOrdersRecentAndTopTracks()
    {
        using var lib = new TestLibrary().WithTwoAlbums();
        var ids = lib.Tracks.FetchAll().ToDictionary(t => t.Title, t => t.Id!.Value);
        var history = new PlaybackHistoryRepository(lib.Db.Connection);
        var before = DateTime.UtcNow.AddSeconds(-1);
        foreach (var title in new[] { "Red One", "Blue One", "Red One", "Blue Two", "Blue One", "Red One" })
        {
            history.Record(ids[title]);
            // A short pause between plays gives each a distinct time, so the recent order is
            // fixed.
            Thread.Sleep(5);
        }

        Assert.Equal((6, 3), (history.TotalPlays(), history.UniqueTracks()));
        Assert.Equal(6, history.PlaysSince(before));
        Assert.Equal(0, history.PlaysSince(DateTime.UtcNow.AddMinutes(1)));
        // Counted under a culture with another calendar, the same plays are found.
        var culture = CultureInfo.CurrentCulture;
        // th-TH's default calendar is the Thai Buddhist one, whose year numbers run 543 ahead of
        // the Gregorian ones.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { Assert.Equal(6, history.PlaysSince(before)); }
        finally { CultureInfo.CurrentCulture = culture; }
        // Each track appears once, ordered by its latest play: Red One sixth, Blue One fifth, Blue
        // Two fourth.
        Assert.Equal(["Red One", "Blue One", "Blue Two"], history.Recent(10).Select(r => r.Track.Title));
        // Ordered by play count, 3, 2 and 1, with the artist name joined in.
        Assert.Equal([("Red One", "Bob", 3), ("Blue One", "Ann", 2), ("Blue Two", "Ann", 1)],
            history.TopTracks(10).Select(t => (t.Entry.Track.Title, t.Entry.ArtistName, t.Plays)));
        // The limit caps the list at one track.
        Assert.Single(history.TopTracks(1));
    }

    [Fact]
    public void FavouriteSongsAndAlbumsAreListed()
    {
        using var lib = new TestLibrary().WithTwoAlbums();
        var red = lib.Tracks.FetchAll().Single(t => t.Title == "Red One");
        lib.Tracks.SetFavorite(red.Id!.Value, true);
        // Track and album favourites are separate flags; both are set here.
        lib.Albums.SetFavorite(red.AlbumId!.Value, true);

        var songs = lib.Browse.FavoriteTracksWithNames();
        Assert.Equal([("Red One", "Bob", "Red")], songs.Select(s => (s.Track.Title, s.ArtistName, s.AlbumTitle)));
        Assert.Equal(["Red"], lib.Browse.FavoriteAlbumSummaries().Select(a => a.Title));

        lib.Tracks.SetFavorite(red.Id!.Value, false);
        // Clearing the flag takes the track off the list.
        Assert.Empty(lib.Browse.FavoriteTracksWithNames());
    }
}
