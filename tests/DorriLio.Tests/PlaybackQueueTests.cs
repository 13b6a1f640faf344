/*
 * Checks PlaybackQueue's ordering rules: where InsertNext and Append place tracks, what Next,
 * Previous and Jump return at the queue's ends under each repeat mode, and how shuffling moves the
 * current track and is undone. Each test builds tracks with the Tracks helper, whose titles run
 * T1, T2 and so on.
 */
using DorriLio.Library;
using DorriLio.Library.Models;

namespace DorriLio.Tests;

public class PlaybackQueueTests
{
    private static List<Track> Tracks(int count) =>
        [.. Enumerable.Range(1, count).Select(i => new Track { Id = i, Title = $"T{i}", DurationMs = 1, FilePath = $"{i}.wav" })];

    [Fact]
    public void QueuePlaysInOrderInsertsNextAndAppends()
    {
        var queue = new PlaybackQueue();
        // startAt is a zero-based index, so T2 is current and Next goes in right after it.
        queue.SetTracks(Tracks(3), startAt: 1);
        queue.InsertNext([new Track { Id = 9, Title = "Next", DurationMs = 1, FilePath = "9.wav" }]);
        queue.Append([new Track { Id = 8, Title = "Last", DurationMs = 1, FilePath = "8.wav" }]);

        Assert.Equal(["T1", "T2", "Next", "T3", "Last"], queue.Tracks.Select(t => t.Title));
        Assert.Equal("Next", queue.Next()!.Title);
        Assert.Equal("T1", queue.Jump(0)!.Title);
        // At index 0 with no repeat there is no previous track; index 5 is past the five tracks.
        Assert.Null(queue.Previous());
        Assert.Null(queue.Jump(5));
    }

    [Fact]
    public void RepeatModesDecideWhatFollowsTheLastTrack()
    {
        var queue = new PlaybackQueue();
        // T2 is both current and last, so with no repeat nothing follows.
        queue.SetTracks(Tracks(2), startAt: 1);
        Assert.False(queue.HasNext);
        Assert.Null(queue.Next());

        queue.RepeatMode = PlaybackQueue.Repeat.All;
        Assert.True(queue.HasNext);
        Assert.Equal("T1", queue.Next()!.Title);
        // Repeat All wraps both ways: past the end to T1 and back from T1 to T2.
        Assert.Equal("T2", queue.Previous()!.Title);

        queue.RepeatMode = PlaybackQueue.Repeat.One;
        Assert.True(queue.HasNext);
        // Repeat One gives the current track again.
        Assert.Equal("T2", queue.Next()!.Title);
    }

    [Fact]
    public void ShuffleKeepsTheCurrentTrackAndUnshuffleRestoresTheOrder()
    {
        var queue = new PlaybackQueue();
        queue.SetTracks(Tracks(20), startAt: 4);
        queue.ToggleShuffle();
        // The current track leads the shuffled queue, so no track is left behind it.
        Assert.Equal((0, "T5"), (queue.CurrentIndex!.Value, queue.CurrentTrack!.Title));
        // The same titles, possibly in another order.
        Assert.Equal(Tracks(20).Select(t => t.Title).Order(), queue.Tracks.Select(t => t.Title).Order());

        // Play next while shuffled: unshuffled, it follows the current track.
        queue.InsertNext([new Track { Id = 21, Title = "Next", DurationMs = 1, FilePath = "21.wav" }]);
        queue.ToggleShuffle();
        var order = Tracks(20).Select(t => t.Title).ToList();
        // Index 5 is right after T5, which was current when Next was inserted.
        order.Insert(5, "Next");
        Assert.Equal(order, queue.Tracks.Select(t => t.Title));
        Assert.Equal(4, queue.CurrentIndex);

        // Shuffle on: a new queue starts with the chosen track.
        queue.ToggleShuffle();
        queue.SetTracks(Tracks(20), startAt: 9);
        Assert.Equal((0, "T10"), (queue.CurrentIndex!.Value, queue.CurrentTrack!.Title));
    }
}
