/*
 * Drives PelradorEngine through a track's life, its refusals and DSD handling on the null backend,
 * so no sound device is needed. Each test builds its own files and engine, calls Initialize before
 * playing, and reads results back through GetState, whose flags are numbers where 1 means set.
 */
using DorriLio.Interop;

namespace DorriLio.Tests;

/// <summary>
/// PelradorEngine over the stand-in native engine (stubs/pelrador). The engine is process-wide, so
/// its tests share this one class and run one after another.
/// </summary>
public class EngineTests
{
    [Fact]
    public void PlaysPausesSeeksAndEndsATrack()
    {
        using var lib = new TestLibrary();
        // A 0.6 s stereo file at 48 kHz with the left channel at half scale and the right at a
        // quarter, so the peaks below read 0.5 and 0.25.
        var wav = lib.Wav("a.wav", "A", "Ann", "Blue", "Jazz", track: 1, rate: 48000, seconds: 0.6, level: 0.5);
        using var engine = new PelradorEngine();
        // Play throws until Initialize has run; the null backend reports two playback devices.
        engine.Initialize(useNullBackend: true);
        Assert.Equal(2, engine.GetPlaybackDevices().Count);

        // Exclusive mode on device 1 at the file's own 48 kHz opens the device at that rate, so
        // the flags read playing, exclusive and bit-perfect.
        engine.Play(wav, 1, wantExclusive: true);
        var state = engine.GetState();
        Assert.Equal((1, 48000, 2, 1, 1, 48000), (state.IsPlaying, state.SampleRate, state.Channels, state.IsExclusive, state.IsBitPerfect, state.DeviceSampleRate));
        Assert.Equal(0.6, state.DurationSeconds, 3);
        Assert.Equal(0.5, state.PeakLeft, 2);
        Assert.Equal(0.25, state.PeakRight, 2);

        // While paused the position must not move: it is read, 150 ms pass, and it reads the same.
        engine.Pause(true);
        var paused = engine.GetState().PositionSeconds;
        Thread.Sleep(150);
        Assert.Equal((paused, 1), (engine.GetState().PositionSeconds, engine.GetState().IsPaused));
        engine.Seek(0.45);
        Assert.Equal(0.45, engine.GetState().PositionSeconds, 3);
        // A seek past the end clamps to the duration, 0.6 s.
        engine.Seek(99);
        Assert.Equal(0.6, engine.GetState().PositionSeconds, 3);
        // From 0.5 s only 0.1 s is left, so the 300 ms wait after resuming runs past the end.
        engine.Seek(0.5);

        engine.Pause(false);
        Thread.Sleep(300);
        // The end of the track stops playback, which the app takes as the cue for the next one.
        Assert.Equal(0, engine.GetState().IsPlaying);

        // Shared mode resamples to the device rate; EQ or a lowered volume is no longer bit-perfect.
        engine.Volume = 0.5;
        engine.Play(wav, -1, wantExclusive: false);
        state = engine.GetState();
        // The volume set before Play carries over to the new track.
        Assert.Equal((0, 48000, 0.5), (state.IsBitPerfect, state.DeviceSampleRate, engine.Volume));
        engine.Stop();
        Assert.Equal(0, engine.GetState().IsPlaying);
    }

    [Fact]
    public void RejectsWhatItCannotPlay()
    {
        using var lib = new TestLibrary();
        var wav = lib.Wav("a.wav", "A", "Ann", "Blue", "Jazz", track: 1);
        var text = Path.Combine(lib.Folder, "a.txt");
        File.WriteAllText(text, "not audio");
        using var engine = new PelradorEngine();
        // Playing before Initialize is refused.
        Assert.Throws<InvalidOperationException>(() => engine.Play(wav));
        engine.Initialize(useNullBackend: true);

        Assert.Throws<InvalidOperationException>(() => engine.Play(Path.Combine(lib.Folder, "missing.wav")));
        Assert.Throws<InvalidOperationException>(() => engine.Play(text));
        // Index 7 is beyond the two devices of the null backend.
        Assert.Throws<InvalidOperationException>(() => engine.Play(wav, deviceIndex: 7));
        // No ASIO driver is present, so PlayAsio fails with a message naming ASIO and the driver
        // list is empty.
        Assert.Contains("ASIO", Assert.Throws<InvalidOperationException>(() => engine.PlayAsio(wav, 0)).Message);
        Assert.Empty(PelradorEngine.GetAsioDrivers());
        // Nothing is playing, so there is nothing to pause.
        Assert.Throws<InvalidOperationException>(() => engine.Pause(true));
        // A Q of zero is refused, as is a shape value of 3; a low shelf with a negative preamp is
        // accepted.
        Assert.Throws<ArgumentException>(() => engine.SetEqProfile([new PelradorEqBand { Frequency = 100, GainDb = 3, Q = 0 }], 0));
        Assert.Throws<ArgumentException>(() => engine.SetEqProfile([new PelradorEqBand { Frequency = 100, GainDb = 3, Q = 1, Shape = 3 }], 0));
        engine.SetEqProfile([new PelradorEqBand { Frequency = 100, GainDb = 3, Q = 1, Shape = PelradorEqBand.ShapeLowShelf }], -3);
    }

