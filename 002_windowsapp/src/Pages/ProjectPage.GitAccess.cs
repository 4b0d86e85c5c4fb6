/*
 * Lets the user save or remove a read-only repository token through a modal dialog, then rechecks
 * Git status once either choice succeeds. The dialog's button handlers take deferrals so the
 * dialog waits for the API call, and they cancel the close on failure so the inline error bar
 * stays visible. The page also opens an install page and shows two modal dialogs, one for failures
 * and one for low build time. Those two dialogs share the `_dialogOpen` flag, so while either is
 * showing the other returns without appearing. A small `Also` extension fills a control inside the
 * expression that creates it.
 */
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Velroria;

public sealed partial class ProjectPage : Page
{
    /// <summary>
    /// Explains the access and collects the token in one place. Save Token submits and closes the dialog;
    /// Remove Saved Token clears it; Cancel closes without touching anything.
    /// </summary>
    private async void OfferGitAccessAsync()
    {
        // Starts closed and is shared by both button handlers, which clear it before each attempt
        // and reopen it through `Fail` when something goes wrong.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };

        var token = new PasswordBox { Header = "Access Token", PlaceholderText = "github_pat_..." };
        AutomationProperties.SetAutomationId(token, "GitTokenBox");

        var settingsLink = new HyperlinkButton { Content = "Open GitHub Token Settings", NavigateUri = new Uri("https://github.com/settings/personal-access-tokens/new"), Padding = new Thickness(0) };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Git access for the build Mac",
            PrimaryButtonText = "Save Token",
            SecondaryButtonText = "Remove Saved Token",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // `Also` lets the panel's children be added inline, inside the expression assigned to
        // `Content`.
        dialog.Content = new StackPanel { Spacing = 12, MinWidth = 480 }.Also(p =>
        {
            p.Children.Add(error);
            p.Children.Add(Prose("Velroria's build Macs download your code directly from GitHub. A private repository requires a read-only access token so the Mac is permitted to read it."));
            p.Children.Add(Prose("1.  On GitHub, open Settings, Developer settings, Personal access tokens, Fine-grained tokens, then Generate new token."));
            p.Children.Add(Prose("2.  Under Repository access, select Only select repositories and choose this repository. Under Permissions, set Contents to Read-only."));
            p.Children.Add(Prose("3.  Generate the token, copy it, and paste it below."));
            p.Children.Add(settingsLink);
            p.Children.Add(token);
            p.Children.Add(Prose("The token is stored encrypted on the Velroria server. It is provided to a build Mac only while it builds your project, and it can only read code. You can remove it here at any time.", soft: true));
        });

        dialog.PrimaryButtonClick += async (_, a) =>
        {
            // The dialog waits until `Complete` is called before it closes, so `finally` releases
            // the deferral on every path, including the early return.
            var deferral = a.GetDeferral();
            try
            {
                error.IsOpen = false;
                if (string.IsNullOrWhiteSpace(token.Password))
                {
                    Fail(error, "Paste the access token first.");
                    a.Cancel = true;          // keep the dialog open so the error is visible
                    return;
                }
                // Trimmed so stray whitespace from pasting is not sent. Only API and HTTP
                // exceptions are caught below; any other exception passes through after the
                // deferral completes.
                await _app.Api.SetGitTokenAsync(token.Password.Trim());
            }
            catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
            {
                // The close is cancelled so the dialog stays open with the message and the typed
                // token, and the user can retry.
                Fail(error, ex.Message);
                a.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        dialog.SecondaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            try
            {
                error.IsOpen = false;
                // The empty string is sent without confirmation, even when no token is saved.
                await _app.Api.SetGitTokenAsync("");       // remove
            }
            catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
            {
                Fail(error, ex.Message);
                a.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        AppHost.MakeSelectableOnOpen(dialog);
        var result = await dialog.ShowAsync();
        // Cancel, Escape and closing the dialog all give `None`, so none of them shows a message.
        if (result == ContentDialogResult.Primary) ShowMessage("Access token saved. The build Mac will use it for your next build.");
        else if (result == ContentDialogResult.Secondary) ShowMessage("The saved access token was removed.");

        // Git status is reloaded only after Save or Remove succeeded, because a failed call
        // cancels the close and never produces a result here.
        if (result != ContentDialogResult.None) await CheckGitAsync();
    }

    /// <summary>
    /// Both handlers start `async void` methods and do not wait for them.
    /// </summary>
    private void OnGitConnect(object sender, RoutedEventArgs e) => OpenGitAsync();
    private void OnGitAccess(object sender, RoutedEventArgs e) => OfferGitAccessAsync();

    /// <summary>Opens the Git install page, if there is one.</summary>
    private async void OpenGitAsync()
    {
        // Returns silently when no Git status is loaded or the status has no install URL.
        if (_git?.InstallUrl is not { } url) return;
        // Set before `RenderGit` so the redraw sees the waiting state before the browser opens.
        _gitWaiting = _git.Status == GitAccessStatus.NeedsAccess;
        RenderGit();
        await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
    }

    /// <summary>
    /// Presents a failure as a modal dialog that stays open until dismissed. Only one is shown at a time.
    /// </summary>
    private async Task ShowProblemAsync(string message)
    {
        // A message that arrives while another dialog is open, or before the page has a
        // `XamlRoot`, is dropped, not queued. A `ContentDialog` cannot be shown without a
        // `XamlRoot`.
        if (_dialogOpen || XamlRoot is null) return;
        _dialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Something went wrong",
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }
        finally { _dialogOpen = false; }
    }

    /// <summary>
    /// Tells the user that the build time has run out and offers to add usage credit.
    /// </summary>
    private async Task ShowInsufficientTimeAsync(string message)
    {
        // This method uses the same guard as `ShowProblemAsync`, so a low-time notice is skipped
        // while a problem dialog is open, and the other way round.
        if (_dialogOpen || XamlRoot is null) return;
        _dialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Insufficient Time",
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "Dismiss",
                PrimaryButtonText = "Add Usage Credit",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            // Only Add Usage Credit moves to `AccountPage`. Dismiss simply closes the dialog, and
            // `finally` clears the flag either way.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                AppHost.Forward(Frame, typeof(AccountPage));
        }
        finally { _dialogOpen = false; }
    }
}

internal static class ControlExtensions
{
    /// <summary>Runs <paramref name="fill"/> on a control and hands it back, so it is filled where it is made.</summary>
    public static T Also<T>(this T control, Action<T> fill)
    {
        // The same instance is returned after `fill` runs, so the call can sit inside an
        // initializer.
        fill(control);
        return control;
    }
}
