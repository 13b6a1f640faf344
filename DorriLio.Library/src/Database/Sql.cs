using DorriLio.Library.Models;

using Microsoft.Data.Sqlite;

namespace DorriLio.Library.Database;

/// <summary>
/// Shared helpers: timestamp format (UTC), nullable readers,
/// and the Track row mapper.
/// </summary>
internal static class Sql
{
    /// <summary>
    /// Fixed width with milliseconds, so stored text sorts in time order.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// SQL NULL is sent as DBNull. Bools become 0/1 to match the BOOLEAN columns read back with
    /// GetInt32. DateTimes are stored as UTC in the invariant culture's calendar, and
    /// ToUniversalTime treats an Unspecified kind as local.
    /// </summary>
    public static object DbValue(object? value) => value switch
    {
        null => DBNull.Value,
        bool b => b ? 1 : 0,
        DateTime d => d.ToUniversalTime().ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),
        _ => value,
    };

    public static long? GetLongOrNull(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

    public static int? GetIntOrNull(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    public static string? GetStringOrNull(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Text that cannot be parsed yields null instead of throwing. The stored text has no offset,
    /// so it comes back as the UTC value DbValue wrote.
    /// </summary>
    public static DateTime? GetDateOrNull(this SqliteDataReader reader, int ordinal)
    {
        string? text = reader.GetStringOrNull(ordinal);
        return text is null ? null
            : DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt)
                ? dt
                : null;
    }

    /// <summary>
    /// Maps a SELECT * FROM tracks row; the reader must be positioned
    /// on a track result (mapped by column name).
    /// </summary>
    public static Track ReadTrack(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Title = r.GetString(r.GetOrdinal("title")),
        AlbumId = r.GetLongOrNull(r.GetOrdinal("albumId")),
        ArtistId = r.GetLongOrNull(r.GetOrdinal("artistId")),
        Genre = r.GetStringOrNull(r.GetOrdinal("genre")),
        TrackNo = r.GetIntOrNull(r.GetOrdinal("trackNo")),
        DiscNo = r.GetIntOrNull(r.GetOrdinal("discNo")),
        DurationMs = r.GetInt32(r.GetOrdinal("durationMs")),
        FilePath = r.GetString(r.GetOrdinal("filePath")),
        FileFormat = r.GetStringOrNull(r.GetOrdinal("fileFormat")),
        SampleRate = r.GetIntOrNull(r.GetOrdinal("sampleRate")),
        BitDepth = r.GetIntOrNull(r.GetOrdinal("bitDepth")),
        FileSize = r.GetLongOrNull(r.GetOrdinal("fileSize")),
        DateAdded = r.GetDateOrNull(r.GetOrdinal("dateAdded")),
        IsFavorite = r.GetInt32(r.GetOrdinal("isFavorite")) != 0,
        IsMQA = r.GetInt32(r.GetOrdinal("isMQA")) != 0,
        MqaOriginalSampleRate = r.GetIntOrNull(r.GetOrdinal("mqaOriginalSampleRate")),
    };
}
