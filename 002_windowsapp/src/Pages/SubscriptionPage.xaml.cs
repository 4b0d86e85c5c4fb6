using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace Velroria;

/// <summary>
/// Changing and cancelling the plan, on its own page.
/// </summary>
public sealed partial class SubscriptionPage : Page
{
    private readonly AppServices _app = AppHost.Services;
    private AccountOverview? _overview;

    // Reads true until the first load has finished — a missing overview then genuinely
    // means "could not load", which must not read as a broken plan state.
    private bool _loading = true;
    private bool _busy;
    private readonly InfoBar _error = SettingsUi.Bar(InfoBarSeverity.Error, "ErrorText");
    private readonly InfoBar _message = SettingsUi.Bar(InfoBarSeverity.Success, "MessageText");

    // Refreshes this page when the account is changed. See `AppHost.AccountChanged`.
    private readonly System.Action _onAccountChanged;

    public SubscriptionPage()
    {
        InitializeComponent();

        // Make the error message copiable.
        AppHost.MakeCopyable(_error);
        AppHost.MakeSelectableOnLoad(this);

        _onAccountChanged = () => DispatcherQueue.TryEnqueue(async () => await LoadAsync());
        Render();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppHost.AccountChanged += _onAccountChanged;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        AppHost.AccountChanged -= _onAccountChanged;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        try
        {
            var snapshot = await new DashboardModel(_app).LoadAsync();
            // The overview is a second call, so a failure here is shown on this page.
            _overview = snapshot.SignedIn && snapshot.Status is not null
                ? await AccountModel.LoadAsync(_app, snapshot)
                : null;
            // A successful reload closes an error left over from a previous attempt.
            _error.IsOpen = false;
        }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            _overview = null;
            _error.Message = ex.Message;
            _error.IsOpen = true;
        }

