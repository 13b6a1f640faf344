/*
 * A key-value store over the settings table: Set upserts one string per key, and Get reads it
 * back.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;

public sealed class SettingsRepository
{
private SqliteConnection _connection;

public SettingsRepository(SqliteConnection connection)
{
_connection = connection;
}

public string? Get(string key)
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT value FROM settings WHERE key = $key";
command.Parameters.AddWithValue("$key", key);
// The `as string` cast yields null both when the key is absent and when the stored value is not
// text.
return command.ExecuteScalar() as string;
}

public void Set(string key, string value)
{
using var command = _connection.CreateCommand();
command.CommandText = """
INSERT INTO settings (key, value) VALUES ($key, $value)
ON CONFLICT(key) DO UPDATE SET value = $value
""";
command.Parameters.AddWithValue("$key", key);
command.Parameters.AddWithValue("$value", value);
command.ExecuteNonQuery();
}
}
