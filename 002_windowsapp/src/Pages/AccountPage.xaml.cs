/*
 * Builds the account settings page in code, tearing down and rebuilding the whole content tree
 * from a few state fields each time Render runs. LoadAsync takes a dashboard snapshot, asks
 * AccountModel for an overview only when the user is signed in and a status came back, and then
 * redraws. It runs on navigation and whenever AppHost raises AccountChanged while the page is
 * shown. Button work goes through Guard, which ignores clicks while another action is running and
 * shows API or network failures in the shared error bar. Reload does not fetch itself: it shows
 * the loading state and raises the account-changed event, and the subscribed handler then does the
 * fetch.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace Velroria;

/// <summary>
/// Manages the Velroria account itself: who is signed in, the plan, credits, password and the
/// account itself. Every account decision is made by <see cref="AccountModel"/> from the server's
/// snapshot; this page only draws.
/// </summary>
public sealed partial class AccountPage : Page
{
    private readonly AppServices _app = AppHost.Services;

    /// <summary>
    /// Both bars are created once and re-added to Body on every Render, so their message and open
    /// state carry across redraws.
    /// </summary>
    private readonly InfoBar _error = SettingsUi.Bar(InfoBarSeverity.Error, "ErrorText");
    private readonly InfoBar _message = SettingsUi.Bar(InfoBarSeverity.Informational, "MessageText");
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed in OnNavigatedFrom; a fresh
    /// lambda there would not match and the handler would stay attached.
    /// </summary>
    private readonly Action _onAccountChanged;

    /// <summary>
    /// Null while loading, when signed out, or when the server gave no status; Render tells these
    /// cases apart with _loading and _signedOut.
    /// </summary>
    private AccountOverview? _overview;
    private bool _signedOut;
    /// <summary>
    /// Starts true so the first Render, called from the constructor, shows the loading note.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// One flag shared by every button on the page, set and cleared only by Guard.
    /// </summary>
    private bool _busy;

    public AccountPage()
    {
        InitializeComponent();

        AppHost.MakeCopyable(_error);
        AppHost.MakeSelectableOnLoad(this);

        // The event may be raised from another thread, so the reload is queued onto this page's
        // dispatcher before any control is touched.
        _onAccountChanged = () => DispatcherQueue.TryEnqueue(async () => await LoadAsync());

        Render();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Subscribing before the first load means a change raised during that load still triggers
        // another load.
        AppHost.AccountChanged += _onAccountChanged;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // AccountChanged is reached through the type, so without this the event would keep
        // reloading a page that is no longer shown.
        AppHost.AccountChanged -= _onAccountChanged;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        try
        {
            var snap = await new DashboardModel(_app).LoadAsync();
            _signedOut = !snap.SignedIn;
            // Example: signed in but Status is null, so _signedOut is false and _overview is null;
            // the error bar opens with the snapshot's error or the fallback text, and Render shows
            // the "Cannot reach Velroria" card.
            _overview = snap.SignedIn && snap.Status is not null
                ? await AccountModel.LoadAsync(_app, snap) : null;
            if (snap.SignedIn && snap.Status is null)
            {
                _error.Message = snap.Error ?? "Could not reach Velroria.";
            }

            // Derived from the same condition as the message above, so a successful load also
            // closes a bar left open by an earlier failure.
            _error.IsOpen = snap.SignedIn && snap.Status is null;
        }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            // Only API and HTTP failures are caught here; _signedOut keeps whatever value it had
            // before.
            _overview = null;
            _error.Message = ex.Message;
            _error.IsOpen = true;
        }

        // Reached after a success or a caught failure, so the loading note is replaced in both
        // cases.
        _loading = false;
        Render();
    }

    /// <summary>
    /// Async void so click handlers can call it without awaiting. Example: a second click while the
    /// password dialog is still open returns at the _busy check and does nothing.
    /// </summary>
    private async void Guard(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Clears a previous error before the new action so a stale message is not shown beside
            // a new result.
            _error.IsOpen = false;
            await action();
        }
        catch (VelroriaApiException ex)
        {
            _error.Message = ex.Message;
            _error.IsOpen = true;
        }
        catch (HttpRequestException)
        {
            // Network failures show the fixed unreachable text rather than the exception's own
            // message.
            _error.Message = AppHost.UnreachableMessage;
            _error.IsOpen = true;
        }
        finally
        {
            // In finally so the page is not left locked when the action throws, even with an
            // exception type neither catch handles.
            _busy = false;
        }
    }

    private void Render()
    {
        // The page's sections appear in the order of the Add calls below.
        SettingsUi.Reset(Body);
        Body.Children.Add(SettingsUi.Header("Account", null, null, titleId: "AccountTitle"));
        Body.Children.Add(_error);
        Body.Children.Add(_message);

        // Loading, signed out and unreachable each end the render early with a single card.
        if (_loading)
        {
            Body.Children.Add(SettingsUi.Note("Loading your account..."));
            return;
        }

        if (_signedOut)
        {
            Body.Children.Add(SettingsUi.Card(
                SettingsUi.Row("\uE77B", "You are signed out",
                    "Sign in or create an account to use remote builds.",
                    SettingsUi.ActionButton("Sign In / Create Account",
                        () => Guard(() => AppHost.RunAccountActionAsync(AccountStage.SignedOut, XamlRoot, Frame)),
                        id: "AccountSignIn", true))));
            return;
        }
        if (_overview is null)
        {
            Body.Children.Add(SettingsUi.Card(
                SettingsUi.Row("\uE774", "Cannot reach Velroria", "Check your internet connection.",
                    SettingsUi.ActionButton("Try Again", () => Guard(Reload), id: "AccountTryAgain", true))));
            return;
        }

        // Local copy captured by the button lambdas below, so they keep using the overview this
        // render drew even if _overview changes later.
        var overview = _overview;
        Body.Children.Add(Profile(overview));

        // The plan card needs a paid subscription, while usage and credits below appear for any
        // subscribed account, including one with free access.
        if (!overview.FreeAccess && overview.State is SubscriptionState.Subscribed)
        {
            Body.Children.Add(SettingsUi.Section("Plan", "PlanSection"));
            Body.Children.Add(PlanCard(overview));
        }
        if (overview.State == SubscriptionState.Subscribed)
        {
            Body.Children.Add(SettingsUi.Section("Usage", "UsageSection"));
            if (overview.HasUsage)
            {
                Body.Children.Add(SettingsUi.UsageMeter(overview));
            }
            Body.Children.Add(CreditsCard(overview));
        }

        Body.Children.Add(SettingsUi.Section("Security", "SecuritySection"));
        Body.Children.Add(SettingsUi.Card(SettingsUi.Row("\uE72E", "Password",
            "We email a six-digit code to confirm it is you.",
            SettingsUi.ActionButton("Change Password", () => Guard(async () =>
            {
                // The message appears only when the dialog returns true; a cancelled dialog leaves
                // the page unchanged.
                if (await AccountDialogs.ShowChangePasswordAsync(XamlRoot, overview.Email))
                {
                    _message.Message = "Your password was changed.";
                    _message.IsOpen = true;
                }
            }), id: "ChangePassword"))));
        Body.Children.Add(SettingsUi.Card(SettingsUi.Row("\uE74D", "Delete Account",
            "Permanently deletes your account, stored key and build logs.",
            SettingsUi.ActionButton("Delete Account", () => Guard(async () =>
            {
                if (!await AccountDialogs.ShowDeleteAccountAsync(XamlRoot))
                {
                    return;
                }
                // Runs only after the delete dialog returns true; a cancel returns above and keeps
                // the session.
                AppHost.SignOut();
                _message.Message = "Your account was deleted.";
                _message.IsOpen = true;
            }), id: "DeleteAccount"))));

        Body.Children.Add(SettingsUi.Section("Help", "HelpSection"));
        Body.Children.Add(SettingsUi.Card(SettingsUi.NavRow("\uE715", "Contact Support",
            "support@vendor.example", null, () => SettingsUi.Open("mailto:support@vendor.example"),
            id: "ContactSupport")));
    }

    private UIElement PlanCard(AccountOverview o)
    {
        // With a plan, the plan is looked up by CurrentPlanKey in Plans and is null if the key is
        // not listed; the name then falls back to "Subscribed" and no feature line is drawn.
        // Without a plan, AccountModel.BasicPlan is shown instead.
        var plan = o.HasPlan
            ? o.Plans.FirstOrDefault(p => p.Key == o.CurrentPlanKey)
            : AccountModel.BasicPlan;

        var details = new StackPanel { Spacing = 6 };
        var name = new TextBlock
        {
            Text = plan?.Name ?? "Subscribed",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
        };
        SettingsUi.Id(name, "PlanName");
        details.Children.Add(name);
        // Only the first feature is shown as a subheading.
        var feature = plan?.Features.FirstOrDefault();
        if (feature is not null && feature.Length > 0)
        {
            var line = new TextBlock
            {
                Text = feature,
                TextWrapping = TextWrapping.Wrap,
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            };
            SettingsUi.Id(line, "PlanSubheading");
            details.Children.Add(line);
        }
        // The HasPlan check keeps the BasicPlan fallback from showing a price.
        if (o.HasPlan && plan is not null && plan.Price is { Length: > 0 })
        {
            details.Children.Add(new TextBlock
            {
                Text = plan.Price,
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            });
        }
        var planNote = o.NoteLine;
        if (planNote is not null)
        {
            var line = new TextBlock
            {
                Text = planNote,
                TextWrapping = TextWrapping.Wrap,
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            };
            SettingsUi.Id(line, "SubscriptionNote");
            details.Children.Add(line);
        }

        var buttons = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, MinWidth = 190 };
        buttons.Children.Add(SettingsUi.ActionButton("Manage Plan",
            () => AppHost.Forward(Frame, typeof(SubscriptionPage)), id: "OpenSubscription", true));
        // Stretches the single Manage Plan button to the stack's MinWidth of 190 with centred
        // text.
        foreach (var button in buttons.Children.OfType<Button>())
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }

        // The star column gives the details all leftover width, and the auto column fits the
        // buttons.
        var grid = new Grid { Padding = new Thickness(16, 14, 16, 14), ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(details);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return SettingsUi.Card(grid);
    }

    private UIElement CreditsCard(AccountOverview o)
    {
        var balanceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        balanceRow.Children.Add(SettingsUi.Value(o.CreditBalance, "CreditBalance"));
        balanceRow.Children.Add(SettingsUi.ActionButton("Refresh",
            () => Guard(Reload), id: "RefreshCredits", glyph: "\uE72C"));

        var rows = new System.Collections.Generic.List<UIElement>
        {
            SettingsUi.Row("\uE8C7", "Your credit", null, balanceRow, id: "CreditBalanceRow"),
        };
        // With no packs this placeholder row is the only pack row, since the AddRange below then
        // adds nothing.
        if (o.Credits.Count == 0)
        {
            rows.Add(SettingsUi.Row("\uE710", "Credit packs are not available right now", null, id: "NoPacks"));
        }
        // One row and Buy button per pack, with ids suffixed by PackId; an empty Minutes string
        // becomes a null subtitle so no empty line is drawn.
        rows.AddRange(o.Credits.Select(pack => SettingsUi.Row(
            "\uE710", pack.Label, pack.Minutes.Length > 0 ? pack.Minutes : null,
            SettingsUi.ActionButton("Buy", () => Guard(() => BuyAsync(pack)),
                id: "BuyCredits_" + pack.PackId),
            id: "Pack_" + pack.PackId)));

        var note = new TextBlock
        {
            Text = "Credits are separate from your subscription. They keep builds going once your usage for the period is used up. Top up whenever you need to.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            Margin = new Thickness(16, 10, 16, 12),
        };
        SettingsUi.Id(note, "CreditsNote");
        rows.Add(note);

        return SettingsUi.Card(rows.ToArray());
    }

    private async Task BuyAsync(CreditOption pack)
    {
        // The server starts the checkout and the returned URL opens in the default browser. The
        // balance is not updated here; the message below tells the user to press Refresh.
        var checkout = await _app.Api.StartCreditCheckoutAsync(pack.PackId);
        await Launcher.LaunchUriAsync(new Uri(checkout.CheckoutUrl));
        _message.Message = "Finish the purchase in your browser, then select Refresh here to see your credit.";
        _message.IsOpen = true;
    }

    /// <summary>
    /// Returns a completed task to fit Guard's Func&lt;Task&gt;, so Guard releases _busy at once
    /// while the actual load runs later through the AccountChanged handler.
    /// </summary>
    private Task Reload()
    {
        _loading = true;
        Render();
        // The reload depends on this page's handler, which is attached only between OnNavigatedTo
        // and OnNavigatedFrom.
        AppHost.NotifyAccountChanged();
        return Task.CompletedTask;
    }

    private UIElement Profile(AccountOverview o)
    {
        // Three columns: the avatar sized to content, the details taking the remaining width, and
        // the buttons sized to content.
        var grid = new Grid { Padding = new Thickness(16), ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = SettingsUi.Avatar(o.Initial, 56, "ProfileInitial");
        avatar.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(avatar);

        var details = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var email = new TextBlock
        {
            Text = o.Email,
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        };
        SettingsUi.Id(email, "ProfileEmail");
        details.Children.Add(email);
        details.Children.Add(StatusLine("Account status", o.AccountStatusLine,
            "AccountStatusValue"));
        if (o.StatusTitle.Length > 0)
        {
            var head = new TextBlock
            {
                Text = o.StatusTitle,
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            SettingsUi.Id(head, "ProfileStatus");
            details.Children.Add(head);
        }
        if (o.StatusText.Length > 0)
        {
            var state = new TextBlock
            {
                Text = o.StatusText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            };
            SettingsUi.Id(state, "ProfileStatusText");
            details.Children.Add(state);
        }
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var buttons = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // At most one button is added: ActionText takes precedence over Check Status, and when
        // neither applies the column stays empty.
        if (o.ActionText is { } action)
        {
            buttons.Children.Add(SettingsUi.ActionButton(action,
                () => Guard(() => AppHost.RunAccountActionAsync(o.Stage, XamlRoot, Frame)), id: "AccountAction", true));
        }
        else if (o.ShowCheckStatus)
        {
            buttons.Children.Add(SettingsUi.ActionButton("Check Status", () => Guard(Reload),
                id: "CheckStatus", glyph: "\uE72C"));
        }
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);

        // The profile is wrapped in its own Border using the card brushes rather than going
        // through SettingsUi.Card.
        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
            Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
        };
    }

    /// <summary>
    /// Draws a secondary-coloured label beside a bold value; only the value gets the automation id.
    /// </summary>
    private static UIElement StatusLine(string label, string value, string valueId)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
        });
        var status = new TextBlock { Text = value, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] };
        SettingsUi.Id(status, valueId);
        line.Children.Add(status);
        return line;
    }
}
