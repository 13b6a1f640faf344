/*
 * Lists recent and most-played tracks from a page-owned HistoryViewModel. A click on either list
 * hands the clicked row to the matching play method. Recent rows are TrackWithNames and top rows
 * are TopTrackRow.
 */
using DorriLio.App.ViewModels;
using DorriLio.Library.Models;
using Microsoft.UI.Xaml.Controls;

namespace DorriLio.App.Views;

/// <summary>Play counts, the recent list and the most played tracks.</summary>
public sealed partial class HistoryPage : Page
{
    public HistoryViewModel ViewModel { get; } = new();

    public HistoryPage() => InitializeComponent();

    private async void OnRecentClick(object sender, ItemClickEventArgs e) =>
        await ViewModel.PlayRecentAsync((TrackWithNames)e.ClickedItem);

    private async void OnTopClick(object sender, ItemClickEventArgs e) =>
        await ViewModel.PlayTopAsync((TopTrackRow)e.ClickedItem);
}
