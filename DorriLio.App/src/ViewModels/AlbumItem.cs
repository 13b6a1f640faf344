using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

/// <summary>
/// Wraps an <see cref="AlbumSummary"/> for the album grid: artwork + title + artist +
/// format·year badge + heart.
/// </summary>
public sealed class AlbumItem
{
    public AlbumItem(AlbumSummary summary) => Summary = summary;

    public AlbumSummary Summary { get; }
    public string Title => Summary.Title;
    public string ArtistName => Summary.ArtistName ?? "";
    public bool HasArtwork => !string.IsNullOrEmpty(Summary.ArtworkPath);
    public ImageSource? Artwork
    {
        get
        {
            if (!HasArtwork) return null;
            // A stale/invalid artwork path must not throw out of a binding – fall back to
            // the placeholder instead.
            try { return new BitmapImage(new System.Uri(Summary.ArtworkPath!)); }
            catch { return null; }
        }
    }
    /// <summary>
    /// The first character of the title, upper-cased, serves as the artwork placeholder, so "abbey
    /// road" gives "A". An empty or null title shows "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Summary.Title) ? "?" : Summary.Title[..1].ToUpperInvariant();
    // Filled when the album is a favorite; hollow when it isn't.
    public string HeartGlyph => Summary.IsFavorite ? "\uEB52" : "\uEB51";
    public string BadgeText
    {
        get
        {
            // Any class not listed here, including future ones, is labelled "Lossy".
            var format = FormatClassifier.Classify(Summary) switch
            {
                FormatClass.Dsd => "DSD",
                FormatClass.Mqa => "MQA",
                FormatClass.HiRes => "Hi-Res",
                FormatClass.Cd => "CD",
                _ => "Lossy",
            };
            // For example, "Hi-Res · 2019". When the year is unknown, only the format is shown.
            return Summary.Year is { } year ? $"{format} · {year}" : format;
        }
    }
}
