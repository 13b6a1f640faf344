/*
 * Drives the main song list from the shared MainViewModel rather than a page-owned one. Filter and
 * sort keys, folder import, rescan, hearts and playback all pass through to it. Its FormatFilters
 * list is also the filter source for the album and browse pages.
 */
using DorriLio.App.ViewModels;
using DorriLio.Library.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DorriLio.App.Views;

/// <summary>The song list: import, rescan, search, format filter, sort, hearts and play.</summary>
public sealed partial class LibraryPage : Page
{
    /// <summary>
    /// This is the same instance the shell's player bar binds to, so both work on one set of state.
    /// </summary>
    public MainViewModel ViewModel { get; } = MainViewModel.Shared;

    public LibraryPage()
    {
        InitializeComponent();
        FilterBox.ItemsSource = FormatFilters;
        FilterBox.SelectedIndex = 0;
    }

    /// <summary>"all" and the FormatClass names, the keys the view models' filters take.</summary>
    internal static readonly string[] FormatFilters = ["all", .. Enum.GetNames<FormatClass>()];

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) =>
        ViewModel.SetLibraryFilter((string)FilterBox.SelectedItem);

    /// <summary>
    /// Each sort button's Tag is the sort key.
    /// </summary>
    private void OnSortClick(object sender, RoutedEventArgs e) =>
        ViewModel.SetLibrarySort((string)((FrameworkElement)sender).Tag);

    private async void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        // A cancelled or empty prompt returns null, so nothing is imported.
        if (await TextPrompt.AskAsync(XamlRoot, "Add music folder", "Folder path") is { } folder)
            await ViewModel.ImportFolderAsync(folder);
    }

    private async void OnRescanClick(object sender, RoutedEventArgs e) => await ViewModel.RescanAsync();

    private void OnHeartClick(object sender, RoutedEventArgs e) =>
        ViewModel.ToggleTrackFavorite((TrackWithNames)((FrameworkElement)sender).DataContext);

    private void OnTrackDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // A double-tap outside a TrackWithNames row does nothing; playback goes through the view
        // model's command.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackWithNames item)
            ViewModel.PlayTrackCommand.Execute(item);
    }

    private void OnTrackRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Only the play action is named here, so the menu gets no change callback.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackWithNames item)
            TrackMenu.Show(TrackList, e.GetPosition(TrackList), item.Track, XamlRoot,
                onPlay: () => ViewModel.PlayTrackCommand.Execute(item));
    }
}
