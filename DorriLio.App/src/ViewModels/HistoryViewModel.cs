using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DorriLio.Library.Models;

namespace DorriLio.App.ViewModels;

// Listening history and stats, fed by the playback history repository.
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly MainViewModel _main = MainViewModel.Shared;

    // The recent history list.
    public ObservableCollection<TrackWithNames> Recent { get; } = new();

    // Most-played tracks.
    public ObservableCollection<TopTrackRow> TopTracks { get; } = new();

    [ObservableProperty] private int _totalPlays;
    [ObservableProperty] private int _playsThisWeek;
    [ObservableProperty] private int _uniqueTracks;

    public HistoryViewModel() => Reload();

    public void Reload()
    {
        var history = _main.HistoryRepo;

        Recent.Clear();
        // Holds at most the 100 entries that history.Recent returns.
        foreach (var r in history.Recent(100))
            Recent.Add(r);

        TopTracks.Clear();
        // Only the 25 most-played tracks are shown.
        foreach (var (track, plays) in history.TopTracks(25))
            TopTracks.Add(new TopTrackRow(track, plays));

        TotalPlays = history.TotalPlays();
        // A rolling window of seven days back from now in UTC, not the calendar week.
        PlaysThisWeek = history.PlaysSince(DateTime.UtcNow.AddDays(-7));
        // Counts every distinct track in the history, not only the 100 rows in Recent.
        UniqueTracks = history.UniqueTracks();
    }

    public Task PlayRecentAsync(TrackWithNames item)
    {
        var idx = Recent.IndexOf(item);
        return idx >= 0 ? _main.PlayTracksAsync(Recent.Select(r => r.Track).ToList(), idx) : Task.CompletedTask;
    }

    /// <summary>
    /// Plays just this one track as a queue of one, not the rest of the list.
    /// </summary>
    public Task PlayTopAsync(TopTrackRow item) => _main.PlayTracksAsync([item.Track.Track], 0);
}

// A Top-Tracks row: the track, how often it has been played, and artist.
public sealed class TopTrackRow(TrackWithNames track, int plays)
{
    public TrackWithNames Track { get; } = track;
    public int Plays { get; } = plays;

    public string Title => Track.Track.Title;
    public string ArtistName => Track.ArtistName;
    /// <summary>
    /// Singular only for exactly one play. Zero reads "0 plays".
    /// </summary>
    public string PlaysLabel => Plays == 1 ? "1 play" : $"{Plays} plays";
}
