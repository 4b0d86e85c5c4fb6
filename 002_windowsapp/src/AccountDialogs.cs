/*
 * Builds two modal account dialogs on a given XamlRoot, each calling the Velroria API from its
 * primary-button handler and answering whether the action finished. Each handler takes a deferral
 * so the dialog waits for the awaited call. When input is invalid or the call throws a
 * VelroriaApiException or HttpRequestException, the handler sets Cancel to keep the dialog open
 * and shows the message in an error InfoBar. The result is a captured local flag, set only after
 * the API call returns, so a cancelled or dismissed dialog answers false. The password dialog runs
 * in two stages: it sends a code first, then submits that code with the new password.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velroria.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Velroria;

internal static class AccountDialogs
{
    /// <summary>
    /// Resolves true only when DeleteAccountAsync has returned without throwing; any rejection
    /// keeps the dialog open for another try.
    /// </summary>
    public static async Task<bool> ShowDeleteAccountAsync(XamlRoot root)
    {
        var app = AppHost.Services;
        var deleted = false;

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "This permanently deletes your Velroria account. Your stored App Store Connect key, "
                + "repository token, registered devices and build logs are destroyed, any membership is "
                + "cancelled, and this cannot be undone. Billing records we must keep by law stay, "
                + "attached to no one. "
                + "It does not delete anything in your Apple account or your repositories: revoke the API "
                + "key in App Store Connect if you want it gone there too.",
        };
        var password = new PasswordBox { Header = "Your Password" };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };

        SettingsUi.Id(intro, "DeleteAccountIntro");
        SettingsUi.Id(password, "DeleteAccountPassword");
        SettingsUi.Id(error, "DeleteAccountError");

        // Close is the default button, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Delete Account",
            PrimaryButtonText = "Delete Account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel { Spacing = 12, MinWidth = 400, Children = { error, intro, password } },
        };

        SettingsUi.Id(dialog, "DeleteAccountDialog");

        dialog.PrimaryButtonClick += async (_, a) =>
        {
            // The deferral holds the dialog until the handler finishes; completing it in finally
            // releases the dialog on every path, including the early return for an empty password.
            var deferral = a.GetDeferral();
            try
            {
                error.IsOpen = false;
                // Only emptiness is checked here; any other problem with the password surfaces
                // through the API exceptions caught below.
                if (password.Password.Length == 0)
                {
                    ShowError("Enter your password to confirm.");
                    a.Cancel = true;
                    return;
                }

                await app.Api.DeleteAccountAsync(password.Password);
                // Reached only when the delete call returned normally, so this flag is the single
                // signal the caller gets.
                deleted = true;
            }
            catch (VelroriaApiException ex)
            {
                ShowError(ex.Message);
                a.Cancel = true;
            }
            catch (HttpRequestException)
            {
                ShowError(AppHost.UnreachableMessage);
                a.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        AppHost.MakeSelectableOnOpen(dialog);
        await dialog.ShowAsync();
        // Runs after the dialog has closed, by either button.
        return deleted;

        // Local function shared with the click handler through closure capture.
        void ShowError(string message)
        {
            error.Message = message;
            error.IsOpen = true;
        }
    }

    // Asks for the six-digit code emailed to the user, plus the chosen new password twice.
    // Answers true once the password has been changed.
    public static async Task<bool> ShowChangePasswordAsync(XamlRoot root, string email)
    {
        var app = AppHost.Services;
        var changed = false;
        // Picks the stage: false shows only the intro and a Send Code button, true reveals the
        // code and password fields; it flips once and is never reset.
        var codeSent = false;

        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var code = new TextBox
        {
            Header = "Six-Digit Code",
            PlaceholderText = "123456",
            MaxLength = 6,
        };

        var password = new PasswordBox { Header = "New Password" };
        var confirm = new PasswordBox { Header = "Confirm New Password" };

        var hint = new TextBlock
        {
            Text = "Use at least 8 characters, with uppercase and lowercase letters, a number and a special character.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
        };

        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };
        var note = new InfoBar { Severity = InfoBarSeverity.Success, IsOpen = false, IsClosable = false };

        SettingsUi.Id(intro, "ChangePasswordIntro");
        SettingsUi.Id(code, "ChangePasswordCode");
        SettingsUi.Id(password, "ChangePasswordNew");
        SettingsUi.Id(confirm, "ChangePasswordConfirm");
        SettingsUi.Id(error, "ChangePasswordError");
        SettingsUi.Id(note, "ChangePasswordNote");

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Change Password",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 400,
                Children = { error, note, intro, code, password, confirm, hint },
            },
        };

        SettingsUi.Id(dialog, "ChangePasswordDialog");

        // Re-lays out the dialog for the current stage; called once before showing and again right
        // after the first code is sent.
        void Arrange()
        {
            intro.Text = codeSent
                ? $"Enter the code we emailed to {email} and choose a new password."
                : $"To make sure it is you, we email a six-digit code to {email}. "
                    + "You will enter it here with your new password.";

            // The code box, both password boxes and the hint all share one visibility derived from
            // codeSent.
            code.Visibility = password.Visibility = confirm.Visibility = hint.Visibility = AppHost.Show(codeSent);

            dialog.PrimaryButtonText = codeSent ? "Change Password" : "Send Code";
            // An empty secondary text hides that button in the first stage, so resending is
            // offered only after a code exists.
            dialog.SecondaryButtonText = codeSent ? "Send a New Code" : "";

            // Land on the code box once it shows, so nobody has to find it.
            if (codeSent)
            {
                code.Focus(FocusState.Programmatic);
            }
        }

        // Must run before the dialog opens so the intro text and button labels are set for the
        // first stage.
        Arrange();

        // Closes the success note as well, so only one banner shows at a time.
        void ShowError(string message)
        {
            note.IsOpen = false;
            error.Message = message;
            error.IsOpen = true;
        }

        dialog.PrimaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            try
            {
                error.IsOpen = false;

                if (!codeSent)
                {
                    // If sending fails, the catch blocks run, codeSent stays false and the next
                    // click retries the first stage.
                    await app.Api.ForgotPasswordAsync(email);
                    codeSent = true;
                    a.Cancel = true; // stay open with the code field now showing
                    Arrange();
                    note.Message = $"A code is on its way to {email}.";
                    note.IsOpen = true;
                    return;
                }

                // Non-digits are dropped before counting: "12345a" becomes "12345", five digits,
                // and is rejected, while "123456" passes.
                var digits = new string(code.Text.Where(char.IsDigit).ToArray());
                if (digits.Length != 6)
                {
                    ShowError("Enter the six-digit code from the email.");
                    a.Cancel = true;
                    return;
                }

                // Checks run in order (code, strength, match) and the first failure is the one
                // shown.
                if (!PasswordRules.IsStrong(password.Password))
                {
                    ShowError("Use at least 8 characters, with uppercase and lowercase letters, a number and a special character.");
                    a.Cancel = true;
                    return;
                }

                if (password.Password != confirm.Password)
                {
                    ShowError("The two passwords do not match.");
                    a.Cancel = true;
                    return;
                }

                // Sends the filtered digits rather than the raw box text.
                await app.Api.ResetPasswordAsync(email, digits, password.Password);
                changed = true;
            }
            catch (VelroriaApiException ex)
            {
                ShowError(ex.Message);
                a.Cancel = true;
            }
            catch (HttpRequestException)
            {
                ShowError(AppHost.UnreachableMessage);
                a.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        dialog.SecondaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            try
            {
                // Cancel is set before awaiting, so the dialog stays open whether or not the
                // resend succeeds.
                a.Cancel = true;
                error.IsOpen = false;
                // The code box keeps whatever was typed; only a new email is requested.
                await app.Api.ForgotPasswordAsync(email);
                note.Message = $"A new code is on its way to {email}.";
                note.IsOpen = true;
            }
            catch (VelroriaApiException ex)
            {
                ShowError(ex.Message);
            }
            catch (HttpRequestException)
            {
                ShowError(AppHost.UnreachableMessage);
            }
            finally
            {
                deferral.Complete();
            }
        };

        AppHost.MakeSelectableOnOpen(dialog);
        await dialog.ShowAsync();
        // False unless ResetPasswordAsync completed during this dialog.
        return changed;
    }
}
