using DorriLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DorriLio.App.Views;

/// <summary>One TrackItem row of a detail list; its heart goes through TrackItem.ToggleFavorite.</summary>
public sealed partial class TrackItemRow : UserControl
{
    public TrackItemRow() => InitializeComponent();

    private void OnHeartClick(object sender, RoutedEventArgs e) => ((TrackItem)DataContext).ToggleFavorite();

    /// <summary>Opens TrackMenu for the TrackItem row that was right-tapped in a list.</summary>
    internal static void ShowMenu(ListViewBase list, RightTappedRoutedEventArgs e, Func<TrackItem, Task> play,
                                  Action? onChanged = null)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackItem item)
            TrackMenu.Show(list, e.GetPosition(list), item.Track, list.XamlRoot, onChanged, () => _ = play(item));
    }
}
