/*
 * Builds, entirely in code, a window that offers three ways to unlock the player: starting a
 * trial, online activation with a pasted key, or offline activation with a signed licence pasted
 * back for this machine's code. Each successful path calls the supplied callback and then closes
 * the window, so the caller can open the player first. Failures stay on screen as status text, and
 * the window stays open. The trial section reflects the state LicenseGate reports while the window
 * is being built, and it is not refreshed afterwards.
 */
using System;
using System.IO;
using DorriLio.App.Services;
using DorriLio.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DorriLio.App;

/// <summary>
/// Shown when no usable licence is stored — the first run, or a trial after its
/// two weeks. The player never opens without one.
/// </summary>
internal sealed class ActivationWindow : Window
{
    /// <summary>
    /// App passes its OpenPlayer method here. That method replaces App's window reference with the
    /// player window, which is why the callback runs before Close in every success path.
    /// </summary>
    public ActivationWindow(Action activated)
    {
        Title = "Activate DorriLio";

        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(32), MaxWidth = 650 };
        panel.Children.Add(new TextBlock
        {
            Text = "DorriLio for Windows",
            FontSize = 24,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "A free preview while this version is being finished. It is not on sale "
                 + "yet, so there is nothing to buy and no account to make.",
            TextWrapping = TextWrapping.Wrap,
        });

        var trial = LicenseGate.CurrentTrial();
        // Only NotStarted offers a button. Any other state shows text only: the days-left line for
        // Active, and the ended message for every other state.
        if (trial.State == TrialState.NotStarted)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Every feature, for 14 days. "
                     + "No payment details needed.",
                TextWrapping = TextWrapping.Wrap,
            });

            var trialButton = new Button { Content = "Start Free Trial" };
            trialButton.Click += (_, _) =>
            {
                // A false result leaves the window open with no message, so the user can simply
                // click again.
                if (LicenseGate.StartTrial())
                {
                    activated();
                    Close();
                }
            };
            panel.Children.Add(trialButton);
        }
        else
        {
            // Pluralisation example: a DaysRemaining of 1 reads "1 day left", while 3 reads "3
            // days left".
            panel.Children.Add(new TextBlock
            {
                Text = trial.State != TrialState.Active
                    ? "Your 14-day preview has ended. Windows is not on sale "
                      + "yet, so email support@audioplayer.example and I will extend it — you will not "
                      + "be locked out of a player you were never sold."
                    : $"Preview — {trial.DaysRemaining} day{(trial.DaysRemaining == 1 ? "" : "s")} left.",
                TextWrapping = TextWrapping.Wrap,
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Have a licence key?",
            FontSize = 16,
            Margin = new Thickness(0, 16, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Paste it below. DorriLio claims this computer itself — there is "
                 + "nothing to copy into a web page.",
            TextWrapping = TextWrapping.Wrap,
        });

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var licenceKey = new TextBox
        {
            Header = "Licence key",
            PlaceholderText = "EVSANEX-XXXX-XXXX-XXXX-XXXX-XXXX",
        };
        var activate = new Button { Content = "Activate" };
        activate.Click += async (_, _) =>
        {
            // Disabling the button stops a second click from starting a parallel activation while
            // the await is pending. It is re-enabled only on failure, because success closes the
            // window.
            activate.IsEnabled = false;
            status.Text = "Contacting the activation service…";
            try
            {
                await LicenseGate.ActivateOnlineAsync(licenceKey.Text);
                activated();
                Close();
                return;
            }
            catch (FileNotFoundException)
            {
                // This catch must come before the general handler so that a missing key file gets
                // fixed support text instead of the raw exception message.
                status.Text = "This copy is missing its licence verification key. Please contact support.";
            }
            catch (Exception failure)
            {
                // Other failures show their message verbatim, while the offline path adds an
                // "Activation failed:" prefix.
                status.Text = failure.Message;
            }
            activate.IsEnabled = true;
        };
        panel.Children.Add(licenceKey);
        panel.Children.Add(activate);
        panel.Children.Add(status);

        // No internet means no claim, so a signed licence can be pasted instead.
        var machineCode = new TextBox { Header = "Machine code", IsReadOnly = true };
        var token = new TextBox
        {
            Header = "Signed licence file",
            AcceptsReturn = true,
            Height = 120,
            TextWrapping = TextWrapping.Wrap,
        };
        var offlineStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var offline = new Button { Content = "Activate offline" };

        // The machine code is read once, when the window is built. On failure the offline button
        // is disabled, so its click handler cannot run without a code.
        try
        {
            machineCode.Text = LicenseGate.MachineCode();
        }
        catch (Exception failure)
        {
            // The machine code cannot be read in this environment, so there is no
            // offline path either — but saying why beats a silent blank field.
            machineCode.Text = "";
            offlineStatus.Text = failure.Message;
            offline.IsEnabled = false;
        }
        offline.Click += (_, _) =>
        {
            try
            {
                // This call is synchronous on the UI thread, so unlike the online path the button
                // is not disabled while it runs.
                LicenseGate.Activate(token.Text);
                activated();
                Close();
            }
            catch (FileNotFoundException)
            {
                offlineStatus.Text = "This copy is missing its licence verification key. Please contact support.";
            }
            catch (Exception failure)
            {
                offlineStatus.Text = $"Activation failed: {failure.Message}";
            }
        };

        var offlinePanel = new StackPanel { Spacing = 12 };
        offlinePanel.Children.Add(new TextBlock
        {
            Text = "Send the machine code below to support@audioplayer.example and paste back "
                 + "the signed licence you get in return.",
            TextWrapping = TextWrapping.Wrap,
        });
        offlinePanel.Children.Add(machineCode);
        offlinePanel.Children.Add(token);
        offlinePanel.Children.Add(offline);
        offlinePanel.Children.Add(offlineStatus);

        panel.Children.Add(new Expander
        {
            Header = "This PC has no internet",
            Content = offlinePanel,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
        });

        // The ScrollViewer lets the column, capped at 650 wide, scroll once the opened expander
        // makes the content taller than the window.
        Content = new ScrollViewer { Content = panel };
    }
}
