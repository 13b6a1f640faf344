/*
 * Manages playlists and their ordered membership. Rows in playlists hold a name and creation time,
 * and playlistTracks links a playlist to tracks with an integer position. AddTrack appends at the
 * end, SetOrder rewrites positions inside one transaction, and Tracks reads them back sorted by
 * position through Sql.ReadTrack. All work runs on the caller's SqliteConnection.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;
using DorriLio.Library.Models;

public sealed class PlaylistRepository
{
private SqliteConnection _connection;

public PlaylistRepository(SqliteConnection connection)
{
_connection = connection;
}

public List<Playlist> All()
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT id, name, createdAt FROM playlists ORDER BY name COLLATE NOCASE";
using var reader = command.ExecuteReader();

var results = new List<Playlist>();
while (reader.Read())
{
results.Add(new Playlist
{
Id = reader.GetInt64(0),
Name = reader.GetString(1),
CreatedAt = Sql.GetDateOrNull(reader, 2),
});
}
return results;
}

public Playlist Create(string name)
{
using var command = _connection.CreateCommand();
command.CommandText = """
INSERT INTO playlists (name, createdAt) VALUES ($name, $createdAt);
SELECT last_insert_rowid()
""";
command.Parameters.AddWithValue("$name", name);
command.Parameters.AddWithValue("$createdAt", Sql.DbValue(DateTime.UtcNow));

var id = (long)command.ExecuteScalar();
// The returned Playlist has no CreatedAt set, even though the row stores the current UTC time.
// Reading playlists through All fills it.
return new Playlist { Id = id, Name = name };
}

public void Rename(long id, string name)
{
using var command = _connection.CreateCommand();
command.CommandText = "UPDATE playlists SET name = $name WHERE id = $id";
command.Parameters.AddWithValue("$name", name);
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}

public void Delete(long id)
{
using var command = _connection.CreateCommand();
command.CommandText = "DELETE FROM playlists WHERE id = $id";
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}

/// <summary>
/// The new position is one past the current largest for this playlist, or 0 when it is empty. With
/// positions 0, 1 and 2, the new track gets 3. INSERT OR IGNORE skips a row that would break a
/// table constraint instead of failing.
/// </summary>
public void AddTrack(long playlistId, long trackId)
{
using var command = _connection.CreateCommand();
command.CommandText = """
INSERT OR IGNORE INTO playlistTracks (playlistId, trackId, position)
VALUES ($playlistId, $trackId,
        (SELECT COALESCE(MAX(position) + 1, 0)
         FROM playlistTracks WHERE playlistId = $playlistId))
""";
command.Parameters.AddWithValue("$playlistId", playlistId);
command.Parameters.AddWithValue("$trackId", trackId);
command.ExecuteNonQuery();
}

/// <summary>
/// Removing a track leaves a gap in the positions. Order is still kept because Tracks sorts only by
/// position.
/// </summary>
public void RemoveTrack(long playlistId, long trackId)
{
using var command = _connection.CreateCommand();
command.CommandText = """
DELETE FROM playlistTracks
WHERE playlistId = $playlistId AND trackId = $trackId
""";
command.Parameters.AddWithValue("$playlistId", playlistId);
command.Parameters.AddWithValue("$trackId", trackId);
command.ExecuteNonQuery();
}

/// <summary>
/// Position i is set to orderedTrackIds[i], so the ids 7, 3 give track 7 position 0 and track 3
/// position 1. Ids that are not in the playlist update nothing, and tracks left out of the list
/// keep their old positions. Disposing the transaction without a commit, as happens when an update
/// throws, rolls all of them back.
/// </summary>
public void SetOrder(long playlistId, IReadOnlyList<long> orderedTrackIds)
{
using var transaction = _connection.BeginTransaction();
for (var index = 0; index < orderedTrackIds.Count; index++)
{
using var command = _connection.CreateCommand();
// Microsoft.Data.Sqlite requires a command to name the connection's open transaction before it can
// run.
command.Transaction = transaction;
command.CommandText = """
UPDATE playlistTracks SET position = $position
WHERE playlistId = $playlistId AND trackId = $trackId
""";
command.Parameters.AddWithValue("$position", index);
command.Parameters.AddWithValue("$playlistId", playlistId);
command.Parameters.AddWithValue("$trackId", orderedTrackIds[index]);
command.ExecuteNonQuery();
}
transaction.Commit();
}

public List<Track> Tracks(long playlistId)
{
using var command = _connection.CreateCommand();
command.CommandText = """
SELECT tracks.* FROM tracks
JOIN playlistTracks ON playlistTracks.trackId = tracks.id
WHERE playlistTracks.playlistId = $playlistId
ORDER BY playlistTracks.position
""";
command.Parameters.AddWithValue("$playlistId", playlistId);
using var reader = command.ExecuteReader();

var results = new List<Track>();
while (reader.Read()) results.Add(Sql.ReadTrack(reader));
return results;
}
}
