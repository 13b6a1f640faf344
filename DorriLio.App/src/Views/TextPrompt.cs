using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DorriLio.App.Views;

internal static class TextPrompt
{
    /// <summary>
    /// Asks for one line of text in a dialog, the way TrackMenu asks for a playlist name; paths
    /// come this way too, since no desktop picker is needed. Null when cancelled or left empty.
    /// </summary>
    internal static async Task<string?> AskAsync(XamlRoot xamlRoot, string title, string placeholder)
    {
        var box = new TextBox { PlaceholderText = placeholder, MinWidth = 360 };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var text = box.Text.Trim();
        return text.Length == 0 ? null : text;
    }
}
