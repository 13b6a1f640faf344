/*
 * Lets the playlist screen remove, play and right-tap tracks through a page-owned
 * PlaylistsViewModel. Each action uses the TrackItem under the pointer or button.
 */
using DorriLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DorriLio.App.Views;

/// <summary>Playlists: create, delete, reorder by drag, remove and play.</summary>
public sealed partial class PlaylistsPage : Page
{
    public PlaylistsViewModel ViewModel { get; } = new();

    public PlaylistsPage() => InitializeComponent();

    private void OnRemoveClick(object sender, RoutedEventArgs e) =>
        ViewModel.RemoveTrack((TrackItem)((FrameworkElement)sender).DataContext);

    private async void OnTrackDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // A double-tap outside a TrackItem row does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackItem item)
            await ViewModel.PlayFromTrackAsync(item);
    }

    /// <summary>
    /// Reload is handed to the menu as its change callback.
    /// </summary>
    private void OnTrackRightTapped(object sender, RightTappedRoutedEventArgs e) =>
        TrackItemRow.ShowMenu(DetailList, e, ViewModel.PlayFromTrackAsync, ViewModel.Reload);
}
