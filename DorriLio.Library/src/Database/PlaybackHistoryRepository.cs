/*
 * Keeps one playbackHistory row per play of a track and answers counting and listing queries over
 * those rows, using the connection the caller passes in. Record inserts the track id with the
 * current UTC time. The count methods return single aggregates. Recent and TopTracks group history
 * rows by track, join each group to its track, artist and album, and map every result row through
 * ReadRow.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;
using DorriLio.Library.Models;

/// <summary>
/// Each play is one row, so play counts come from counting rows per track.
/// </summary>
public sealed class PlaybackHistoryRepository
{
/// <summary>
/// The class never disposes this connection, so its lifetime stays with the caller.
/// </summary>
private SqliteConnection _connection;

public PlaybackHistoryRepository(SqliteConnection connection)
{
_connection = connection;
}

public void Record(long trackId)
{
using var command = _connection.CreateCommand();
command.CommandText = "INSERT INTO playbackHistory (trackId, playedAt) VALUES ($id, $at)";
command.Parameters.AddWithValue("$id", trackId);
// PlaysSince binds its cutoff through the same Sql.DbValue call, so stored and compared times
// share one format.
command.Parameters.AddWithValue("$at", Sql.DbValue(DateTime.UtcNow));
command.ExecuteNonQuery();
}

public int TotalPlays()
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT COUNT(*) FROM playbackHistory";
// COUNT always yields a row, so an empty table gives 0 rather than null.
return Convert.ToInt32(command.ExecuteScalar());
}

public int UniqueTracks()
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT COUNT(DISTINCT trackId) FROM playbackHistory";
return Convert.ToInt32(command.ExecuteScalar());
}

public int PlaysSince(DateTime utc)
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT COUNT(*) FROM playbackHistory WHERE playedAt >= $since";
// The bound text must have the same format as stored playedAt values for the >= comparison, which
// compares text, to order correctly.
command.Parameters.AddWithValue("$since", Sql.DbValue(utc));
return Convert.ToInt32(command.ExecuteScalar());
}

public List<TrackWithNames> Recent(int limit)
{
using var command = _connection.CreateCommand();
// Grouping by track gives one row per track, ordered by its latest play, so a track played three
// times still appears once.
command.CommandText = """
SELECT tracks.*,
       COALESCE(artists.name, '') AS artistName,
       COALESCE(albums.title, '') AS albumTitle,
       albums.artworkPath AS artworkPath,
       MAX(playbackHistory.playedAt) AS lastPlayed
FROM playbackHistory
JOIN tracks ON tracks.id = playbackHistory.trackId
LEFT JOIN artists ON artists.id = tracks.artistId
LEFT JOIN albums ON albums.id = tracks.albumId
GROUP BY playbackHistory.trackId
ORDER BY lastPlayed DESC
LIMIT $limit
""";
command.Parameters.AddWithValue("$limit", limit);
return ReadRows(command);
}

public List<(TrackWithNames Entry, int Plays)> TopTracks(int limit)
{
using var command = _connection.CreateCommand();
// Equal play counts are broken by the most recent play. For example, of two tracks with 4 plays
// each, the one played last comes first.
command.CommandText = """
SELECT tracks.*,
       COALESCE(artists.name, '') AS artistName,
       COALESCE(albums.title, '') AS albumTitle,
       albums.artworkPath AS artworkPath,
       COUNT(*) AS plays
FROM playbackHistory
JOIN tracks ON tracks.id = playbackHistory.trackId
LEFT JOIN artists ON artists.id = tracks.artistId
LEFT JOIN albums ON albums.id = tracks.albumId
GROUP BY playbackHistory.trackId
ORDER BY plays DESC, MAX(playbackHistory.playedAt) DESC
LIMIT $limit
""";
command.Parameters.AddWithValue("$limit", limit);

using var reader = command.ExecuteReader();
var results = new List<(TrackWithNames, int)>();
while (reader.Read())
{
var entry = ReadRow(reader);
var plays = reader.GetInt32(reader.GetOrdinal("plays"));
results.Add((entry, plays));
}
return results;
}

private static List<TrackWithNames> ReadRows(SqliteCommand command)
{
using var reader = command.ExecuteReader();
var results = new List<TrackWithNames>();
while (reader.Read()) results.Add(ReadRow(reader));
return results;
}

/// <summary>
/// The queries wrap artist and album names in COALESCE, so those never arrive null, but artworkPath
/// has no fallback and may be null.
/// </summary>
private static TrackWithNames ReadRow(SqliteDataReader reader) => new()
{
Track = Sql.ReadTrack(reader),
ArtistName = reader.GetString(reader.GetOrdinal("artistName")),
AlbumTitle = reader.GetString(reader.GetOrdinal("albumTitle")),
ArtworkPath = Sql.GetStringOrNull(reader, reader.GetOrdinal("artworkPath")),
};
}
