/*
 * Wraps the native engine in a managed class that turns status codes into exceptions and native
 * text buffers into strings. Initialize must succeed before most instance calls, which check a
 * flag set there and cleared by Dispose after native shutdown; Stop, Volume, the EQ setters and
 * the static GetAsioDrivers and PackDop skip that check. Device and driver lists keep native index
 * order, so a list position is the index Play or PlayAsio takes. PelradorState and PelradorEqBand
 * cross to native code as raw memory, so their fields form a layout contract.
 */
using System.Runtime.InteropServices;

namespace DorriLio.Interop;

/// <summary>
/// Copied in declaration order by native code, so adding, removing or reordering fields breaks
/// GetState; flags are ints rather than bool to keep the struct blittable.
/// </summary>
public struct PelradorState
{
    public int IsPlaying;
    public int IsExclusive;
    public int SampleRate;
    public int Channels;
    public double PositionSeconds;
    public double DurationSeconds;
    public int DeviceSampleRate;
    public int IsBitPerfect;
    public int Backend;
    public int IsNativeDsd;
    public int IsPaused;
    public float Volume;
    public float PeakLeft;
    public float PeakRight;
}

/// <summary>One parametric EQ band.</summary>
public struct PelradorEqBand
{
    public double Frequency;  // Hz
    public double GainDb;     // dB
    public double Q;

    /// <summary>0 = peaking, 1 = low shelf, 2 = high shelf.</summary>
    public int Shape;

    /// <summary>
    /// Values to store in Shape.
    /// </summary>
    public const int ShapePeak = 0;
    public const int ShapeLowShelf = 1;
    public const int ShapeHighShelf = 2;
}

/// <summary>Process-wide native engine.</summary>
public sealed class PelradorEngine : IDisposable
{
    /// <summary>
    /// Bit 0, value 1, sent to native init when useNullBackend is true.
    /// </summary>
    public const int FlagNullBackend = 1 << 0;

    public static int Version => NativeMethods.Version();

    /// <summary>
    /// Set only after native init returns 0 and cleared by Dispose; EnsureInitialized reads it.
    /// </summary>
    private bool _initialized;

