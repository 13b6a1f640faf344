using DorriLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DorriLio.App.Views;

/// <summary>
/// Output device, exclusive mode and the equalizer. The page is kept between visits, so the band
/// gains stay as set.
/// </summary>
public sealed partial class SettingsPage : Page
{
    public MainViewModel Main { get; } = MainViewModel.Shared;
    public SettingsViewModel ViewModel { get; } = new();

    public SettingsPage() => InitializeComponent();

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Main.RefreshDevices();

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (await TextPrompt.AskAsync(XamlRoot, "Save preset", "Preset name") is { } name)
            ViewModel.SavePreset(name);
    }

    private async void OnImportClick(object sender, RoutedEventArgs e)
    {
        if (await TextPrompt.AskAsync(XamlRoot, "Import AutoEq ParametricEQ.txt", "File path") is { } path)
            ViewModel.ImportParametricEq(path);
    }
}
