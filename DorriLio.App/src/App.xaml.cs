using System;
using System.IO;
using DorriLio.App.Services;
using Microsoft.UI.Xaml;

namespace DorriLio.App;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
        // Logging only; the handler leaves the exception unhandled, so the app still ends after
        // writing.
        UnhandledException += (_, e) =>
        {
            // An unhandled exception is appended to crash.log so support has
            // something to go on.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorriLio");
                Directory.CreateDirectory(dir);
                // Appends rather than overwrites, so earlier crashes stay in the file.
                File.AppendAllText(Path.Combine(dir, "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Message}\n{e.Exception}\n\n");
            }
            catch { /* never let logging mask the original fault */ }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (LicenseGate.MayOpenPlayer())
            OpenPlayer();
        else
            ShowGate();
    }

    /// <summary>
    /// Replaces the current window with the activation window when the
    /// licence no longer allows the player to open.
    /// </summary>
    internal void ReconsiderAccess()
    {
        // Nothing happens while the licence still allows the player, so this can be called as
        // often as needed.
        if (LicenseGate.MayOpenPlayer())
            return;

        var old = _window;
        // The gate is shown before the old window closes so the app is never left without a
        // window.
        ShowGate();
        old?.Close();
    }

    private void ShowGate()
    {
        _window = new ActivationWindow(OpenPlayer);
        _window.Activate();
    }

    private void OpenPlayer()
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
