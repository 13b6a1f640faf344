/*
 * Opens one SQLite connection, turns on foreign keys and brings the schema up to date before the
 * constructor returns. Migrations is an ordered list of named batches of SQL. Migrate runs each
 * batch whose name is not yet in grdb_migrations, inside a transaction that also records that
 * name. A batch is therefore applied and recorded together or not at all, and a failing step
 * throws out of the constructor.
 */
using Microsoft.Data.Sqlite;

namespace DorriLio.Library.Database;

/// <summary>
/// Owns the database connection and runs the migrations over it.
/// Migrations are added at the bottom as a new (identifier, steps) pair,
/// always in order; an already-applied identifier is recorded in
/// grdb_migrations and is skipped on subsequent launches.
/// </summary>
public sealed class DatabaseManager : IDisposable
{
    /// <summary>
    /// The live database connection.
    /// </summary>
    public SqliteConnection Connection { get; }

    public DatabaseManager(string path)
    {
        Connection = new SqliteConnection($"Data Source={path}");
        Connection.Open();
        // SQLite enforces foreign keys per connection and leaves them off by default, so without
        // this the ON DELETE SET NULL and CASCADE rules in the schema would not fire.
        Execute("PRAGMA foreign_keys = ON");
        Migrate();
    }

    /// <summary>
    /// Entries run in array order. Changing an entry a database has already recorded has no effect
    /// there, since its identifier is skipped, so schema changes go in a new entry at the end. A
    /// NOT NULL column added with ALTER needs a non-null default in SQLite, and existing rows
    /// receive that 0.
    /// </summary>
    private static readonly (string identifier, string[] steps)[] Migrations =
    [
        ("v1_initial_schema", [
            """
            CREATE TABLE artists (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                sortName TEXT)
            """,
            """
            CREATE TABLE albums (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                title TEXT NOT NULL,
                artistId INTEGER REFERENCES artists(id) ON DELETE SET NULL,
                year INTEGER,
                artworkPath TEXT)
            """,
            "CREATE INDEX albums_on_artistId ON albums(artistId)",
            """
            CREATE TABLE tracks (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                title TEXT NOT NULL,
                albumId INTEGER REFERENCES albums(id) ON DELETE SET NULL,
                artistId INTEGER REFERENCES artists(id) ON DELETE SET NULL,
                trackNo INTEGER,
                discNo INTEGER,
                durationMs INTEGER NOT NULL,
                filePath TEXT NOT NULL UNIQUE,
                fileFormat TEXT,
                sampleRate INTEGER,
                bitDepth INTEGER,
                fileSize INTEGER,
                dateAdded DATETIME)
            """,
            "CREATE INDEX tracks_on_albumId ON tracks(albumId)",
            "CREATE INDEX tracks_on_artistId ON tracks(artistId)",
            "CREATE INDEX idx_tracks_title ON tracks(title)",
            """
            CREATE TABLE playlists (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                createdAt DATETIME)
            """,
            """
            CREATE TABLE playlistTracks (
                playlistId INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
                trackId INTEGER NOT NULL REFERENCES tracks(id) ON DELETE CASCADE,
                position INTEGER NOT NULL,
                PRIMARY KEY (playlistId, trackId))
            """,
            "CREATE INDEX playlistTracks_on_playlistId ON playlistTracks(playlistId)",
            "CREATE INDEX playlistTracks_on_trackId ON playlistTracks(trackId)",
            """
            CREATE TABLE playbackHistory (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                trackId INTEGER REFERENCES tracks(id) ON DELETE CASCADE,
                playedAt DATETIME NOT NULL)
            """,
            "CREATE INDEX playbackHistory_on_trackId ON playbackHistory(trackId)",
            "CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT)",
        ]),
        ("v2_genre_and_presets", [
            "ALTER TABLE tracks ADD COLUMN genre TEXT",
            "CREATE INDEX idx_tracks_genre ON tracks(genre)",
            """
            CREATE TABLE customEQPresets (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL UNIQUE,
                gainsDb TEXT NOT NULL,
                createdAt DATETIME)
            """,
        ]),
        ("v3_imported_folders", [
            """
            CREATE TABLE importedFolders (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                path TEXT NOT NULL UNIQUE,
                importedAt DATETIME)
            """,
        ]),
        ("v4_album_favorites", [
            "ALTER TABLE albums ADD COLUMN isFavorite BOOLEAN NOT NULL DEFAULT 0",
        ]),
        ("v5_track_favorites", [
            "ALTER TABLE tracks ADD COLUMN isFavorite BOOLEAN NOT NULL DEFAULT 0",
        ]),
        ("v6_mqa", [
            "ALTER TABLE tracks ADD COLUMN isMQA BOOLEAN NOT NULL DEFAULT 0",
            "ALTER TABLE tracks ADD COLUMN mqaOriginalSampleRate INTEGER",
        ]),
        ("v7_artist_genre_favorites", [
            "ALTER TABLE artists ADD COLUMN isFavorite BOOLEAN NOT NULL DEFAULT 0",
            """
            CREATE TABLE genreFavorites (
                genre TEXT NOT NULL PRIMARY KEY)
            """,
        ]),
    ];

    private void Migrate()
    {
        // IF NOT EXISTS lets this run on every launch, against both new and existing files.
        Execute("""
            CREATE TABLE IF NOT EXISTS grdb_migrations (
                identifier TEXT NOT NULL PRIMARY KEY)
            """);
        foreach (var (identifier, steps) in Migrations)
        {
            if (HasApplied(identifier)) continue;
            // Disposing without Commit rolls back, so an exception in any step or in the record
            // insert leaves neither partial schema nor a record.
            using var transaction = Connection.BeginTransaction();
            foreach (var sql in steps) Execute(sql, transaction);
            using (var record = Connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
                // transaction unless the command is given that transaction. Execute takes one for
                // the same reason.
                record.Transaction = transaction;
                record.CommandText = "INSERT INTO grdb_migrations (identifier) VALUES ($id)";
                record.Parameters.AddWithValue("$id", identifier);
                record.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    private bool HasApplied(string identifier)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM grdb_migrations WHERE identifier = $id";
        cmd.Parameters.AddWithValue("$id", identifier);
        // ExecuteScalar returns null when the SELECT finds no row, which means the migration is
        // not yet applied.
        return cmd.ExecuteScalar() != null;
    }

    private void Execute(string sql, SqliteTransaction? transaction = null)
    {
        using var cmd = Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closing the connection ends it for everything that holds Connection.
    /// </summary>
    public void Dispose() => Connection.Dispose();
}
