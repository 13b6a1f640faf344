using CommunityToolkit.Mvvm.ComponentModel;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

/// <summary>
/// Wraps a Track for the song list: what it shows is computed as binding properties, and
/// toggling the heart re-notifies exactly those properties.
/// </summary>
public sealed partial class TrackItem : ObservableObject
{
    public TrackItem(Track track) => _track = track;

    [ObservableProperty] private Track _track;

    /// <summary>
    /// This gives, for example, "3. Song". Without a track number, only the title is shown.
    /// </summary>
    public string Line => Track.TrackNo is { } n ? $"{n}. {Track.Title}" : Track.Title;

    public string Duration => Fmt.Duration(Track.DurationMs);
    public string HeartGlyph => Fmt.Heart(Track.IsFavorite);
    public double HeartOpacity => Fmt.HeartOpacity(Track.IsFavorite);

    /// <summary>Flip the heart: persist via the VM, then refresh the bound glyph.</summary>
    public void ToggleFavorite()
    {
        // A track without an Id cannot be hearted, and nothing is persisted.
        if (Track.Id is not { } id) return;
        var fav = !Track.IsFavorite;
        MainViewModel.Shared.SetTrackFavorite(id, fav);
        // Replacing Track notifies only Track itself, so the derived glyph and opacity are
        // re-notified by hand.
        Track = Track with { IsFavorite = fav };
        OnPropertyChanged(nameof(HeartGlyph));
        OnPropertyChanged(nameof(HeartOpacity));
    }
}
