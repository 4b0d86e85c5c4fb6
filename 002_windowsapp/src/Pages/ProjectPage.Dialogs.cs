/*
 * Two confirmation dialogs for the project page. ClearHistoryAsync asks before clearing the
 * finished build or archive history of a tab, then reloads the project and redraws the page.
 * AnswerComplianceAsync builds an export-compliance form whose detail fields appear only when the
 * user picks "Yes". It checks the form inside the primary-button handler and keeps the dialog open
 * while the input is invalid. Only a valid answer is sent to the API through ChangeAsync.
 */
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Velroria;

/// <summary>
/// Everything about one app.
/// </summary>
public sealed partial class ProjectPage : Page
{
    /// <summary>
    /// The tab's IsArchive flag chooses both the dialog wording and which history is cleared. For
    /// example, an archive tab shows "Clear Archive History?", while a build tab shows "Clear Build
    /// History?".
    /// </summary>
    private async Task ClearHistoryAsync(Tab t)
    {
        var kind = t.IsArchive ? "Archive" : "Build";
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Clear {kind} History?",
            Content = $"Finished {(t.IsArchive ? "archives" : "builds")} are removed from this list. " +
                      "Your usage and billing records on the Velroria server are not affected, and any " +
                      $"{(t.IsArchive ? "archive" : "build")} still in progress stays.",
            PrimaryButtonText = $"Clear History",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        AppHost.MakeSelectableOnOpen(dialog);

        // _project is checked after the await because it can change while the dialog is open.
        // Cancelling or closing the dialog leaves everything untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || _project == null) return;

        // The current UTC time is passed as the cutoff. IsArchive limits the clearing to the kind
        // of history this tab shows.
        _app.Projects.ClearHistory(_project.Id, DateTimeOffset.UtcNow, t.IsArchive);
        // The project is looked up again so that Render reads it as it now stands, not the copy
        // held before clearing. Find may return null, and the null check above only runs on the
        // next call.
        _project = _app.Projects.Find(_project.Id);
        // The history just stopped being what the panel was built from, so the panel has to be rebuilt.
        t.NotStarted = null;
        t.HistorySignature = "";
        Render();
    }

    /// <summary>
    /// Answers the app's export-compliance question for a build.
    /// </summary>
    private async Task AnswerComplianceAsync(AscOverviewDto o, AscBuildDto b)
    {
        // Without a XamlRoot the dialog cannot be shown. Without o.App there is no app id for the
        // request and no name for the heading.
        if (XamlRoot == null || o.App == null) return;
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };
        // Item index 0 is "No" and index 1 is "Yes". Both the SelectionChanged handler and the
        // save handler rely on this order, so "No" is the default.
        var uses = Id(new RadioButtons
        {
            Header = "Does this app use encryption beyond what iOS provides, such as its own algorithms or standard ones like AES? Using only HTTPS and Apple's own APIs counts as No.",
            SelectedIndex = 0,
            MaxWidth = 560,
        }, "ComplianceChoice");
        uses.Items.Add(new RadioButton { Content = "No, it only uses what iOS provides", Tag = "no" });
        uses.Items.Add(new RadioButton { Content = "Yes, it uses encryption of its own", Tag = "yes" });
        // The Tag is used only here, to pick each button's name.
        foreach (var choice in uses.Items.OfType<RadioButton>())
            Id(choice, choice.Tag as string == "yes" ? "ComplianceYes" : "ComplianceNo");

        var note = new TextBlock
        {
            Text = "Most apps answer No. If yours does, adding ITSAppUsesNonExemptEncryption = NO to the " +
                   "app's Info.plist answers it for every future build automatically.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Secondary,
            MaxWidth = 560,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };

        var description = Id(new TextBox
        {
            Header = "How Does the App Use Encryption?",
            PlaceholderText = "For example: AES-256 to encrypt files stored on the device",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxLength = 2_000,
        }, "ComplianceDescription");
        var proprietary = Id(new CheckBox { Content = "Does it implement proprietary (non-standard) encryption algorithms?" }, "ComplianceProprietary");
        // This box starts checked, so a "Yes" answer reports standard algorithms unless the user
        // unticks it.
        var thirdParty = Id(new CheckBox
        {
            Content = "Does it implement standard encryption algorithms instead of, or in addition to, using Apple's operating system?",
            IsChecked = true,
        }, "ComplianceThirdParty");
        var france = Id(new CheckBox { Content = "Will the app be available on the App Store in France?" }, "ComplianceFrance");

        // The details start collapsed to match the default "No" selection.
        var details = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        details.Children.Add(description);
        details.Children.Add(proprietary);
        details.Children.Add(thirdParty);
        details.Children.Add(france);

        // The answer is given for the app, while the dialog stays tied to the build the user is looking at.
        uses.SelectionChanged += (_, _) => details.Visibility = AppHost.Show(uses.SelectedIndex == 1);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Export Compliance",
            PrimaryButtonText = "Save Answer",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The height cap lets the expanded details scroll instead of growing the dialog past 520
        // pixels.
        var scroll = new ScrollViewer
        {
            MaxHeight = 520,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 520,
                Children =
                {
                    error,
                    new TextBlock { Text = $"Build {b.Version} of {o.App.Name}", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
                    uses, note, details,
                },
            },
        };
        dialog.Content = scroll;
        Id(dialog, "ComplianceDialog");

        // answer stays null unless validation passes, and that null is what stops the request
        // after the dialog closes.
        EncryptionAnswerRequest? answer = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var usesEncryption = uses.SelectedIndex == 1;
            // Validation sees the description untrimmed, while the saved answer trims it.
            var problem = SubmissionModel.ValidateEncryption(usesEncryption, description.Text);
            if (problem != null)
            {
                error.Message = problem;
                error.IsOpen = true;
                // Cancelling the click keeps the dialog open, with the validation message shown in
                // the InfoBar at the top.
                args.Cancel = true;
                return;
            }
            // A "No" answer drops the description and all three boxes, even if they were filled in
            // before the user switched back.
            answer = usesEncryption
                ? new EncryptionAnswerRequest(o.App.Id, true, description.Text.Trim(), proprietary.IsChecked == true, thirdParty.IsChecked == true, france.IsChecked == true)
                : new EncryptionAnswerRequest(o.App.Id, false, null, false, false, false);
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || answer == null) return;
        // The request goes to the build's id, while the answer itself carries the app id. The
        // confirmation text names the build version.
        await ChangeAsync(b, () => _app.Api.AnswerEncryptionAsync(b.Id, answer), $"Export compliance answered for build {b.Version}.");
    }
}
