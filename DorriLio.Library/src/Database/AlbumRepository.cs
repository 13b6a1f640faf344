/*
 * Reads and writes rows of the albums table over a SqliteConnection supplied by the caller, which
 * must be open before any query runs. Each method creates and disposes its own command. Lookups
 * map the first returned row through the private Read helper. Save inserts or updates depending on
 * whether the album already has an Id, and returns a copy that carries the stored id, so callers
 * should keep the returned value.
 */
namespace DorriLio.Library.Database;

using Microsoft.Data.Sqlite;
using DorriLio.Library.Models;

public sealed class AlbumRepository
{
private SqliteConnection _connection;

public AlbumRepository(SqliteConnection connection)
{
_connection = connection;
}

/// <summary>
/// In SQL, `= NULL` never matches, so a null artistId gets its own IS NULL query and only that
/// branch leaves $artistId unbound. With no ORDER BY, the first matching row is returned, or null
/// if there is none.
/// </summary>
public Album? Find(string title, long? artistId)
{
using var command = _connection.CreateCommand();
command.CommandText = artistId is null
? "SELECT * FROM albums WHERE title = $title AND artistId IS NULL"
: "SELECT * FROM albums WHERE title = $title AND artistId = $artistId";
command.Parameters.AddWithValue("$title", title);
if (artistId is not null) command.Parameters.AddWithValue("$artistId", artistId);

using var reader = command.ExecuteReader();
return reader.Read() ? Read(reader) : null;
}

/// <summary>
/// Finds an album with this title that has at least one track whose filePath lies under the given
/// folder, using LIKE with backslash as the escape character.
/// </summary>
public Album? Find(string title, string containingTrackInFolder)
{
// Backslash is escaped first so the backslashes added before % and _ are not doubled again, and %
// and _ would otherwise act as wildcards. On Windows, C:\Music_1 becomes C:\\Music\_1, and the
// pattern ends as C:\\Music\_1\\%.
var escaped = containingTrackInFolder
.Replace("\\", "\\\\")
.Replace("%", "\\%")
.Replace("_", "\\_");
var separator = Path.DirectorySeparatorChar.ToString();
// On Windows the separator is the escape character itself, so it must be doubled before it goes
// into the pattern.
var escapedSeparator = separator == "\\" ? "\\\\" : separator;
// Adding a separator before % keeps sibling folders out: /music matches /music/a.flac but not
// /musicx/a.flac.
var pattern = escaped.EndsWith(separator) ? escaped + "%" : escaped + escapedSeparator + "%";

using var command = _connection.CreateCommand();
// The join yields one row per matching track. ORDER BY id with LIMIT 1 returns one album, the one
// with the lowest id.
command.CommandText = """
SELECT albums.* FROM albums
JOIN tracks ON tracks.albumId = albums.id
WHERE albums.title = $title AND tracks.filePath LIKE $pattern ESCAPE '\'
ORDER BY albums.id LIMIT 1
""";
command.Parameters.AddWithValue("$title", title);
command.Parameters.AddWithValue("$pattern", pattern);

using var reader = command.ExecuteReader();
return reader.Read() ? Read(reader) : null;
}

/// <summary>
/// A null Id means insert. The trailing SELECT returns either last_insert_rowid() or the echoed
/// $id, so ExecuteScalar yields the row id in both branches. The result is a new record made with
/// `with`, and the album passed in is left as it was.
/// </summary>
public Album Save(Album album)
{
using var command = _connection.CreateCommand();
if (album.Id is null)
{
command.CommandText = """
INSERT INTO albums (title, artistId, year, artworkPath, isFavorite)
VALUES ($title, $artistId, $year, $artworkPath, $isFavorite);
SELECT last_insert_rowid()
""";
}
else
{
command.CommandText = """
UPDATE albums SET title=$title, artistId=$artistId, year=$year,
    artworkPath=$artworkPath, isFavorite=$isFavorite WHERE id=$id;
SELECT $id
""";
command.Parameters.AddWithValue("$id", album.Id);
}

command.Parameters.AddWithValue("$title", album.Title);
command.Parameters.AddWithValue("$artistId", Sql.DbValue(album.ArtistId));
command.Parameters.AddWithValue("$year", Sql.DbValue(album.Year));
command.Parameters.AddWithValue("$artworkPath", Sql.DbValue(album.ArtworkPath));
command.Parameters.AddWithValue("$isFavorite", Sql.DbValue(album.IsFavorite));

var id = (long)command.ExecuteScalar();
return album with { Id = id };
}

public void SetFavorite(long id, bool favorite)
{
using var command = _connection.CreateCommand();
command.CommandText = "UPDATE albums SET isFavorite = $fav WHERE id = $id";
// isFavorite is stored as integer 1 or 0, which matches the non-zero test in Read.
command.Parameters.AddWithValue("$fav", favorite ? 1 : 0);
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}

public void SetArtwork(long id, string path)
{
using var command = _connection.CreateCommand();
command.CommandText = "UPDATE albums SET artworkPath = $path WHERE id = $id";
command.Parameters.AddWithValue("$path", path);
command.Parameters.AddWithValue("$id", id);
command.ExecuteNonQuery();
}

/// <summary>
/// Only NULL counts as missing; an album whose artworkPath is an empty string is not returned.
/// </summary>
public List<Album> AllMissingArtwork()
{
using var command = _connection.CreateCommand();
command.CommandText = "SELECT * FROM albums WHERE artworkPath IS NULL";
using var reader = command.ExecuteReader();

var results = new List<Album>();
while (reader.Read()) results.Add(Read(reader));
return results;
}

/// <summary>
/// Columns are fetched by name, so the mapping works for both SELECT * and albums.* whatever the
/// column order.
/// </summary>
private static Album Read(SqliteDataReader r) => new()
{
Id = r.GetInt64(r.GetOrdinal("id")),
Title = r.GetString(r.GetOrdinal("title")),
ArtistId = Sql.GetLongOrNull(r, r.GetOrdinal("artistId")),
Year = Sql.GetIntOrNull(r, r.GetOrdinal("year")),
ArtworkPath = Sql.GetStringOrNull(r, r.GetOrdinal("artworkPath")),
IsFavorite = r.GetInt32(r.GetOrdinal("isFavorite")) != 0,
};
}
