/*
 * Backs a playlists page: it lists playlists from the shared main view model's repository, tracks
 * the selected one and fills DetailTracks with that playlist's tracks. Adds or moves in
 * DetailTracks write the whole track order back to the repository. The _loadingDetail flag stops
 * those writes while the code itself refills or edits the list. Play and queue commands pass the
 * detail tracks to the main view model.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

[WinRT.GeneratedBindableCustomProperty]
public sealed partial class PlaylistsViewModel : ObservableObject
{
    public ObservableCollection<Playlist> Playlists { get; } = [];
    public ObservableCollection<TrackItem> DetailTracks { get; } = [];

    [ObservableProperty] private Playlist? _selectedPlaylist;
    [ObservableProperty] private string _newPlaylistName = "";

    [ObservableProperty] private bool _isDetailOpen;

    private readonly MainViewModel _main = MainViewModel.Shared;
    private bool _loadingDetail;

    public PlaylistsViewModel()
    {
        DetailTracks.CollectionChanged += OnDetailChanged;
        Reload();
    }

    public void Reload()
    {
        // The id is captured before clearing so the same playlist can be reselected afterwards; if
        // it is gone, the selection becomes null and the detail closes.
        long? keep = SelectedPlaylist?.Id;
        Playlists.Clear();
        foreach (Playlist p in _main.PlaylistRepo.All()) Playlists.Add(p);
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == keep);
    }

    [RelayCommand]
    private void Create()
    {
        string name = NewPlaylistName.Trim();
        if (name.Length == 0) return;
        Playlist created = _main.PlaylistRepo.Create(name);
        NewPlaylistName = "";
        Reload();
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == created.Id);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // Does nothing when nothing is selected or the playlist has no id.
        if (SelectedPlaylist?.Id is not { } id) return;
        _main.PlaylistRepo.Delete(id);
        SelectedPlaylist = null;
        Reload();
    }

    private void OnDetailChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add and Move are persisted, so a Remove event never reaches SetOrder; RemoveTrack
        // updates the repository itself.
        if (_loadingDetail || SelectedPlaylist?.Id is not { } id) return;
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Move)
        {
            // Saves the full id order; moving track c of [a, b, c] to the top saves [c, a, b].
            _main.PlaylistRepo.SetOrder(id, DetailTracks.Select(t => t.Track.Id!.Value).ToList());
        }
    }

    public void RemoveTrack(TrackItem item)
    {
        if (SelectedPlaylist?.Id is not { } id) return;
        _main.PlaylistRepo.RemoveTrack(id, item.Track.Id!.Value);
        _loadingDetail = true;
        DetailTracks.Remove(item);
        _loadingDetail = false;
    }

    private System.Collections.Generic.List<Track> DetailTrackList() =>
        DetailTracks.Select(t => t.Track).ToList();

    [RelayCommand]
    private async Task PlayAllAsync() => await _main.PlayTracksAsync(DetailTrackList(), 0);

    [RelayCommand]
    private async Task PlayNextAsync() => await _main.PlayNextAsync(DetailTrackList());

    [RelayCommand]
    private async Task AddToQueueAsync() => await _main.AddToQueueAsync(DetailTrackList());

    public async Task PlayFromTrackAsync(TrackItem item)
    {
        // IndexOf gives -1 for an item not in the list, so nothing plays.
        int index = DetailTracks.IndexOf(item);
        if (index >= 0) await _main.PlayTracksAsync(DetailTracks.Select(t => t.Track).ToList(), index);
    }

    partial void OnSelectedPlaylistChanged(Playlist? value)
    {
        // Without the flag, each Add below would trigger a SetOrder call with a partial list.
        _loadingDetail = true;
        DetailTracks.Clear();
        if (value?.Id is { } id)
        {
            foreach (Track t in _main.PlaylistRepo.Tracks(id)) DetailTracks.Add(new TrackItem(t));
            IsDetailOpen = true;
        }
        else
        {
            IsDetailOpen = false;
        }
        _loadingDetail = false;
    }
}
