/*
 * Keeps favorite genres as bare rows in genreFavorites: a genre is a favorite exactly when a row
 * with that name exists.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;

public sealed class GenreFavoriteRepository
{
private SqliteConnection _connection;

public GenreFavoriteRepository(SqliteConnection connection)
{
_connection = connection;
}

public bool IsFavorite(string genre)
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT 1 FROM genreFavorites WHERE genre = $g";
command.Parameters.AddWithValue("$g", genre);
// ExecuteScalar returns null when no row matches, so the presence of a row alone answers the
// question.
return command.ExecuteScalar() is not null;
}

public void SetFavorite(string genre, bool favorite)
{
using var command = _connection.CreateCommand();
// INSERT OR IGNORE and DELETE both make repeated calls with the same value harmless.
command.CommandText = favorite
? "INSERT OR IGNORE INTO genreFavorites (genre) VALUES ($g)"
: "DELETE FROM genreFavorites WHERE genre = $g";
command.Parameters.AddWithValue("$g", genre);
command.ExecuteNonQuery();
}
}
