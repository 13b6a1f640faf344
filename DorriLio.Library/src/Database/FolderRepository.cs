/*
 * Records imported folder paths and lists them back in order of their row ids.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;

public sealed class FolderRepository
{
private SqliteConnection _connection;

public FolderRepository(SqliteConnection connection)
{
_connection = connection;
}

public void Register(string path)
{
using var command = _connection.CreateCommand();
// Registering a known path again updates only importedAt, so the row keeps its id and its place in
// the list returned by All.
command.CommandText = """
INSERT INTO importedFolders (path, importedAt) VALUES ($path, $at)
ON CONFLICT(path) DO UPDATE SET importedAt = $at
""";
command.Parameters.AddWithValue("$path", path);
command.Parameters.AddWithValue("$at", Sql.DbValue(DateTime.UtcNow));
command.ExecuteNonQuery();
}

public List<string> All()
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT path FROM importedFolders ORDER BY id";
using var reader = command.ExecuteReader();

var results = new List<string>();
while (reader.Read()) results.Add(reader.GetString(0));
return results;
}
}