    public void Initialize(bool useNullBackend = false)
    {
        var rc = NativeMethods.Init(useNullBackend ? FlagNullBackend : 0);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_init failed with {rc}");
        }
        _initialized = true;
    }

    public void RefreshDevices()
    {
        EnsureInitialized();
        var rc = NativeMethods.RefreshDevices();
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_refresh_devices failed with {rc}");
        }
    }

    public IReadOnlyList<string> GetPlaybackDevices()
    {
        EnsureInitialized();
        var count = NativeMethods.DeviceCount();
        if (count < 0)
        {
            throw new InvalidOperationException($"pelrador_device_count failed with {count}");
        }

        var names = new List<string>(count);
        // One 512-byte buffer is reused for every device, so each name is decoded only up to its
        // own terminator.
        var buffer = new byte[512];
        for (var i = 0; i < count; i++)
        {
            var rc = NativeMethods.DeviceName(i, buffer, buffer.Length);
            if (rc < 0)
            {
                // A device whose name cannot be read keeps its place with an empty name, so list
                // positions line up with native device indexes.
                names.Add("");
                continue;
            }
            // With "Speakers" followed by a zero byte, end is 8 and the name is "Speakers"; with
            // no zero byte all 512 bytes are decoded.
            var end = Array.IndexOf(buffer, (byte)0);
            names.Add(System.Text.Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end));
        }
        return names;
    }

    /// <summary>Windows-only. Call after Initialize.</summary>
    public static IReadOnlyList<string> GetAsioDrivers()
    {
        // No initialization check here, and a zero or negative count both yield an empty list,
        // where GetPlaybackDevices throws on a negative count.
        var count = NativeMethods.AsioDriverCount();
        if (count <= 0)
        {
            return Array.Empty<string>();
        }
        var names = new List<string>(count);
        var buffer = new byte[512];
        for (var i = 0; i < count; i++)
        {
            var rc = NativeMethods.AsioDriverName(i, buffer, buffer.Length);
            if (rc < 0)
            {
                // A driver whose name cannot be read keeps its place with an empty name, so a list
                // position is the index to pass to PlayAsio.
                names.Add("");
                continue;
            }
            var end = Array.IndexOf(buffer, (byte)0);
            names.Add(System.Text.Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end));
        }
        return names;
    }

    public void PlayAsio(string path, int asioDriverIndex)
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var rc = NativeMethods.PlayFileAsio(path, asioDriverIndex);
        if (rc != 0)
        {
            // Error text is fetched only after a failure; a null pointer gives a null string, and
            // the message then has no suffix.
            var err = Marshal.PtrToStringUTF8(NativeMethods.AsioLastError());
            throw new InvalidOperationException(
                $"pelrador_play_file_asio failed with {rc}" +
                (string.IsNullOrEmpty(err) ? "" : $" — {err}"));
        }
    }

    public void Play(string path, int deviceIndex = -1, bool wantExclusive = true)
    {
        EnsureInitialized();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // deviceIndex is passed through unchanged, including the default of -1.
        var rc = NativeMethods.PlayFile(path, deviceIndex, wantExclusive ? 1 : 0);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_play_file failed with {rc}");
        }
    }

    /// <summary>
    /// Neither checks initialization nor reports failure.
    /// </summary>
    public void Stop() => NativeMethods.Stop();

    public void Pause(bool paused)
    {
        EnsureInitialized();
        var rc = NativeMethods.Pause(paused ? 1 : 0);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_pause failed with {rc}");
        }
    }

    public void Seek(double seconds)
    {
        EnsureInitialized();
        var rc = NativeMethods.Seek(seconds);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_seek failed with {rc}");
        }
    }

    public double Volume
    {
        // Getter and setter both skip the initialization check.
        get => NativeMethods.GetVolume();
        set
        {
            var rc = NativeMethods.SetVolume(value);
            if (rc != 0)
            {
                throw new InvalidOperationException($"pelrador_set_volume failed with {rc}");
            }
        }
    }

    /// <summary>
    /// Pack a DSF file into a DoP WAV file and return the path of the WAV file.
    /// </summary>
    public static string PackDop(string dsfPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dsfPath);
        // The output path must fit in 1024 bytes, and it is read up to the first zero byte.
        var buffer = new byte[1024];
        var rc = NativeMethods.DopPack(dsfPath, buffer, buffer.Length);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_dop_pack failed with {rc}");
        }
        var end = Array.IndexOf(buffer, (byte)0);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>Apply parametric EQ bands and a preamp gain.</summary>
    public void SetEqProfile(IReadOnlyList<PelradorEqBand> bands, double preampDb)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // Copied into an array because native code needs contiguous memory; an empty list sends
        // zero bands.
        var array = bands.ToArray();
        var rc = NativeMethods.EqSetProfile(array, bands.Count, preampDb);
        if (rc != 0)
        {
            // Failure surfaces as ArgumentException, unlike the other calls, marking bad band data
            // as the cause.
            throw new ArgumentException($"pelrador_eq_set_profile failed with {rc}");
        }
    }

    public void SetEqEnabled(bool enabled) => NativeMethods.EqSetEnabled(enabled ? 1 : 0);

    public PelradorState GetState()
    {
        EnsureInitialized();
        var rc = NativeMethods.GetState(out var state);
        if (rc != 0)
        {
            throw new InvalidOperationException($"pelrador_get_state failed with {rc}");
        }
        return state;
    }

    private void EnsureInitialized()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Call Initialize() first.");
        }
    }

    /// <summary>
    /// Shutdown runs only while initialized and the flag is then cleared, so a second Dispose does
    /// nothing and Initialize can run again.
    /// </summary>
    public void Dispose()
    {
        if (_initialized)
        {
            NativeMethods.Shutdown();
            _initialized = false;
        }
    }
}