        // This is cleared on both paths. From here on, a null overview shows the "not available"
        // note instead of "Loading".
        _loading = false;
        Render();
    }

    /// <summary>
    /// Buttons call this without awaiting it. While one action runs, _busy makes further clicks
    /// return at once. Only API and HTTP errors are caught; any other exception is left uncaught
    /// here.
    /// </summary>
    private async void Guard(System.Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        // Both bars close first, so an earlier outcome never stays next to a new one.
        try { _error.IsOpen = false; _message.IsOpen = false; await action(); }
        catch (VelroriaApiException ex) { _error.Message = ex.Message; _error.IsOpen = true; }
        catch (HttpRequestException) { _error.Message = AppHost.UnreachableMessage; _error.IsOpen = true; }
        finally { _busy = false; }
    }

    private void Render()
    {
        SettingsUi.Reset(Body);
        Body.Children.Add(SettingsUi.Header("Manage Plan", "Pick the plan that fits how you build.",
            back: () => AppHost.GoBack(Frame), titleId: "SubscriptionTitle"));
        Body.Children.Add(_error);
        Body.Children.Add(_message);

        // Nothing back from the builder yet — the plans have to come from there, never from
        // a list hard-coded here.
        if (_loading)
        {
            Body.Children.Add(SettingsUi.Note("Loading the plans..."));
            return;
        }
        if (_overview is not { } o)
        {
            Body.Children.Add(SettingsUi.Note(
                "The plans are not available right now. Sign in, or check your internet connection."));
            return;
        }

        // Basic is not something paid for, and not offered by the builder; it is always
        // listed first, ahead of the plans that are.
        var tiles = new List<PlanOption> { AccountModel.BasicPlan };
        tiles.AddRange(o.Plans);
        if (tiles.Count > 0)
        {
            Body.Children.Add(PlanTiles(o, tiles));
        }
        Body.Children.Add(State(o, tiles));
    }

    // -- The plans ------------------------------------------------------------

    private string? _planKey;

    /// <summary>
    /// The key of the plan the account is on. Basic's key is "" — "not on any plan" rather
    /// than a key of its own.
    /// </summary>
    private static string CurrentPlanKey(AccountOverview o) =>
        o.CurrentPlanKey ?? "";

    private UIElement PlanTiles(AccountOverview o, IReadOnlyList<PlanOption> tiles)
    {
        var list = new StackPanel { Spacing = 8 };

        // Remember the earlier choice while it still points at a plan in the list; otherwise
        // open on the plan the account is already on.
        var remembers = tiles.Any(p => p.Key == _planKey);
        // _planKey is null on the first render, so unless a plan's key is null, no tile matches
        // and the current plan is picked. A choice whose plan has dropped out after a reload also
        // falls back here.
        if (!remembers) _planKey = CurrentPlanKey(o);

        foreach (var plan in tiles)
        {
            var radio = new RadioButton { GroupName = "plan", IsChecked = plan.Key == _planKey,
                MinWidth = 0, Padding = new Thickness(8, 0, 0, 0) };
            // The handler is attached after IsChecked is set, so building a checked tile does not
            // call Render again. Checking a tile re-renders so the border and the Confirm button
            // follow the choice.
            radio.Checked += (_, _) => { _planKey = plan.Key; Render(); };
            // Basic's empty key becomes "basic", so its id reads Plan_basic rather than Plan_.
            SettingsUi.Id(radio, "Plan_" + (plan.Key.Length > 0 ? plan.Key : "basic"));
            // The tile's name is the plan's name, so a screen reader announces the plan rather
            // than an empty radio — the `Plan_<key>` id alone does not name it.
            radio.SetValue(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, plan.Name);

            var head = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
            nameRow.Children.Add(new TextBlock { Text = plan.Name, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            // CurrentPlanKey maps a null key to "", so an account on no plan sees Basic marked as
            // current.
            if (plan.Key == CurrentPlanKey(o))
            {
                var current = new TextBlock { Text = "Current plan", VerticalAlignment = VerticalAlignment.Center,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") };
                SettingsUi.Id(current, "CurrentPlan_" + (plan.Key.Length > 0 ? plan.Key : "basic"));
                nameRow.Children.Add(current);
            }
            head.Children.Add(nameRow);

            // Basic is free and has no price — nothing to right-align then.
            if (plan.Price.Length > 0)
            {
                var price = new TextBlock { Text = plan.Price, HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") };
                Grid.SetColumn(price, 1);
                head.Children.Add(price);
            }

            var inner = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
            inner.Children.Add(head);
            if (plan.Summary.Length > 0)
                inner.Children.Add(new TextBlock { Text = plan.Summary, TextWrapping = TextWrapping.Wrap,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") });
            foreach (var feature in plan.Features)
                inner.Children.Add(new TextBlock { Text = "•  " + feature, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 0, 0, 0) });

            // The whole tile is the radio's content, so clicking anywhere on it picks the plan.
            radio.HorizontalAlignment = HorizontalAlignment.Stretch;
            radio.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            radio.Content = inner;

            list.Children.Add(new Border
            {
                Child = radio,
                Padding = new Thickness(16, 14, 16, 14),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = plan.Key == _planKey ? SettingsUi.Res("BrandBrush") : SettingsUi.Res("CardStrokeColorDefaultBrush"),
                Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
            });
        }

        return list;
    }

    // -- State ----------------------------------------------------------------

    private UIElement State(AccountOverview o, IReadOnlyList<PlanOption> tiles)
    {
        // This is null when _planKey matches no tile. That case counts as "same" below, so Confirm
        // stays disabled.
        var chosen = tiles.FirstOrDefault(p => p.Key == _planKey);

        // Only an active subscription has anything to manage here.
        if (o.State != SubscriptionState.Subscribed)
            return SettingsUi.Card(SettingsUi.Row("\uE7BA", "Nothing to manage right now", null, null, "SubscriptionStatus"));

        // A plan that is not being paid for yet: offer to add the card rather than any plan change.
        if (o.HasPlan && !o.IsPaying)
        {
            var addCard = SettingsUi.ActionButton("Add Payment Details", () => Guard(AppHost.SubscribeNowAsync), "AddPaymentDetails");
            return SettingsUi.Card(SettingsUi.Row(
                "\uE8D7",
                $"Add a card to keep {o.PlanName}",
                o.NoteLine ?? (o.PlanPrice.Length > 0 ? o.PlanPrice : null),
                addCard, "SubscriptionStatus"));
        }

        var same = (chosen is null) || chosen.Key == CurrentPlanKey(o);

        // The button is enabled only when not "same", which requires chosen to be non-null, so the
        // null-forgiving use holds when it can be clicked.
        var action = SettingsUi.ActionButton("Confirm", () => Guard(() => ConfirmAsync(chosen!)), "ChangePlanButton");
        action.IsEnabled = !same;

        var panel = SettingsUi.Card(SettingsUi.Row(
            "\uE8AB",
            same
                ? "This is your current plan"
                : $"Switch to {chosen!.Name}",
            same
                ? "Choose another plan above to change."
                : "Your build minutes per session change to match.",
            action, "SubscriptionStatus"));

        return Stack(panel, BillingActions(o));
    }

    // "Cancel Subscription" is available only while the plan is actually being paid for.
    private UIElement BillingActions(AccountOverview o)
    {
        var billing = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        billing.Children.Add(SettingsUi.ActionButton("Manage Payment Methods",
            () => Guard(ManagePaymentMethodsAsync), "ManagePaymentMethods", accent: false));
        var cancel = SettingsUi.ActionButton("Cancel Subscription",
            () => Guard(CancelSubscriptionAsync), "CancelSubscriptionButton", accent: false);
        cancel.IsEnabled = o.IsPaying;
        billing.Children.Add(cancel);

        return billing;
    }

    private static UIElement Stack(params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 8 };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    private async Task ConfirmAsync(PlanOption plan)
    {
        // Basic is sent as null, the same value CancelSubscriptionAsync sends.
        var change = await _app.Api.ChangePlanAsync(plan.Key.Length > 0 ? plan.Key : null);
        if (change.RedirectUrl is { } url)
        {
            // The change has to be finished in the browser.
            await Launcher.LaunchUriAsync(new Uri(url));
            _message.Message = "Finish this in your browser. It can take a moment to show up here afterwards.";
            _message.IsOpen = true;
        }
        else
        {
            // Without a redirect the change has already happened. Other pages are told to reload
            // before leaving this one.
            AppHost.NotifyAccountChanged();
            AppHost.GoBack(Frame);
        }
    }

    private async Task CancelSubscriptionAsync()
    {
        // Cancelling is a plan change to no plan. Without a redirect the page stays open and
        // reloads through AccountChanged.
        var result = await _app.Api.ChangePlanAsync(null);
        if (result.RedirectUrl is { } url)
        {
            await Launcher.LaunchUriAsync(new Uri(url));
            _message.Message = "Finish cancelling in your browser. It can take a moment to show up here afterwards.";
            _message.IsOpen = true;
        }
        else
        {
            AppHost.NotifyAccountChanged();
        }
    }

    private async Task ManagePaymentMethodsAsync()
    {
        var portal = await _app.Api.ManagePaymentMethodsAsync();
        await Launcher.LaunchUriAsync(new Uri(portal.Url));
        _message.Message = "Manage your saved card in your browser.";
        _message.IsOpen = true;
    }
}