    [Fact]
    public void PacksDsfIntoDopAndPlaysDsfNatively()
    {
        using var lib = new TestLibrary();
        var dsf = Path.Combine(lib.Folder, "tiny.dsf");
        // Two 4096-byte blocks per channel at 2822400 Hz.
        WriteDsf(dsf, 2822400, blocksPerChannel: 2);
        using var engine = new PelradorEngine();
        engine.Initialize(useNullBackend: true);

        // In shared mode the DSD stream is reported at its own 1-bit rate while the device runs at
        // 48 kHz.
        engine.Play(dsf, 0, wantExclusive: false);
        var state = engine.GetState();
        Assert.Equal((1, 2822400, 48000), (state.IsNativeDsd, state.SampleRate, state.DeviceSampleRate));
        engine.Stop();

        // PackDop writes a WAV file and returns its path; the test deletes it once read.
        var dop = PelradorEngine.PackDop(dsf);
        var bytes = File.ReadAllBytes(dop);
        File.Delete(dop);
        // 24-bit stereo at 2822400 / 16; each frame holds 16 DSD bits under the marker.
        Assert.Equal((2, 176400, 24), (BitConverter.ToInt16(bytes, 22), BitConverter.ToInt32(bytes, 24), BitConverter.ToInt16(bytes, 34)));
        // Each channel holds 2 × 4096 bytes × 8 = 65536 bits; at 16 bits a frame that is 4096
        // frames, and 6 bytes a frame gives the data size at offset 40.
        var frames = 2 * 4096 * 8 / 16;
        Assert.Equal(frames * 6, BitConverter.ToInt32(bytes, 40));
        // DSF stores its bits LSB first; DoP carries them oldest first, so 0x01 becomes 0x80.
        Assert.Equal(new byte[] { 0x80, 0x80, 0x05, 0x40, 0x40, 0x05, 0x80, 0x80, 0xFA }, bytes[44..53]);
        // A missing file fails with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => PelradorEngine.PackDop(Path.Combine(lib.Folder, "missing.dsf")));
    }

    /// <summary>A stereo 1-bit DSF: the left channel's bytes are 0x01, the right's 0x02.</summary>
    private static void WriteDsf(string path, int rate, int blocksPerChannel)
    {
        const int block = 4096;
        // Samples per channel: each byte holds 8 one-bit samples; 8L keeps the product in long.
        long samples = blocksPerChannel * block * 8L;
        using var w = new BinaryWriter(File.Create(path));
        var dataSize = blocksPerChannel * block * 2;
        w.Write("DSD "u8);
        w.Write(28L);
        // Total file size: the 28-byte DSD chunk, the 52-byte fmt chunk, the 12-byte data chunk
        // header and the data.
        w.Write(28L + 52 + 12 + dataSize);
        // A zero metadata offset: the file carries no tag chunk.
        w.Write(0L);
        w.Write("fmt "u8);
        w.Write(52L);
        // The fmt fields in DSF order: version, format id, channel type, channel count, rate, bits
        // per sample, samples per channel, block size per channel and a reserved word.
        w.Write(1);
        w.Write(0);
        w.Write(2);
        w.Write(2);
        w.Write(rate);
        w.Write(1);
        w.Write(samples);
        w.Write(block);
        w.Write(0);
        w.Write("data"u8);
        w.Write(12L + dataSize);
        // Data interleaves by block, not by sample: a full block of left bytes, then a full block
        // of right bytes.
        for (var b = 0; b < blocksPerChannel; b++)
        {
            w.Write(Enumerable.Repeat((byte)0x01, block).ToArray());
            w.Write(Enumerable.Repeat((byte)0x02, block).ToArray());
        }
    }
}
