/*
 * Builds artist or genre cards from the shared main view model's browse summaries, narrows them by
 * format class and search text into Cards, and shows the selected card's tracks in DetailTracks.
 * Reload rebuilds the full list and calls Apply. Apply refills Cards and picks the selection again
 * by title. A selection change then fills or clears the detail panel. The play and queue actions
 * pass either the detail tracks or any card's tracks to the main view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

/// <summary>
/// Backs the shared Artists / Genres screen: a search-filtered card grid plus an
/// inline drill-in panel for the selected card's tracks.
/// </summary>
public sealed partial class BrowseCardsViewModel : ObservableObject
{
    public enum Mode { Artists, Genres }

    private readonly Mode _mode;
    /// <summary>
    /// Playback and queue calls go through this single shared instance, so every browse screen
    /// drives the same player.
    /// </summary>
    private readonly MainViewModel _main = MainViewModel.Shared;
    private List<BrowseCard> _all = [];
    /// <summary>
    /// "all" turns the format filter off. Any key that does not parse as a FormatClass also leaves
    /// all cards unfiltered, because Apply filters only when TryParse succeeds.
    /// </summary>
    private string _filter = "all";

    public string SearchPlaceholder => _mode == Mode.Artists ? "Search artists" : "Search genres";

    public ObservableCollection<BrowseCard> Cards { get; } = [];
    public ObservableCollection<TrackItem> DetailTracks { get; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial BrowseCard? SelectedCard { get; set; }

    [ObservableProperty]
    public partial bool IsDetailOpen { get; set; }

    public BrowseCardsViewModel(Mode mode)
    {
        _mode = mode;
        Reload();
    }

    /// <summary>Re-loads cards from <see cref="MainViewModel.Browse"/> (after a favorite change or rescan).</summary>
    public void Reload()
    {
        // Artist cards set ArtistId and leave Genre unset, and genre cards set only Genre. Later
        // code takes the artist path whenever ArtistId has a value and the genre path otherwise.
        _all = _mode == Mode.Artists
            ? _main.Browse.ArtistSummaries().Select(a => new BrowseCard
            {
                Title = a.Name,
                Subtitle = $"{a.AlbumCount} albums · {a.TrackCount} tracks",
                Class = FormatClassifier.Classify(a),
                IsFavorite = a.IsFavorite,
                ArtistId = a.Id,
            }).ToList()
            : _main.Browse.GenreSummaries().Select(g => new BrowseCard
            {
                Title = g.Name,
                Subtitle = $"{g.TrackCount} tracks",
                Class = FormatClassifier.Classify(g),
                IsFavorite = g.IsFavorite,
                Genre = g.Name,
            }).ToList();
        Apply();
    }

    /// <summary>Sets the format filter: "all" or a <see cref="FormatClass"/> name (HiRes, Mqa, Dsd, Cd or Lossy).</summary>
    public void SetFilter(string key)
    {
        _filter = key;
        Apply();
    }

    /// <summary>
    /// Runs on every change to the search text, so the grid narrows as the user types.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Apply();

    private void Apply()
    {
        // The title is taken before Cards is rebuilt. The selection is matched by title because
        // Reload creates new card objects.
        var selected = SelectedCard?.Title;
        IEnumerable<BrowseCard> cards = _all;
        if (_filter != "all" && Enum.TryParse(_filter, out FormatClass cls))
        {
            cards = cards.Where(c => c.Class == cls);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search is a case-insensitive substring match on the title only. For example,
            // "bea" matches "The Beatles".
            cards = cards.Where(c => c.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        Cards.Clear();
        foreach (var c in cards)
        {
            Cards.Add(c);
        }

        // If no visible card has the old title, for example because the filter now hides it, the
        // selection becomes null and the detail panel closes. If two cards share a title, the
        // first is chosen.
        SelectedCard = Cards.FirstOrDefault(c => c.Title == selected);
    }

    partial void OnSelectedCardChanged(BrowseCard? value)
    {
        // Cleared first so the tracks of the previous card never stay mixed into the new list.
        DetailTracks.Clear();
        if (value is null)
        {
            IsDetailOpen = false;
            return;
        }

        var list = value.ArtistId is { } artistId
            ? _main.Browse.TracksByArtist(artistId)
            : _main.Browse.TracksByGenre(value.Genre);
        foreach (var t in list)
        {
            DetailTracks.Add(new TrackItem(t));
        }

        IsDetailOpen = true;
    }

    /// <summary>
    /// Keeps the panel's display order, so an index taken from DetailTracks points to the same
    /// track in this list.
    /// </summary>
    private List<Track> DetailTrackList() => DetailTracks.Select(t => t.Track).ToList();

    [RelayCommand]
    private async Task PlayAllAsync() => await _main.PlayTracksAsync(DetailTrackList(), 0);

    [RelayCommand]
    private async Task PlayNextAsync() => await _main.PlayNextAsync(DetailTrackList());

    [RelayCommand]
    private async Task AddToQueueAsync() => await _main.AddToQueueAsync(DetailTrackList());

    /// <summary>Play one specific track from the detail panel, queuing the rest of it.</summary>
    public async Task PlayFromTrackAsync(TrackItem item)
    {
        // IndexOf returns -1 for an item that is no longer in the panel, and then nothing is
        // played.
        var index = DetailTracks.IndexOf(item);
        if (index >= 0)
        {
            await _main.PlayTracksAsync(DetailTracks.Select(t => t.Track).ToList(), index);
        }
    }

    [RelayCommand]
    private void CloseDetail() => SelectedCard = null;

    /// <summary>
    /// Same artist-or-genre choice as the selection handler, but for any card. The hover actions
    /// can therefore play a card without opening its panel.
    /// </summary>
    private List<Track> CardTracks(BrowseCard card) => card.ArtistId is { } artistId
        ? _main.Browse.TracksByArtist(artistId)
        : _main.Browse.TracksByGenre(card.Genre);

    // Card-targeted actions (card hover quick-actions).
    public Task PlayCardAsync(BrowseCard card) => _main.PlayTracksAsync(CardTracks(card), 0);

    public Task PlayCardNextAsync(BrowseCard card) => _main.PlayNextAsync(CardTracks(card));

    public Task AddCardToQueueAsync(BrowseCard card) => _main.AddToQueueAsync(CardTracks(card));

    /// <summary>Toggles the card's artist (or genre) favorite via the existing Music Library repositories.</summary>
    public void ToggleFavorite(BrowseCard card)
    {
        // The new value is the inverse of the card's current IsFavorite. A card with neither an
        // artist id nor a genre writes nothing but is still reloaded.
        if (card.ArtistId is { } artistId)
        {
            _main.ArtistRepo.SetFavorite(artistId, !card.IsFavorite);
        }
        else if (card.Genre is { } genre)
        {
            _main.GenreFavoriteRepo.SetFavorite(genre, !card.IsFavorite);
        }

        // Captured before Reload so the panel stays on the same title once the favorite flag has
        // been refreshed.
        var keep = SelectedCard?.Title;
        Reload();
        SelectedCard = Cards.FirstOrDefault(c => c.Title == keep);
    }
}
