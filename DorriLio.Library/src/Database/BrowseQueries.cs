/*
 * Builds the Browse lists straight from the tracks table. The album, artist and genre summaries
 * are GROUP BY queries that count tracks and take the highest sample rate and bit depth, while the
 * track fetchers return whole rows through Sql.ReadTrack. Each method creates its own command on
 * the connection given to the constructor, reads every row into a list and disposes the reader
 * before returning. The favorite variants reuse the album and track SQL with a fixed WHERE clause
 * spliced in as text rather than as a parameter.
 */
using System.Text;

using DorriLio.Library.Models;

using Microsoft.Data.Sqlite;

namespace DorriLio.Library.Database;

/// <summary>
/// Database queries for the Browse view: per-album, per-artist and
/// per-genre summaries aggregated from the tracks table, plus fetchers
/// that return full rows.
/// </summary>
public sealed class BrowseQueries
{
    /// <summary>
    /// Not owned here: nothing in this class opens, closes or disposes it, so the caller must keep
    /// it open while queries run.
    /// </summary>
    private readonly SqliteConnection _connection;

    public BrowseQueries(SqliteConnection connection) => _connection = connection;

    public List<AlbumSummary> AlbumSummaries() => AlbumSummariesWhere(null);

    /// <summary>
    /// Filters on the album's own flag, so a favorite album with no tracks still appears, with a
    /// track count of 0.
    /// </summary>
    public List<AlbumSummary> FavoriteAlbumSummaries()
        => AlbumSummariesWhere("albums.isFavorite = 1");

