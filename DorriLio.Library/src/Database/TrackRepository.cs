/*
 * Reads and writes single rows of the tracks table over a connection supplied by the caller. Save
 * picks INSERT or UPDATE depending on whether Id is null, selects the row id in the same command,
 * and returns a copy of the record carrying that id. The other methods are single statements by
 * id, album or file path. Reads are mapped through Sql.ReadTrack, and nullable values are written
 * through Sql.DbValue.
 */
using DorriLio.Library.Models;

using Microsoft.Data.Sqlite;

namespace DorriLio.Library.Database;

/// <summary>
/// CRUD over the tracks table. Saving an existing track
/// (Id not null) UPDATEs its row; saving a new one INSERTs and
/// returns the row with Id assigned.
/// </summary>
public sealed class TrackRepository
{
    private readonly SqliteConnection _connection;

    public TrackRepository(SqliteConnection connection) => _connection = connection;

    public Track Save(Track track)
    {
        using var cmd = _connection.CreateCommand();
        if (track.Id is null)
        {
            // The INSERT yields no row, so ExecuteScalar takes its value from the following
            // SELECT, which is the rowid just assigned. A filePath already in the table violates
            // the UNIQUE constraint, and the command throws.
            cmd.CommandText = """
                INSERT INTO tracks (title, albumId, artistId, genre, trackNo, discNo,
                    durationMs, filePath, fileFormat, sampleRate, bitDepth, fileSize,
                    dateAdded, isFavorite, isMQA, mqaOriginalSampleRate)
                VALUES ($title, $albumId, $artistId, $genre, $trackNo, $discNo,
                    $durationMs, $filePath, $fileFormat, $sampleRate, $bitDepth, $fileSize,
                    $dateAdded, $isFavorite, $isMQA, $mqaOriginalSampleRate);
                SELECT last_insert_rowid()
                """;
        }
        else
        {
            // SELECT $id echoes the given id so both branches end in the same ExecuteScalar. If no
            // row has that id, the UPDATE changes nothing and the id is still returned.
            cmd.CommandText = """
                UPDATE tracks SET title=$title, albumId=$albumId, artistId=$artistId,
                    genre=$genre, trackNo=$trackNo, discNo=$discNo, durationMs=$durationMs,
                    filePath=$filePath, fileFormat=$fileFormat, sampleRate=$sampleRate,
                    bitDepth=$bitDepth, fileSize=$fileSize, dateAdded=$dateAdded,
                    isFavorite=$isFavorite, isMQA=$isMQA,
                    mqaOriginalSampleRate=$mqaOriginalSampleRate
                WHERE id=$id;
                SELECT $id
                """;
            // This parameter is bound only for UPDATE; on INSERT the id comes from AUTOINCREMENT.
            cmd.Parameters.AddWithValue("$id", track.Id);
        }
        // Nullable values go through DbValue, so null becomes SQL NULL, bools become 0 or 1 and
        // DateAdded becomes UTC text. Title, path and duration are bound as they are.
        cmd.Parameters.AddWithValue("$title", track.Title);
        cmd.Parameters.AddWithValue("$albumId", Sql.DbValue(track.AlbumId));
        cmd.Parameters.AddWithValue("$artistId", Sql.DbValue(track.ArtistId));
        cmd.Parameters.AddWithValue("$genre", Sql.DbValue(track.Genre));
        cmd.Parameters.AddWithValue("$trackNo", Sql.DbValue(track.TrackNo));
        cmd.Parameters.AddWithValue("$discNo", Sql.DbValue(track.DiscNo));
        cmd.Parameters.AddWithValue("$durationMs", track.DurationMs);
        cmd.Parameters.AddWithValue("$filePath", track.FilePath);
        cmd.Parameters.AddWithValue("$fileFormat", Sql.DbValue(track.FileFormat));
        cmd.Parameters.AddWithValue("$sampleRate", Sql.DbValue(track.SampleRate));
        cmd.Parameters.AddWithValue("$bitDepth", Sql.DbValue(track.BitDepth));
        cmd.Parameters.AddWithValue("$fileSize", Sql.DbValue(track.FileSize));
        cmd.Parameters.AddWithValue("$dateAdded", Sql.DbValue(track.DateAdded));
        cmd.Parameters.AddWithValue("$isFavorite", Sql.DbValue(track.IsFavorite));
        cmd.Parameters.AddWithValue("$isMQA", Sql.DbValue(track.IsMQA));
        cmd.Parameters.AddWithValue("$mqaOriginalSampleRate", Sql.DbValue(track.MqaOriginalSampleRate));

        long id = (long)cmd.ExecuteScalar()!;
        // The with expression builds a new record, so the caller's track keeps its old Id.
        return track with { Id = id };
    }

    public List<Track> FetchAll()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM tracks ORDER BY title COLLATE NOCASE";
        using var reader = cmd.ExecuteReader();
        var result = new List<Track>();
        while (reader.Read()) result.Add(Sql.ReadTrack(reader));
        return result;
    }

    /// <summary>
    /// Existing track at a file path, or null if never imported.
    /// </summary>
    public Track? Find(string filePath)
    {
        using var cmd = _connection.CreateCommand();
        // filePath is UNIQUE in the schema, so at most one row matches, and the comparison is
        // exact and case-sensitive.
        cmd.CommandText = "SELECT * FROM tracks WHERE filePath = $path";
        cmd.Parameters.AddWithValue("$path", filePath);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Sql.ReadTrack(reader) : null;
    }

    public void SetFavorite(long id, bool favorite)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE tracks SET isFavorite = $fav WHERE id = $id";
        cmd.Parameters.AddWithValue("$fav", favorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        // An id with no row updates nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A representative track from the album.
    /// </summary>
    public Track? FirstInAlbum(long albumId)
    {
        using var cmd = _connection.CreateCommand();
        // With no ORDER BY, SQLite decides which of the album's tracks comes back.
        cmd.CommandText = "SELECT * FROM tracks WHERE albumId = $albumId LIMIT 1";
        cmd.Parameters.AddWithValue("$albumId", albumId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Sql.ReadTrack(reader) : null;
    }

    public void Delete(long id)
    {
        using var cmd = _connection.CreateCommand();
        // When foreign keys are on, as DatabaseManager sets them, this also removes the track's
        // playlistTracks and playbackHistory rows through ON DELETE CASCADE. An unknown id deletes
        // nothing.
        cmd.CommandText = "DELETE FROM tracks WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
