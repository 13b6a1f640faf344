/*
 * Builds and shows a right-click menu for one track, where every entry calls into the shared
 * MainViewModel to queue playback, add the track to a playlist, edit its tags or reveal its file.
 * Show creates a new flyout each time, so the playlist submenu reflects the playlists that exist
 * when the menu opens. The "New playlist…" and "Get Info" entries open ContentDialogs on the
 * caller's XamlRoot and only act when the primary button is chosen. Get Info prefills its fields
 * from the file's tags, falls back to the stored track values, and hands the edited values to the
 * view model to save.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using DorriLio.App.ViewModels;
using DorriLio.Library.Models;

namespace DorriLio.App.Views;

/// <summary>
/// The track context menu – shared by every screen and the player bar. "Add to Playlist"
/// lists existing playlists plus a "New playlist…" entry; "Get Info" edits tags live in the
/// file; Show in File Explorer.
/// </summary>
public static class TrackMenu
{
    public static void Show(FrameworkElement anchor, Point position, Track track, XamlRoot xamlRoot,
                            System.Action? onChanged = null, System.Action? onPlay = null)
    {
        // Tracks without a database id get no menu at all, because the playlist actions below need
        // that id.
        if (track.Id is not long id) return;
        var vm = MainViewModel.Shared;
        var flyout = new MenuFlyout();

        // Play appears only when the caller supplies onPlay, so each screen decides what playing
        // means there.
        if (onPlay is not null)
        {
            var play = new MenuFlyoutItem { Text = "Play" };
            play.Click += (_, _) => onPlay();
            flyout.Items.Add(play);
        }

        var playNext = new MenuFlyoutItem { Text = "Play Next" };
        playNext.Click += async (_, _) => await vm.PlayNextAsync([track]);
        flyout.Items.Add(playNext);
        var queueAdd = new MenuFlyoutItem { Text = "Add to Queue" };
        queueAdd.Click += async (_, _) => await vm.AddToQueueAsync([track]);
        flyout.Items.Add(queueAdd);

        var add = new MenuFlyoutSubItem { Text = "Add to Playlist" };
        // Each item's handler captures its own playlist and the track id when the menu is built.
        foreach (var pl in vm.PlaylistRepo.All())
        {
            var item = new MenuFlyoutItem { Text = pl.Name };
            item.Click += (_, _) =>
            {
                vm.PlaylistRepo.AddTrack(pl.Id!.Value, id);
                vm.StatusText = $"Added to '{pl.Name}'";
            };
            add.Items.Add(item);
        }
        // The separator goes in only when at least one playlist is listed, so an empty submenu has
        // no stray divider above "New playlist…".
        if (add.Items.Count > 0) add.Items.Add(new MenuFlyoutSeparator());
        var newPl = new MenuFlyoutItem { Text = "New playlist…" };
        newPl.Click += async (_, _) => await AddToNewPlaylistAsync(track, id, xamlRoot);
        add.Items.Add(newPl);
        flyout.Items.Add(add);

        var info = new MenuFlyoutItem { Text = "Get Info" };
        // onChanged runs once the dialog closes, whether the user saved or cancelled.
        info.Click += async (_, _) => { await ShowGetInfoAsync(track, xamlRoot); onChanged?.Invoke(); };
        flyout.Items.Add(info);

        var reveal = new MenuFlyoutItem { Text = "Show in File Explorer" };
        reveal.Click += (_, _) => ShowInExplorer(track.FilePath);
        flyout.Items.Add(reveal);

        flyout.ShowAt(anchor, position);
    }

    private static void ShowInExplorer(string filePath)
    {
        try
        {
            // A missing file is skipped without opening Explorer; "/select," opens the containing
            // folder with the file highlighted, and any launch failure is swallowed.
            if (System.IO.File.Exists(filePath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    private static async System.Threading.Tasks.Task AddToNewPlaylistAsync(Track track, long id, XamlRoot xamlRoot)
    {
        var box = new TextBox { PlaceholderText = "Playlist name", MinWidth = 280 };
        var dialog = new ContentDialog
        {
            Title = "New playlist",
            Content = box,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Cancel, or closing the dialog any other way, creates nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var name = box.Text.Trim();
        // A blank or whitespace-only name such as "   " trims to empty and also creates nothing.
        if (name.Length == 0) return;
        var vm = MainViewModel.Shared;
        var pl = vm.PlaylistRepo.Create(name);
        vm.PlaylistRepo.AddTrack(pl.Id!.Value, id);
        vm.StatusText = $"Created '{name}' and added the song";
    }

    private static async System.Threading.Tasks.Task ShowGetInfoAsync(Track track, XamlRoot xamlRoot)
    {
        var vm = MainViewModel.Shared;
        // If the tags can't be read this is null, and each field falls back to the track's stored
        // value or to an empty string.
        var tags = TryReadTags(vm, track.FilePath);
        var title = Field("Title", tags?.Title ?? track.Title);
        var artist = Field("Artist", tags?.Artist ?? "");
        var album = Field("Album", tags?.Album ?? "");
        var genre = Field("Genre", tags?.Genre ?? track.Genre ?? "");
        var year = Field("Year", tags?.Year?.ToString() ?? "");
        // For example, if the tags have no track number but the track has 3, the field shows "3";
        // if both are missing it is empty.
        var trackNo = Field("Track No", (tags?.TrackNo ?? track.TrackNo)?.ToString() ?? "");
        var panel = new StackPanel { Width = 360 };
        panel.Children.Add(title); panel.Children.Add(artist); panel.Children.Add(album);
        panel.Children.Add(genre); panel.Children.Add(year); panel.Children.Add(trackNo);
        panel.Children.Add(new TextBlock { Text = track.FilePath, Opacity = 0.6, FontSize = 11, TextWrapping = TextWrapping.Wrap });

        var dialog = new ContentDialog
        {
            Title = "Get Info",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Blank or non-numeric Year and Track No text, such as "abc", becomes null rather than
        // failing the save.
        var edits = new DorriLio.Library.Import.TagEdits
        {
            Title = title.Text, Artist = artist.Text, Album = album.Text, Genre = genre.Text,
            Year = int.TryParse(year.Text, out var y) ? y : null,
            TrackNo = int.TryParse(trackNo.Text, out var tn) ? tn : null,
        };
        await vm.SaveTagEditsAsync(track.FilePath, edits);
    }

    private static DorriLio.Library.Import.TrackMetadata? TryReadTags(MainViewModel vm, string filePath)
    {
        // Any exception from reading tags becomes null, so Get Info still opens for an unreadable
        // file.
        try { return vm.ReadTags(filePath); } catch { return null; }
    }

    /// <summary>
    /// Each field carries its label as a header and an 8-pixel bottom margin to space the stacked
    /// boxes.
    /// </summary>
    internal static TextBox Field(string header, string text) =>
        new() { Header = header, Text = text, Margin = new Thickness(0, 0, 0, 8) };
}
