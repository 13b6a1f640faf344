using DorriLio.App.ViewModels;
using DorriLio.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DorriLio.App;

/// <summary>
/// The shell: navigation to the screens, the player bar and the queue panel, all bound to the
/// one MainViewModel.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };

    public MainWindow()
    {
        // The view model comes first: every screen reads MainViewModel.Shared.
        ViewModel = new MainViewModel(DispatcherQueue);
        InitializeComponent();
        Title = "DorriLio";

        _timer.Tick += (_, _) => ViewModel.Tick();
        _timer.Start();
        Closed += (_, _) =>
        {
            // The timer stops first, so no tick reaches the engine after Shutdown.
            _timer.Stop();
            ViewModel.Shutdown();
        };
        // A trial that ended while the player was open brings the activation window back.
        Activated += (_, _) => ((App)Application.Current).ReconsiderAccess();

        // The progress slider follows the engine except while the user drags it.
        Progress.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => ViewModel.IsSeeking = true), true);
        Progress.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) =>
        {
            ViewModel.IsSeeking = false;
            ViewModel.SeekToFraction(Progress.Value);
        }), true);

        ViewModel.NavigateToAlbumRequested += albumId =>
        {
            Nav.SelectedItem = Nav.MenuItems[1];
            ContentFrame.Navigate(typeof(AlbumsPage), albumId);
        };

        Nav.SelectedItem = Nav.MenuItems[0];
        ContentFrame.Navigate(typeof(LibraryPage));
    }

    private void OnNavItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.IsSettingsInvoked)
        {
            ContentFrame.Navigate(typeof(SettingsPage));
            return;
        }
        switch ((args.InvokedItemContainer as NavigationViewItem)?.Tag as string)
        {
            case "library": ContentFrame.Navigate(typeof(LibraryPage)); break;
            case "albums": ContentFrame.Navigate(typeof(AlbumsPage)); break;
            case "artists": ContentFrame.Navigate(typeof(BrowseCardsPage), BrowseCardsViewModel.Mode.Artists); break;
            case "genres": ContentFrame.Navigate(typeof(BrowseCardsPage), BrowseCardsViewModel.Mode.Genres); break;
            case "favorites": ContentFrame.Navigate(typeof(FavoritesPage)); break;
            case "playlists": ContentFrame.Navigate(typeof(PlaylistsPage)); break;
            case "history": ContentFrame.Navigate(typeof(HistoryPage)); break;
        }
    }

    private async void OnQueueRowClick(object sender, ItemClickEventArgs e) =>
        await ViewModel.JumpToQueueIndexAsync(((QueueRow)e.ClickedItem).Index);

    private void OnNowPlayingTapped(object sender, TappedRoutedEventArgs e) => ViewModel.OpenNowPlayingAlbum();

    private void OnNowTitleRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (ViewModel.QueueView.FirstOrDefault(row => row.IsCurrent)?.Track is { } track)
            TrackMenu.Show(NowTitleText, e.GetPosition(NowTitleText), track, Content.XamlRoot);
    }
}
