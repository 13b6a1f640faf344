using System.Runtime.CompilerServices;
using DorriLio.Library.Database;
using DorriLio.Library.Import;

namespace DorriLio.Tests;

/// <summary>
/// A library in a temporary folder, joined the way MainViewModel joins it: SQLite database,
/// repositories, browse queries and the TagLib importer.
/// </summary>
internal sealed class TestLibrary : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("dorrilio-tests-").FullName;
    public string Music => Path.Combine(Folder, "music");
    public DatabaseManager Db { get; }
    public TrackRepository Tracks { get; }
    public AlbumRepository Albums { get; }
    public BrowseQueries Browse { get; }
    public LibraryImporter Importer { get; }

    public TestLibrary()
    {
        Db = new DatabaseManager(Path.Combine(Folder, "library.sqlite"));
        Tracks = new TrackRepository(Db.Connection);
        Albums = new AlbumRepository(Db.Connection);
        Browse = new BrowseQueries(Db.Connection);
        Importer = new LibraryImporter(Tracks, Albums, new ArtistRepository(Db.Connection),
            new FolderRepository(Db.Connection), new TagLibMetadataReader(), Path.Combine(Folder, "artwork"));
    }

    /// <summary>
    /// Two albums, two artists, two genres: "Blue" by Ann (Jazz, CD quality, two discs, written
    /// out of order) and "Red" by Bob (Rock, 24-bit 96 kHz).
    /// </summary>
    public TestLibrary WithTwoAlbums()
    {
        Wav("Blue/3.wav", "Blue Three", "Ann", "Blue", "Jazz", track: 1, disc: 2);
        Wav("Blue/2.wav", "Blue Two", "Ann", "Blue", "Jazz", track: 2);
        Wav("Blue/1.wav", "Blue One", "Ann", "Blue", "Jazz", track: 1);
        Wav("Red/1.wav", "Red One", "Bob", "Red", "Rock", track: 1, rate: 96000, bits: 24);
        Importer.ImportFolder(Music);
        return this;
    }

    /// <summary>
    /// Writes a stereo PCM WAV file under Music, holding the left channel at <paramref name="level"/>
    /// and the right at half of it, and tags it with TagLib.
    /// </summary>
    public string Wav(string name, string title, string artist, string album, string genre, uint track,
                      uint disc = 1, int rate = 44100, int bits = 16, double seconds = 0.2, double level = 0.5)
    {
        var path = Path.Combine(Music, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int bytes = bits / 8, frames = (int)(rate * seconds), data = frames * 2 * bytes;
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF"u8);
            w.Write(36 + data);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)2);
            w.Write(rate);
            w.Write(rate * 2 * bytes);
            w.Write((short)(2 * bytes));
            w.Write((short)bits);
            w.Write("data"u8);
            w.Write(data);
            var max = (1 << (bits - 1)) - 1;
            int left = (int)(level * max), right = left / 2;
            for (var i = 0; i < frames; i++)
            {
                w.Write(BitConverter.GetBytes(left), 0, bytes);
                w.Write(BitConverter.GetBytes(right), 0, bytes);
            }
        }
        using var file = TagLib.File.Create(path);
        file.Tag.Title = title;
        file.Tag.Performers = [artist];
        file.Tag.Album = album;
        file.Tag.Genres = [genre];
        file.Tag.Track = track;
        file.Tag.Disc = disc;
        file.Tag.Year = 2020;
        file.Save();
        return path;
    }

    public void Dispose()
    {
        Db.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// The app keeps its data (trial, licence, library) under ApplicationData; the tests point it
    /// at a folder of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnAppDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("dorrilio-appdata-").FullName);
}
