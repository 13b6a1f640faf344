using System;
using Microsoft.UI.Xaml.Data;

namespace DorriLio.App.ViewModels;

// Shared formatting helpers usable from XAML bindings.
public static class Fmt
{
    public static bool Not(bool value) => !value;

    // Volume in dB.
    public static string Db(double value) => $"{value:+0.#;-0.#;0} dB";

    // Favourite heart: filled glyph when the track is a favourite.
    public static string Heart(bool favorite) => favorite ? "\uEB52" : "\uEB51";

    public static double HeartOpacity(bool favorite) => favorite ? 1.0 : 0.35;

    public static double Toggle(bool on) => on ? 1.0 : 0.4;

    public static string QueueTitle(int count) =>
        count == 0 ? "Play queue (empty)" : $"Play queue · {count}";

    // Track duration for the track list: M:SS, with an hour group added
    // only when the track is longer than an hour.
    public static string Duration(int durationMs)
    {
        TimeSpan span = TimeSpan.FromMilliseconds(durationMs);
        // Hours is the hour component only, so a track of a day or more drops its days; 90 s gives
        // "1:30", 3,725 s gives "1:02:05".
        return span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    // Format pill: container plus sample rate (and bit depth when present),
    // e.g. "FLAC 96k/24" or "MP3 44.1k".
    public static string Format(string? fileFormat, int? sampleRate, int? bitDepth)
    {
        string container = (fileFormat ?? "").ToUpperInvariant();
        // A null, zero or negative rate leaves just the container, which is empty for a null
        // format.
        if (sampleRate is not > 0) return container;
        // 44100 gives "44.1k" and 96000 gives "96k".
        string rate = $"{sampleRate.Value / 1000.0:0.#}k";
        return bitDepth is > 0 ? $"{container} {rate}/{bitDepth}" : $"{container} {rate}";
    }
}
