/*
 * Looks up artists by exact name, inserts new ones and toggles their favorite flag, all on the
 * caller's SqliteConnection, with one disposable command per call.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;
using DorriLio.Library.Models;

public sealed class ArtistRepository
{
private SqliteConnection _connection;

public ArtistRepository(SqliteConnection connection)
{
_connection = connection;
}

public Artist? Find(string name)
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT id, name, sortName FROM artists WHERE name = $name";
command.Parameters.AddWithValue("$name", name);

using var reader = command.ExecuteReader();
if (!reader.Read()) return null;

// Columns are read by position, so they must follow the SELECT list: id, name, sortName.
return new Artist
{
Id = reader.GetInt64(0),
Name = reader.GetString(1),
SortName = Sql.GetStringOrNull(reader, 2),
};
}

/// <summary>
/// Always inserts, even if the artist already has an Id. The returned copy carries the new rowid
/// from last_insert_rowid().
/// </summary>
public Artist Save(Artist artist)
{
using var command = _connection.CreateCommand();
command.CommandText = """
INSERT INTO artists (name, sortName) VALUES ($name, $sortName);
SELECT last_insert_rowid()
""";
command.Parameters.AddWithValue("$name", artist.Name);
command.Parameters.AddWithValue("$sortName", Sql.DbValue(artist.SortName));

var id = (long)command.ExecuteScalar();
return artist with { Id = id };
}

public void SetFavorite(long id, bool favorite)
{
using var command = _connection.CreateCommand();
command.CommandText = "UPDATE artists SET isFavorite = $fav WHERE id = $id";
command.Parameters.AddWithValue("$fav", favorite ? 1 : 0);
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}
}
