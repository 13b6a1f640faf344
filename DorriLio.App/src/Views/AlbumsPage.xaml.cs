/*
 * Binds the album grid and its detail panel to a page-owned AlbumsViewModel. The filter box, card
 * buttons, album clicks and detail-track taps each pass the clicked item or chosen key to one
 * view-model call. An album id given at navigation opens that album.
 */
using DorriLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace DorriLio.App.Views;

/// <summary>The album grid with its detail panel.</summary>
public sealed partial class AlbumsPage : Page
{
    public AlbumsViewModel ViewModel { get; } = new();

    public AlbumsPage()
    {
        InitializeComponent();
        FilterBox.ItemsSource = LibraryPage.FormatFilters;
        // FormatFilters puts "all" first, so index 0 starts the box on the unfiltered key.
        FilterBox.SelectedIndex = 0;
    }

    /// <summary>An album id as the parameter opens that album (the now-playing tap).</summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any other parameter, such as none when the shell's menu navigates here, leaves the
        // selection as it is.
        if (e.Parameter is long albumId) ViewModel.SelectById(albumId);
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) =>
        ViewModel.SetFilter((string)FilterBox.SelectedItem);

    private void OnAlbumClick(object sender, ItemClickEventArgs e) => ViewModel.SelectedAlbum = (AlbumItem)e.ClickedItem;

    /// <summary>
    /// Each card's buttons carry the card's AlbumItem as their DataContext, and this cast throws
    /// for any other data.
    /// </summary>
    private static AlbumItem Card(object sender) => (AlbumItem)((FrameworkElement)sender).DataContext;

    private async void OnCardPlayClick(object sender, RoutedEventArgs e) => await ViewModel.PlayCardAsync(Card(sender));

    private async void OnCardNextClick(object sender, RoutedEventArgs e) => await ViewModel.PlayCardNextAsync(Card(sender));

    private async void OnCardQueueClick(object sender, RoutedEventArgs e) => await ViewModel.AddCardToQueueAsync(Card(sender));

    private void OnCardHeartClick(object sender, RoutedEventArgs e) => ViewModel.ToggleFavorite(Card(sender));

    private async void OnDetailTrackClick(object sender, ItemClickEventArgs e) =>
        await ViewModel.PlayFromTrackAsync((TrackItem)e.ClickedItem);

    /// <summary>
    /// The detail list's right-tap menu plays through PlayFromTrackAsync and is given Reload as its
    /// change callback.
    /// </summary>
    private void OnDetailTrackRightTapped(object sender, RightTappedRoutedEventArgs e) =>
        TrackItemRow.ShowMenu(DetailList, e, ViewModel.PlayFromTrackAsync, ViewModel.Reload);
}
