using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

// Favorites page view model.
//
// Four tabs (Albums, Artists, Genres, Songs). Each tab is its own
// ObservableCollection + visibility flag. Clicking an album opens a
// slide-in detail panel with its track list (click a track to play from
// there, or use Play / Play next / Add to queue).
public sealed partial class FavoritesViewModel : ObservableObject
{
    /// <summary>
    /// All library, repository and playback calls go through this one shared main view model.
    /// </summary>
    private readonly MainViewModel _main = MainViewModel.Shared;

    public ObservableCollection<AlbumItem> Albums { get; } = new();
    public ObservableCollection<BrowseCard> Artists { get; } = new();
    public ObservableCollection<BrowseCard> Genres { get; } = new();
    public ObservableCollection<TrackWithNames> Songs { get; } = new();

    // Albums tab drill-in.
    public ObservableCollection<TrackItem> DetailTracks { get; } = new();

    /// <summary>
    /// Albums is the tab shown first. After SetTab, at most one flag is true, and an unknown key
    /// hides every tab.
    /// </summary>
    [ObservableProperty] private bool _showAlbums = true;
    [ObservableProperty] private bool _showArtists;
    [ObservableProperty] private bool _showGenres;
    [ObservableProperty] private bool _showSongs;

    // Which album's detail panel is open (null = closed / tab header).
    [ObservableProperty]
    private AlbumItem? _selectedAlbum;

    // Whether the side detail panel is open — set true when an album is
    // selected, false when the selection is cleared.
    [ObservableProperty]
    private bool _isDetailOpen;

    public FavoritesViewModel() => Reload();

    public void Reload()
    {
        Albums.Clear();
        foreach (var a in _main.Browse.FavoriteAlbumSummaries())
            Albums.Add(new AlbumItem(a));

        Artists.Clear();
        foreach (var a in _main.Browse.ArtistSummaries().Where(a => a.IsFavorite))
            Artists.Add(new BrowseCard
            {
                Title = a.Name,
                Subtitle = $"{a.AlbumCount} albums · {a.TrackCount} tracks",
                Class = FormatClassifier.Classify(a),
                IsFavorite = true,
                ArtistId = a.Id,
            });

        Genres.Clear();
        foreach (var g in _main.Browse.GenreSummaries().Where(g => g.IsFavorite))
            Genres.Add(new BrowseCard
            {
                Title = g.Name,
                Subtitle = $"{g.TrackCount} tracks",
                Class = FormatClassifier.Classify(g),
                IsFavorite = true,
                Genre = g.Name,
            });

        Songs.Clear();
        foreach (var s in _main.Browse.FavoriteTracksWithNames())
            Songs.Add(s);
    }

    // Switches which tab is shown; leaving the Albums tab closes any open album panel.
    public void SetTab(string key)
    {
        ShowAlbums = key == "albums";
        ShowArtists = key == "artists";
        ShowGenres = key == "genres";
        ShowSongs = key == "songs";
        // Clearing the selection runs OnSelectedAlbumChanged, which empties DetailTracks and
        // closes the panel.
        if (!ShowAlbums)
            SelectedAlbum = null;
    }

    // The open album's tracks, for the detail panel's Play / Play next / Add to
    // queue.
    private List<Track> DetailTrackList() =>
        DetailTracks.Select(t => t.Track).ToList();

    // --- Detail-panel track commands ---
    [RelayCommand]
    private Task PlayAlbumAsync() => _main.PlayTracksAsync(DetailTrackList(), 0);

    [RelayCommand]
    private Task PlayNextAsync() => _main.PlayNextAsync(DetailTrackList());

    [RelayCommand]
    private Task AddToQueueAsync() => _main.AddToQueueAsync(DetailTrackList());

    // Songs holds TrackWithNames items — play from it by index.
    public Task PlaySongAsync(TrackWithNames item)
    {
        // An item not found in Songs, for example one from before a Reload, plays nothing instead
        // of throwing.
        var idx = Songs.IndexOf(item);
        return idx >= 0 ? _main.PlayTracksAsync(Songs.Select(s => s.Track).ToList(), idx) : Task.CompletedTask;
    }

    // A row in the album detail: play the album's queue starting at that row.
    public Task PlayFromTrackAsync(TrackItem item)
    {
        var idx = DetailTracks.IndexOf(item);
        // The whole album is queued so playback continues past the clicked row. Clicking the third
        // row passes index 2.
        return idx >= 0 ? _main.PlayTracksAsync(DetailTracks.Select(t => t.Track).ToList(), idx) : Task.CompletedTask;
    }

    // --- Detail panel close ---
    [RelayCommand]
    private void CloseDetail() => SelectedAlbum = null;

    // --- Artist / Genre card actions ---

    private List<Track> CardTracks(BrowseCard card)
    {
        // Cards with an ArtistId are artist cards. Every other card is treated as a genre card.
        if (card.ArtistId is { } aid) return _main.Browse.TracksByArtist(aid);
        return _main.Browse.TracksByGenre(card.Genre);
    }

    public Task PlayCardAsync(BrowseCard card) => _main.PlayTracksAsync(CardTracks(card), 0);
    public Task PlayCardNextAsync(BrowseCard card) => _main.PlayNextAsync(CardTracks(card));
    public Task AddCardToQueueAsync(BrowseCard card) => _main.AddToQueueAsync(CardTracks(card));

    public void RemoveCardFavorite(BrowseCard card)
    {
        if (card.ArtistId is { } aid)
            _main.ArtistRepo.SetFavorite(aid, false);
        else if (card.Genre is { } genre)
            _main.GenreFavoriteRepo.SetFavorite(genre, false);
        // The lists are rebuilt from the library so the unfavourited card drops out of its tab.
        Reload();
    }

    partial void OnSelectedAlbumChanged(AlbumItem? value)
    {
        // The old tracks are cleared first so a newly selected album never shows the previous
        // album's rows.
        DetailTracks.Clear();
        if (value == null)
        {
            IsDetailOpen = false;
            return;
        }
        foreach (var t in _main.Browse.Tracks(value.Summary.Id))
            DetailTracks.Add(new TrackItem(t));
        // The panel opens only after its track list has been filled.
        IsDetailOpen = true;
    }
}