    /// <summary>
    /// The where text is inserted verbatim between the joins and GROUP BY, and null keeps every
    /// album. The second raw literal begins with an empty line, so GROUP BY always starts on a new
    /// line and is never glued to the filter.
    /// </summary>
    private List<AlbumSummary> AlbumSummariesWhere(string? where)
    {
        using var cmd = _connection.CreateCommand();
        // Various Artists is used only when the album has no artist of its own and its tracks name
        // more than one distinct artist. COUNT(DISTINCT) skips NULL, so an artistless album whose
        // tracks have one artist or none gets a NULL name. The LEFT JOIN on tracks keeps empty
        // albums: COUNT gives 0, MAX gives NULL, and SUM gives NULL, which COALESCE turns into 0.
        // A track with a NULL fileFormat makes NOT IN yield NULL, so it is not counted as lossy.
        cmd.CommandText = """
            SELECT albums.id AS id, albums.title AS title,
                   CASE WHEN albums.artistId IS NULL
                             AND COUNT(DISTINCT tracks.artistId) > 1
                        THEN 'Various Artists'
                        ELSE artists.name END AS artistName,
                   albums.year AS year, albums.artworkPath AS artworkPath,
                   albums.isFavorite AS isFavorite,
                   COUNT(tracks.id) AS trackCount,
                   MAX(tracks.sampleRate) AS maxSampleRate,
                   MAX(tracks.bitDepth) AS maxBitDepth,
                   COALESCE(SUM(CASE WHEN tracks.fileFormat IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS dsdTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.isMQA = 1 THEN 1 ELSE 0 END), 0) AS mqaTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.bitDepth IS NULL AND tracks.fileFormat NOT IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS lossyTrackCount
            FROM albums
            LEFT JOIN artists ON artists.id = albums.artistId
            LEFT JOIN tracks ON tracks.albumId = albums.id
            """ + (where is null ? "" : " WHERE " + where) + """

            GROUP BY albums.id
            ORDER BY albums.title COLLATE NOCASE
            """;
        using var reader = cmd.ExecuteReader();
        var result = new List<AlbumSummary>();
        while (reader.Read())
        {
            // Columns are read by position, so these ordinals must follow the SELECT list order.
            // isFavorite and the COALESCEd counts are never NULL, which is why they use plain
            // GetInt32.
            result.Add(new AlbumSummary
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                ArtistName = reader.GetStringOrNull(2),
                Year = reader.GetIntOrNull(3),
                ArtworkPath = reader.GetStringOrNull(4),
                IsFavorite = reader.GetInt32(5) != 0,
                TrackCount = reader.GetInt32(6),
                MaxSampleRate = reader.GetIntOrNull(7),
                MaxBitDepth = reader.GetIntOrNull(8),
                DsdTrackCount = reader.GetInt32(9),
                MqaTrackCount = reader.GetInt32(10),
                LossyTrackCount = reader.GetInt32(11),
            });
        }
        return result;
    }

    public List<TrackWithNames> AllTracksWithNames() => TracksWithNames(null);

    public List<TrackWithNames> FavoriteTracksWithNames()
        => TracksWithNames("tracks.isFavorite = 1");

    /// <summary>
    /// Rows come from tracks with LEFT JOINs, so a track with no album or artist is still listed.
    /// </summary>
    private List<TrackWithNames> TracksWithNames(string? where)
    {
        using var cmd = _connection.CreateCommand();
        // COALESCE turns a missing artist or album into '' so the GetString calls below never meet
        // NULL, while artworkPath stays nullable.
        cmd.CommandText = """
            SELECT tracks.*,
                   COALESCE(artists.name, '') AS artistName,
                   COALESCE(albums.title, '') AS albumTitle,
                   albums.artworkPath AS artworkPath
            FROM tracks
            LEFT JOIN artists ON artists.id = tracks.artistId
            LEFT JOIN albums ON albums.id = tracks.albumId
            """ + (where is null ? "" : " WHERE " + where) + """

            ORDER BY tracks.title COLLATE NOCASE
            """;
        using var reader = cmd.ExecuteReader();
        var result = new List<TrackWithNames>();
        while (reader.Read())
        {
            // ReadTrack locates track columns by name, so the aliased columns added after tracks.*
            // do not disturb it as long as their names differ from track column names.
            result.Add(new TrackWithNames
            {
                Track = Sql.ReadTrack(reader),
                ArtistName = reader.GetString(reader.GetOrdinal("artistName")),
                AlbumTitle = reader.GetString(reader.GetOrdinal("albumTitle")),
                ArtworkPath = reader.GetStringOrNull(reader.GetOrdinal("artworkPath")),
            });
        }
        return result;
    }

    /// <summary>
    /// The inner JOIN leaves out artists with no tracks, unlike the album query. Albums are counted
    /// from the tracks, and COUNT(DISTINCT) ignores NULL. For example, two tracks on album 5 plus
    /// one with no album give albumCount 1 and trackCount 3.
    /// </summary>
    public List<ArtistSummary> ArtistSummaries()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT artists.id AS id, artists.name AS name,
                   artists.isFavorite AS isFavorite,
                   COUNT(DISTINCT tracks.albumId) AS albumCount,
                   COUNT(tracks.id) AS trackCount,
                   MAX(tracks.sampleRate) AS maxSampleRate,
                   MAX(tracks.bitDepth) AS maxBitDepth,
                   COALESCE(SUM(CASE WHEN tracks.fileFormat IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS dsdTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.isMQA = 1 THEN 1 ELSE 0 END), 0) AS mqaTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.bitDepth IS NULL AND tracks.fileFormat NOT IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS lossyTrackCount
            FROM artists
            JOIN tracks ON tracks.artistId = artists.id
            GROUP BY artists.id
            ORDER BY artists.name COLLATE NOCASE
            """;
        using var reader = cmd.ExecuteReader();
        var result = new List<ArtistSummary>();
        while (reader.Read())
        {
            result.Add(new ArtistSummary
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                IsFavorite = reader.GetInt32(2) != 0,
                AlbumCount = reader.GetInt32(3),
                TrackCount = reader.GetInt32(4),
                MaxSampleRate = reader.GetIntOrNull(5),
                MaxBitDepth = reader.GetIntOrNull(6),
                DsdTrackCount = reader.GetInt32(7),
                MqaTrackCount = reader.GetInt32(8),
                LossyTrackCount = reader.GetInt32(9),
            });
        }
        return result;
    }

    /// <summary>
    /// Genres exist only as text on tracks; NULL and '' are dropped. GROUP BY compares in binary,
    /// so 'Rock' and 'rock' form separate rows, though NOCASE ordering places them together.
    /// genreFavorites.genre is its primary key, so the join matches at most one row per track and
    /// counts are not multiplied.
    /// </summary>
    public List<GenreSummary> GenreSummaries()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT tracks.genre AS name,
                   (genreFavorites.genre IS NOT NULL) AS isFavorite,
                   COUNT(tracks.id) AS trackCount,
                   MAX(tracks.sampleRate) AS maxSampleRate,
                   MAX(tracks.bitDepth) AS maxBitDepth,
                   COALESCE(SUM(CASE WHEN tracks.fileFormat IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS dsdTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.isMQA = 1 THEN 1 ELSE 0 END), 0) AS mqaTrackCount,
                   COALESCE(SUM(CASE WHEN tracks.bitDepth IS NULL AND tracks.fileFormat NOT IN ('dsf','dff') THEN 1 ELSE 0 END), 0) AS lossyTrackCount
            FROM tracks
            LEFT JOIN genreFavorites ON genreFavorites.genre = tracks.genre
            WHERE tracks.genre IS NOT NULL AND tracks.genre <> ''
            GROUP BY tracks.genre
            ORDER BY tracks.genre COLLATE NOCASE
            """;
        using var reader = cmd.ExecuteReader();
        var result = new List<GenreSummary>();
        while (reader.Read())
        {
            result.Add(new GenreSummary
            {
                Name = reader.GetString(0),
                IsFavorite = reader.GetInt32(1) != 0,
                TrackCount = reader.GetInt32(2),
                MaxSampleRate = reader.GetIntOrNull(3),
                MaxBitDepth = reader.GetIntOrNull(4),
                DsdTrackCount = reader.GetInt32(5),
                MqaTrackCount = reader.GetInt32(6),
                LossyTrackCount = reader.GetInt32(7),
            });
        }
        return result;
    }

    /// <summary>
    /// Tracks on one album, in disc and track order.
    /// </summary>
    public List<Track> Tracks(long inAlbum)
    {
        using var cmd = _connection.CreateCommand();
        // A missing discNo sorts as disc 1 and a missing trackNo as 0. For example, a track with
        // disc NULL and track NULL comes before disc 1 track 1, and ties fall back to title.
        cmd.CommandText = """
            SELECT * FROM tracks WHERE albumId = $albumId
            ORDER BY COALESCE(discNo, 1), COALESCE(trackNo, 0), title COLLATE NOCASE
            """;
        cmd.Parameters.AddWithValue("$albumId", inAlbum);
        using var reader = cmd.ExecuteReader();
        var result = new List<Track>();
        while (reader.Read()) result.Add(Sql.ReadTrack(reader));
        return result;
    }

    public List<Track> TracksByArtist(long artistId)
    {
        using var cmd = _connection.CreateCommand();
        // Tracks are grouped by album id, not album title. A NULL albumId becomes 0, which is
        // below every AUTOINCREMENT id, so tracks without an album come first.
        cmd.CommandText = """
            SELECT * FROM tracks WHERE artistId = $artistId
            ORDER BY COALESCE(albumId, 0),
                     COALESCE(discNo, 1), COALESCE(trackNo, 0),
                     title COLLATE NOCASE
            """;
        cmd.Parameters.AddWithValue("$artistId", artistId);
        using var reader = cmd.ExecuteReader();
        var result = new List<Track>();
        while (reader.Read()) result.Add(Sql.ReadTrack(reader));
        return result;
    }

    public List<Track> TracksByGenre(string genre)
    {
        using var cmd = _connection.CreateCommand();
        // The = match is exact and case-sensitive, like the binary grouping in GenreSummaries, so
        // a name taken from there finds the same tracks.
        cmd.CommandText = """
            SELECT * FROM tracks WHERE genre = $genre
            ORDER BY COALESCE(albumId, 0),
                     COALESCE(discNo, 1), COALESCE(trackNo, 0),
                     title COLLATE NOCASE
            """;
        cmd.Parameters.AddWithValue("$genre", genre);
        using var reader = cmd.ExecuteReader();
        var result = new List<Track>();
        while (reader.Read()) result.Add(Sql.ReadTrack(reader));
        return result;
    }
}
