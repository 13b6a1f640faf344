/*
 * Declares the source-generated P/Invoke entry points into the native pelrador library that
 * PelradorEngine wraps. Status-returning calls give an int that the wrapper treats as failure when
 * nonzero, or when negative for counts and names. Text comes back either in caller-supplied byte
 * buffers holding null-terminated UTF-8 or, for the ASIO error, as a native pointer. Paths go out
 * through UTF-8 string marshalling, and switches go as int 0 or 1 because no bool marshalling is
 * declared.
 */
using System.Runtime.InteropServices;

namespace DorriLio.Interop;

internal static partial class NativeMethods
{
    /// <summary>
    /// Given without prefix or extension, so the runtime probes the platform's file names for it,
    /// such as pelrador.dll or libpelrador.so.
    /// </summary>
    private const string Library = "pelrador";

    [LibraryImport(Library, EntryPoint = "pelrador_version")]
    internal static partial int Version();

    [LibraryImport(Library, EntryPoint = "pelrador_init")]
    internal static partial int Init(int flags);

    [LibraryImport(Library, EntryPoint = "pelrador_shutdown")]
    internal static partial void Shutdown();

    [LibraryImport(Library, EntryPoint = "pelrador_device_count")]
    internal static partial int DeviceCount();

    /// <summary>
    /// The caller must preallocate buffer; bufferSize tells native code its capacity, and the
    /// caller finds the end of the name at the first zero byte.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_device_name")]
    internal static partial int DeviceName(int index, [Out] byte[] buffer, int bufferSize);

    [LibraryImport(Library, EntryPoint = "pelrador_refresh_devices")]
    internal static partial int RefreshDevices();

    [LibraryImport(Library, EntryPoint = "pelrador_asio_driver_count")]
    internal static partial int AsioDriverCount();

    [LibraryImport(Library, EntryPoint = "pelrador_asio_driver_name")]
    internal static partial int AsioDriverName(
        int index,
        [Out] byte[] buffer,
        int bufferSize);

    /// <summary>
    /// The path is handed over as a temporary null-terminated UTF-8 copy that lasts only for the
    /// call.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_play_file_asio", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int PlayFileAsio(
        string path,
        int asioDriverIndex);

    /// <summary>
    /// Returns a native pointer rather than a string, so the caller decodes it with
    /// Marshal.PtrToStringUTF8 and leaves the memory alone.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_asio_last_error")]
    internal static partial nint AsioLastError();

    [LibraryImport(Library, EntryPoint = "pelrador_play_file", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int PlayFile(
        string path,
        int deviceIndex,
        int wantExclusive);

    [LibraryImport(Library, EntryPoint = "pelrador_pause")]
    internal static partial int Pause(int paused);

    [LibraryImport(Library, EntryPoint = "pelrador_seek")]
    internal static partial int Seek(double seconds);

    [LibraryImport(Library, EntryPoint = "pelrador_stop")]
    internal static partial void Stop();

    [LibraryImport(Library, EntryPoint = "pelrador_set_volume")]
    internal static partial int SetVolume(double volume);

    [LibraryImport(Library, EntryPoint = "pelrador_get_volume")]
    internal static partial double GetVolume();

    /// <summary>
    /// outWavPath receives the generated WAV path as UTF-8 within outSize bytes.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_dop_pack", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DopPack(
        string dsfPath,
        [Out] byte[] outWavPath,
        int outSize);

    /// <summary>
    /// The band array is passed as a pointer to contiguous structs, so bandCount has to be given
    /// separately.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_eq_set_profile")]
    internal static partial int EqSetProfile(
        [In] PelradorEqBand[] bands,
        int bandCount,
        double preampDb);

    [LibraryImport(Library, EntryPoint = "pelrador_eq_set_enabled")]
    internal static partial void EqSetEnabled(int enabled);

    /// <summary>
    /// Native code writes the struct directly, so PelradorState's field order and types must match
    /// the native layout.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "pelrador_get_state")]
    internal static partial int GetState(out PelradorState state);
}
