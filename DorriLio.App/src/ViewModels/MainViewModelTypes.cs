using CommunityToolkit.Mvvm.ComponentModel;

namespace DorriLio.App.ViewModels;

// Level meter bar whose height is bound in the view.
public sealed partial class MeterBar : ObservableObject
{
    [ObservableProperty] private double _height = 3;
}

// One row of the play queue panel.
public sealed class QueueRow(DorriLio.Library.Models.Track track, int index, bool isCurrent)
{
    public DorriLio.Library.Models.Track Track { get; } = track;
    public int Index { get; } = index;
    public bool IsCurrent { get; } = isCurrent;
    public string Title { get; } = track.Title;
    /// <summary>
    /// Line and Marker are computed on each read and are not observable.
    /// </summary>
    public string Line => Track.Title;
    /// <summary>
    /// Only the current row gets a marker and full opacity; the others are dimmed to 0.75.
    /// </summary>
    public string Marker => IsCurrent ? "▸" : "";
    public double Opacity => IsCurrent ? 1.0 : 0.75;
}
