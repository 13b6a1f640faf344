/*
 * Album browsing screen state: album summaries come from the shared main view model's browse
 * service and are narrowed by a format-class filter key and a search text into Albums. Apply
 * rebuilds that list after every change and re-selects the previous album by Id, so the detail
 * sheet stays open only while that album still matches. Selecting an album loads its tracks into
 * DetailTracks and opens the sheet. Play and queue commands pass track lists to the main view
 * model, taken either from the open sheet or fetched fresh for a card. BrowseCard supplies display
 * text for a card.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

public sealed partial class AlbumsViewModel : ObservableObject
{
    private readonly MainViewModel _main = MainViewModel.Shared;
    private List<AlbumSummary> _all = new();
    private string _filter = "all";

    public ObservableCollection<AlbumItem> Albums { get; } = new();
    public ObservableCollection<TrackItem> DetailTracks { get; } = new();

    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private AlbumItem? selectedAlbum;
    [ObservableProperty] private bool isDetailOpen;

    public AlbumsViewModel()
    {
        Reload();
    }

    public void Reload()
    {
        _all = _main.Browse.AlbumSummaries();
        Apply();
    }

    public void SetFilter(string key)
    {
        _filter = key;
        Apply();
    }

    partial void OnSearchTextChanged(string value) => Apply();

    private void Apply()
    {
        // Only the Id is kept, because Apply replaces every AlbumItem with a new one.
        var selectedId = SelectedAlbum?.Summary.Id;
        IEnumerable<AlbumSummary> q = _all;

        // Any key other than "all" that fails to parse as a FormatClass applies no format filter;
        // for example, "HiRes" keeps only albums that the classifier rates HiRes.
        if (_filter != "all" && Enum.TryParse<FormatClass>(_filter, out var cls))
            q = q.Where(a => FormatClassifier.Classify(a) == cls);

        // Search matches title or artist case-insensitively, and an album with no artist matches
        // on title alone.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(a =>
                a.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                (a.ArtistName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));

        Albums.Clear();
        foreach (var a in q) Albums.Add(new AlbumItem(a));

        // Keep the open sheet.
        SelectedAlbum = Albums.FirstOrDefault(a => a.Summary.Id == selectedId);
    }

    partial void OnSelectedAlbumChanged(AlbumItem? value)
    {
        // Clearing first leaves the list empty when the selection is null.
        DetailTracks.Clear();
        if (value is null)
        {
            IsDetailOpen = false;
            return;
        }
        foreach (var t in _main.Browse.Tracks(value.Summary.Id))
            DetailTracks.Add(new TrackItem(t));
        IsDetailOpen = true;
    }

    private List<Track> DetailTrackList() => DetailTracks.Select(t => t.Track).ToList();

    [RelayCommand]
    private Task PlayAlbumAsync() => _main.PlayTracksAsync(DetailTrackList(), 0);

    [RelayCommand]
    private Task PlayNextAsync() => _main.PlayNextAsync(DetailTrackList());

    [RelayCommand]
    private Task AddToQueueAsync() => _main.AddToQueueAsync(DetailTrackList());

    public async Task PlayFromTrackAsync(TrackItem item)
    {
        // For an item that is not in the detail list, nothing plays; the third track gives index
        // 2, so playback starts there with the whole album queued.
        int idx = DetailTracks.IndexOf(item);
        if (idx >= 0) await _main.PlayTracksAsync(DetailTracks.Select(t => t.Track).ToList(), idx);
    }

    public void ToggleFavorite(AlbumItem item)
    {
        _main.AlbumRepo.SetFavorite(item.Summary.Id, !item.Summary.IsFavorite);
        var keep = SelectedAlbum?.Summary.Id;
        // Summaries are fetched again so that the changed favorite state appears.
        _all = _main.Browse.AlbumSummaries();
        Apply();
        SelectedAlbum = Albums.FirstOrDefault(a => a.Summary.Id == keep);
    }

    [RelayCommand]
    private void CloseDetail() => SelectedAlbum = null;

    private List<Track> AlbumTracks(AlbumItem item) => _main.Browse.Tracks(item.Summary.Id);

    public Task PlayCardAsync(AlbumItem item) => _main.PlayTracksAsync(AlbumTracks(item), 0);
    public Task PlayCardNextAsync(AlbumItem item) => _main.PlayNextAsync(AlbumTracks(item));
    public Task AddCardToQueueAsync(AlbumItem item) => _main.AddToQueueAsync(AlbumTracks(item));

    public void SelectById(long albumId)
    {
        var match = Albums.FirstOrDefault(a => a.Summary.Id == albumId);
        // When search or filter hides the album, both are cleared and the lookup retried; if it is
        // still absent, the selection becomes null and the sheet closes.
        if (match is null)
        {
            SearchText = "";
            _filter = "all";
            Apply();
            match = Albums.FirstOrDefault(a => a.Summary.Id == albumId);
        }
        SelectedAlbum = match;
    }
}

public sealed record BrowseCard
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required FormatClass Class { get; init; }
    public bool IsFavorite { get; init; }
    public long? ArtistId { get; init; }
    public string? Genre { get; init; }

    /// <summary>
    /// This is the first character upper-cased, or "?" for an empty title.
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Title) ? "?" : Title[..1].ToUpperInvariant();
    public string HeartGlyph => IsFavorite ? "\uEB52" : "\uEB51"; // filled : outline
    public double HeartOpacity => IsFavorite ? 1.0 : 0.55;

    /// <summary>
    /// Any class other than the four named ones shows as "Lossy".
    /// </summary>
    public string BadgeText => Class switch
    {
        FormatClass.Dsd => "DSD",
        FormatClass.Mqa => "MQA",
        FormatClass.HiRes => "Hi-Res",
        FormatClass.Cd => "CD",
        _ => "Lossy",
    };
}
