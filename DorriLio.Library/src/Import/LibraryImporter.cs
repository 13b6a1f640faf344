/*
 * Imports audio files from a folder tree into the track, album, artist and folder repositories,
 * and fills in missing album cover art. ImportFolder walks the supported files in a fixed order,
 * skips paths already stored and turns each new file into a Track through MakeTrack. MakeTrack
 * reads the tags, then finds or creates the artist and album rows the track points to. After the
 * loop the folder is registered, and when an artwork directory was given, BackfillArtwork copies
 * art from each artless album's first track. RefreshTrack reuses MakeTrack to re-read one stored
 * file and saves it only if something changed.
 */
using System.IO;
using System.Linq;
using DorriLio.Library.Database;
using DorriLio.Library.Models;

namespace DorriLio.Library.Import;

public sealed class LibraryImporter
{

    /// <summary>
    /// Kept lowercase because each file's extension is lowercased before the lookup, so Track.FLAC
    /// and track.flac both match.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    {
        ".flac", ".wav", ".aif", ".aiff", ".mp3", ".m4a", ".dsf", ".dff",
    };

    private readonly TrackRepository _trackRepository;
    private readonly AlbumRepository _albumRepository;
    private readonly ArtistRepository _artistRepository;
    private readonly FolderRepository _folderRepository;
    private readonly IMetadataReader _metadataReader;

    public LibraryImporter(
        TrackRepository trackRepository,
        AlbumRepository albumRepository,
        ArtistRepository artistRepository,
        FolderRepository folderRepository,
        IMetadataReader metadataReader,
        string artworkDirectory = null)
    {
        _trackRepository = trackRepository;
        _albumRepository = albumRepository;
        _artistRepository = artistRepository;
        _folderRepository = folderRepository;
        _metadataReader = metadataReader;
        _artworkDirectory = artworkDirectory;
    }

    public ImportSummary ImportFolder(string folderPath, System.Action<ImportProgress> onProgress = null)
    {
        // The list is built in full so its Count can serve as the progress total; the ordinal sort
        // is case-sensitive, so B.flac comes before a.flac.
        var all = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, System.StringComparer.Ordinal)
            .ToList();

        var imported = 0;
        var skipped = 0;
        var failed = 0;
        ImportFailure firstFailure = null;

        for (var i = 0; i < all.Count; i++)
        {
            var file = all[i];
            // Progress is reported before each file is handled, skipped files included, with a
            // 1-based position: the third of ten files reports (3, 10, name).
            onProgress?.Invoke(new ImportProgress(i + 1, all.Count, Path.GetFileName(file)));
            // A path the repository already holds counts as a duplicate, and its tags are not read
            // again here.
            if (_trackRepository.Find(file) != null)
            {
                skipped++;
                continue;
            }
            try
            {
                _trackRepository.Save(MakeTrack(file));
                imported++;
            }
            catch (System.Exception ex)
            {
                failed++;
                // Only the first failure keeps its details, as the exception type name, a colon
                // and the message; later failures only raise the count.
                firstFailure ??= new ImportFailure(file, $"{ex.GetType().Name}: {ex.Message}");
            }
        }
        // Runs even when every file failed or none matched; an exception from enumerating the
        // folder escapes before this, and the folder is then not registered.
        _folderRepository.Register(folderPath);
        if (_artworkDirectory != null) BackfillArtwork();
        return new ImportSummary(imported, skipped, failed, firstFailure);
    }

    private readonly string _artworkDirectory;

    /// <summary>When an artwork directory is set, albums missing cover art
    /// get it from their first track: embedded art via TagLib, else
    /// cover.jpg/folder.jpg/front.jpg (or .png) in the track's folder.
    /// </summary>
    private static readonly string[] FolderArtNames =
        { "cover.jpg", "cover.png", "folder.jpg", "folder.png", "front.jpg" };

    /// <summary>
    /// Returns how many albums got art in this pass; albums without an id, without a track, or
    /// whose track yields no image are skipped and not counted.
    /// </summary>
    public int BackfillArtwork()
    {
        if (_artworkDirectory == null) return 0;
        var set = 0;
        foreach (var album in _albumRepository.AllMissingArtwork())
        {
            if (album.Id is not { } albumId) continue;
            var track = _trackRepository.FirstInAlbum(albumId);
            if (track != null && TryExtractArtwork(albumId, track.FilePath)) set++;
        }
        return set;
    }

    /// <summary>
    /// Embedded art comes first, and the folder images are tried only when the reader returns null.
    /// Any exception from reading, creating the directory or writing gives false, so one album
    /// cannot stop the backfill loop.
    /// </summary>
    private bool TryExtractArtwork(long albumId, string trackPath)
    {
        try
        {
            var data = _metadataReader.ReadArtwork(trackPath);
            if (data == null)
            {
                // folder-art fallback: the track's folder
                var dir = Path.GetDirectoryName(trackPath);
                if (dir != null)
                {
                    // Names are tried in array order and the first existing file wins, so
                    // cover.jpg beats folder.jpg in the same folder.
                    foreach (var name in FolderArtNames)
                    {
                        var candidate = Path.Combine(dir, name);
                        if (File.Exists(candidate))
                        {
                            data = File.ReadAllBytes(candidate);
                            break;
                        }
                    }
                }
            }
            if (data == null || data.Length == 0) return false;
            Directory.CreateDirectory(_artworkDirectory);
            // The name depends only on the album id, so a later backfill for album 7 overwrites
            // album-7.jpg; the .jpg suffix is used whatever format the bytes are in.
            var path = Path.Combine(_artworkDirectory, $"album-{albumId}.jpg");
            File.WriteAllBytes(path, data);
            _albumRepository.SetArtwork(albumId, path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds a library track from its file's current tags and saves it,
    /// so the library reflects edited tags immediately. Returns false when
    /// the track isn't in the library, can't be read, or is unchanged.
    /// </summary>
    public bool RefreshTrack(string filePath)
    {
        var before = _trackRepository.Find(filePath);
        if (before == null) return false;
        Track fresh;
        // A file that can no longer be read gives false instead of an exception.
        try { fresh = MakeTrack(filePath); }
        catch { return false; }
        // Carry id/date/favorite over so the save updates the existing row.
        var merged = fresh with
        {
            Id = before.Id,
            DateAdded = before.DateAdded,
            IsFavorite = before.IsFavorite,
        };
        // Record equality compares every property, and because MakeTrack stamps the current time,
        // carrying DateAdded over is what lets an unchanged file compare equal. Artist or album
        // rows that MakeTrack created stay even when this returns false.
        if (merged == before) return false;
        _trackRepository.Save(merged);
        return true;
    }

    /// <summary>
    /// The artist is resolved before the album because, without an album-artist tag, the album
    /// lookup uses the track's artist id. A missing title falls back to the file name, so 01
    /// Intro.flac gets the title 01 Intro, and FileFormat becomes flac.
    /// </summary>
    private Track MakeTrack(string filePath)
    {
        var m = _metadataReader.Read(filePath);
        var artistId = ResolveArtistId(m.Artist);
        var albumId = ResolveAlbumId(m.Album, m.AlbumArtist, artistId, Path.GetDirectoryName(filePath) ?? "", m.Year);
        return new Track
        {
            Title = m.Title ?? Path.GetFileNameWithoutExtension(filePath),
            AlbumId = albumId,
            ArtistId = artistId,
            Genre = m.Genre,
            TrackNo = m.TrackNo,
            DiscNo = m.DiscNo,
            DurationMs = m.DurationMs,
            FilePath = filePath,
            FileFormat = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant(),
            SampleRate = m.SampleRate,
            BitDepth = m.BitDepth,
            FileSize = TryFileSize(filePath),
            DateAdded = System.DateTime.UtcNow,
            IsMQA = m.IsMQA,
            MqaOriginalSampleRate = m.MqaOriginalSampleRate,
        };
    }

    /// <summary>
    /// Finds the artist by name or creates it; a null name leaves the track without an artist.
    /// </summary>
    private long? ResolveArtistId(string name)
    {
        if (name == null)
        {
            return null;
        }

        var artist = _artistRepository.Find(name);
        if (artist == null)
        {
            artist = _artistRepository.Save(new Artist { Name = name });
        }

        return artist.Id;
    }

    /// <summary>
    /// With an album-artist tag, the album is keyed by title and album artist, so tracks by
    /// different performers that share that tag land in one album. Without the tag, an album with
    /// this title found for the track's folder is reused. If that album is owned by A and this
    /// track is by B, its artist is cleared to null. Only when the folder lookup finds nothing is
    /// the album matched or created by title and track artist.
    /// </summary>
    private long? ResolveAlbumId(string title, string albumArtist, long? trackArtistId, string folderPath, int? year)
    {
        if (title == null)
        {
            return null;
        }

        if (albumArtist != null)
        {
            var albumArtistId = ResolveArtistId(albumArtist);
            var byArtist = _albumRepository.Find(title, albumArtistId);
            return byArtist?.Id ?? _albumRepository.Save(new Album { Title = title, ArtistId = albumArtistId, Year = year }).Id;
        }

        var byFolder = _albumRepository.Find(title, folderPath);
        if (byFolder != null)
        {
            // An album whose artist is already null is not saved again, while a track with no
            // artist still clears a non-null album artist.
            if (byFolder.ArtistId is { } existing && existing != trackArtistId)
            {
                _albumRepository.Save(byFolder with { ArtistId = null });
            }
            return byFolder.Id;
        }

        var byTrackArtist = _albumRepository.Find(title, trackArtistId);
        return byTrackArtist?.Id ?? _albumRepository.Save(new Album { Title = title, ArtistId = trackArtistId, Year = year }).Id;
    }

    /// <summary>
    /// Any error reading the size, such as the file vanishing after enumeration, gives a null size
    /// instead of failing the import.
    /// </summary>
    private static long? TryFileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }
}
