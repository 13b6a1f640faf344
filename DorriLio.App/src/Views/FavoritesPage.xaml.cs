/*
 * Hosts the favourite tabs over one page-owned FavoritesViewModel. The checked tab's Tag picks
 * what is shown, and album and card actions go straight to the view model. The songs list and the
 * detail list each get play and right-tap handlers. Song rows hold TrackWithNames and detail rows
 * hold TrackItem, so each handler tests for its own type.
 */
using DorriLio.App.ViewModels;
using DorriLio.Library.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DorriLio.App.Views;

/// <summary>Favourite albums, artists, genres and songs, one tab each.</summary>
public sealed partial class FavoritesPage : Page
{
    public FavoritesViewModel ViewModel { get; } = new();

    public FavoritesPage() => InitializeComponent();

    /// <summary>
    /// Each tab button's Tag string is passed unchanged as the tab key.
    /// </summary>
    private void OnTabChecked(object sender, RoutedEventArgs e) => ViewModel.SetTab((string)((FrameworkElement)sender).Tag);

    private void OnAlbumClick(object sender, ItemClickEventArgs e) => ViewModel.SelectedAlbum = (AlbumItem)e.ClickedItem;

    private static BrowseCard Card(object sender) => (BrowseCard)((FrameworkElement)sender).DataContext;

    private async void OnCardPlayClick(object sender, RoutedEventArgs e) => await ViewModel.PlayCardAsync(Card(sender));

    private async void OnCardNextClick(object sender, RoutedEventArgs e) => await ViewModel.PlayCardNextAsync(Card(sender));

    private async void OnCardQueueClick(object sender, RoutedEventArgs e) => await ViewModel.AddCardToQueueAsync(Card(sender));

    private void OnCardRemoveClick(object sender, RoutedEventArgs e) => ViewModel.RemoveCardFavorite(Card(sender));

    private async void OnSongDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // The double-tap may land on any element inside a row, whose DataContext is the row's
        // item; a tap outside a song row does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackWithNames item)
            await ViewModel.PlaySongAsync(item);
    }

    private void OnSongRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The menu gets Reload as its change callback and a play action that starts PlaySongAsync
        // and discards the task without awaiting it.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TrackWithNames item)
            TrackMenu.Show(SongList, e.GetPosition(SongList), item.Track, XamlRoot, ViewModel.Reload,
                () => _ = ViewModel.PlaySongAsync(item));
    }

    private async void OnDetailTrackClick(object sender, ItemClickEventArgs e) =>
        await ViewModel.PlayFromTrackAsync((TrackItem)e.ClickedItem);

    private void OnDetailTrackRightTapped(object sender, RightTappedRoutedEventArgs e) =>
        TrackItemRow.ShowMenu(DetailList, e, ViewModel.PlayFromTrackAsync, ViewModel.Reload);
}
