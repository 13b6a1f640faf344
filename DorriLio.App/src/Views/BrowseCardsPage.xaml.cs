/*
 * Shows the Artists or Genres cards, chosen by the mode that MainWindow passes when it navigates
 * here. Filter, card and detail-track actions go to a BrowseCardsViewModel. That view model is
 * built in OnNavigatedTo rather than in the constructor, so the bindings are refreshed there once
 * it exists.
 */
using DorriLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace DorriLio.App.Views;

/// <summary>The Artists or Genres card grid with its detail panel.</summary>
public sealed partial class BrowseCardsPage : Page
{
    /// <summary>
    /// Null between construction and OnNavigatedTo; the null-forgiving initial value covers that
    /// gap.
    /// </summary>
    public BrowseCardsViewModel ViewModel { get; private set; } = null!;

    public BrowseCardsPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // The view model is made for the mode that the shell navigates with.
        ViewModel = new BrowseCardsViewModel((BrowseCardsViewModel.Mode)e.Parameter);
        // The filter is reset to "all" on each visit, since each visit builds a fresh view model.
        FilterBox.ItemsSource = LibraryPage.FormatFilters;
        FilterBox.SelectedIndex = 0;
        // The compiled bindings read ViewModel while it was still null; Update makes them read the
        // new instance.
        Bindings.Update();
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) =>
        ViewModel.SetFilter((string)FilterBox.SelectedItem);

    private void OnCardClick(object sender, ItemClickEventArgs e) => ViewModel.SelectedCard = (BrowseCard)e.ClickedItem;

    /// <summary>
    /// Card buttons carry their BrowseCard as DataContext, and the cast throws for anything else.
    /// </summary>
    private static BrowseCard Card(object sender) => (BrowseCard)((FrameworkElement)sender).DataContext;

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
