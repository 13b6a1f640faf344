/*
 * Stores custom equalizer presets, one row per name, since the upsert in Save targets a unique
 * name. Band gains are kept as a JSON array of doubles.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;
using System.Text.Json;

public sealed class EqPresetRepository
{
private SqliteConnection _connection;

public EqPresetRepository(SqliteConnection connection)
{
_connection = connection;
}

public List<(long Id, string Name, double[] Gains)> All()
{
using var command = _connection.CreateCommand();
// NOCASE in SQLite folds only ASCII letters, so the order is case-insensitive for ASCII names
// only.
command.CommandText = "SELECT id, name, gainsDb FROM customEQPresets ORDER BY name COLLATE NOCASE";
using var reader = command.ExecuteReader();

var results = new List<(long Id, string Name, double[] Gains)>();
while (reader.Read())
{
// A stored JSON null deserializes to null and is replaced by an empty array, so callers never
// receive null gains.
var gains = JsonSerializer.Deserialize<double[]>(reader.GetString(2)) ?? [];
results.Add((reader.GetInt64(0), reader.GetString(1), gains));
}
return results;
}

public void Save(string name, double[] gainsDb)
{
using var command = _connection.CreateCommand();
// Saving under an existing name replaces only the gains, and the row keeps its id and its original
// createdAt.
command.CommandText = """
INSERT INTO customEQPresets (name, gainsDb, createdAt)
VALUES ($name, $gains, $createdAt)
ON CONFLICT(name) DO UPDATE SET gainsDb = $gains
""";
command.Parameters.AddWithValue("$name", name);
command.Parameters.AddWithValue("$gains", JsonSerializer.Serialize(gainsDb));
command.Parameters.AddWithValue("$createdAt", Sql.DbValue(DateTime.UtcNow));
command.ExecuteNonQuery();
}

public void Delete(long id)
{
using var command = _connection.CreateCommand();
command.CommandText = "DELETE FROM customEQPresets WHERE id = $id";
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}
}
