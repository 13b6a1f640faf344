/*
 * Keeps a list of tracks and a nullable cursor into it, and moves the cursor forward, back or to a
 * given position under an Off, All or One repeat setting. Two lists are kept: the order being
 * played and the order the tracks were given in. Shuffling rebuilds the played order from the
 * given order with the current track first. Turning shuffle off restores the given order and finds
 * the current track again by Id.
 */
using DorriLio.Library.Models;

namespace DorriLio.Library;

/// <summary>
/// Play queue with shuffle and repeat modes.
/// </summary>
public sealed class PlaybackQueue
{
    public enum Repeat { Off, All, One }

    private List<Track> _tracks = [];
    /// <summary>
    /// Tracks in the order given by SetTracks, InsertNext and Append; ToggleShuffle rebuilds the
    /// played order from this list.
    /// </summary>
    private List<Track> _originalTracks = [];

    public IReadOnlyList<Track> Tracks => _tracks;
    public int? CurrentIndex { get; private set; }
    public bool ShuffleEnabled { get; private set; }
    public Repeat RepeatMode { get; set; } = Repeat.Off;

    public Track? CurrentTrack =>
        CurrentIndex is int i && i >= 0 && i < _tracks.Count ? _tracks[i] : null;

    /// <summary>
    /// Any repeat mode other than Off reports a next track even at the last position, matching
    /// Next, which wraps or repeats.
    /// </summary>
    public bool HasNext => CurrentIndex is int i && (RepeatMode != Repeat.Off || i + 1 < _tracks.Count);

    public void SetTracks(IEnumerable<Track> tracks, int startAt = 0)
    {
        _originalTracks = tracks.ToList();
        if (ShuffleEnabled)
        {
            // The startAt track is swapped to the front of the shuffle, so the cursor starts at 0.
            _tracks = Shuffled(_originalTracks, startAt);
            CurrentIndex = _tracks.Count > 0 ? 0 : null;
        }
        else
        {
            _tracks = _originalTracks.ToList();
            // An out-of-range startAt leaves the cursor null, so Next and Previous return null
            // until Jump sets it.
            CurrentIndex = startAt >= 0 && startAt < _tracks.Count ? startAt : null;
        }
    }

    public void InsertNext(IReadOnlyList<Track> newTracks)
    {
        if (newTracks.Count == 0) return;
        // With no cursor, tracks go to the front; with cursor 2, they go to position 3.
        var insertAt = Math.Min((CurrentIndex ?? -1) + 1, _tracks.Count);
        _tracks.InsertRange(insertAt, newTracks);
        // While shuffled, CurrentIndex is a shuffled position, so the current track is looked up in
        // the original order.
        var origInsertAt = ShuffleEnabled && CurrentTrack is { } current
            ? _originalTracks.FindIndex(t => t.Id == current.Id) + 1
            : Math.Min((CurrentIndex ?? -1) + 1, _originalTracks.Count);
        _originalTracks.InsertRange(origInsertAt, newTracks);
    }

    public void Append(IReadOnlyList<Track> newTracks)
    {
        if (newTracks.Count == 0) return;
        _tracks.AddRange(newTracks);
        _originalTracks.AddRange(newTracks);
    }

    public Track? Next()
    {
        if (CurrentIndex is not int i) return null;
        // Repeat One replays the same track without moving the cursor.
        if (RepeatMode == Repeat.One) return CurrentTrack;
        if (i + 1 < _tracks.Count)
        {
            CurrentIndex = i + 1;
            return CurrentTrack;
        }
        // With All, stepping past the last track wraps to position 0.
        if (RepeatMode == Repeat.All && _tracks.Count > 0)
        {
            CurrentIndex = 0;
            return CurrentTrack;
        }
        return null;
    }

    public Track? Previous()
    {
        if (CurrentIndex is not int i) return null;
        if (i - 1 >= 0)
        {
            CurrentIndex = i - 1;
            return CurrentTrack;
        }
        if (RepeatMode == Repeat.All && _tracks.Count > 0)
        {
            CurrentIndex = _tracks.Count - 1;
            return CurrentTrack;
        }
        return null;
    }

    public Track? Jump(int index)
    {
        if (index < 0 || index >= _tracks.Count) return null;
        CurrentIndex = index;
        return CurrentTrack;
    }

    public void Clear()
    {
        _tracks = [];
        _originalTracks = [];
        CurrentIndex = null;
    }

    public void ToggleShuffle()
    {
        ShuffleEnabled = !ShuffleEnabled;
        if (CurrentIndex is not int i) return;

        var current = _tracks[i];
        // Shuffling moves the current track to the front, so no track is left behind it.
        _tracks = ShuffleEnabled
            ? Shuffled(_originalTracks, _originalTracks.FindIndex(t => t.Id == current.Id))
            : _originalTracks.ToList();
        // The current track is matched by Id, so with duplicate Ids the first match becomes
        // current.
        var newIdx = _tracks.FindIndex(t => t.Id == current.Id);
        CurrentIndex = newIdx >= 0 ? newIdx : 0;
    }

    private static List<Track> Shuffled(List<Track> tracks, int? startAt = null)
    {
        if (tracks.Count == 0) return [];

        // Sorting by random keys gives a new random order on each call.
        var shuffled = tracks.OrderBy(_ => Random.Shared.Next()).ToList();
        if (startAt is int s && s >= 0 && s < tracks.Count)
        {
            // Ensure the chosen track is first after shuffle.
            var chosen = tracks[s];
            var idx = shuffled.FindIndex(t => t.Id == chosen.Id);
            // An index of 0 means the chosen track is already first, so no swap is needed.
            if (idx > 0)
                (shuffled[0], shuffled[idx]) = (shuffled[idx], shuffled[0]);
        }
        return shuffled;
    }
}
