using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velroria.Client;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace Velroria;

/// <summary>
/// App shell: a fixed title bar (no chrome collapse), a collapsible left
/// sidebar, and a content frame. Account sign-in is a dialog opened
/// from the sidebar.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly AppServices _app = AppHost.Services;
    private DashboardSnapshot _snap = DashboardSnapshot.SignedOut();
    private readonly DashboardModel _model;
    /// <summary>
    /// Ticks every five seconds, but the handler does nothing while an action is busy or while
    /// SetupFlow says the current stage needs no polling.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _busy;
    private bool _collapsed;

    public MainWindow()
    {
        InitializeComponent();
        _model = new DashboardModel(_app);
        // The window content extends into the fixed custom title bar; the bar's
        // drag region lets the user move the window and hosts the interactive
        // content (the app mark). There is no collapse — the title bar and the
        // sidebar are always visible.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // Apply the Light/Dark choice before the first frame so the chrome
        // and title-bar geometry are built for it; re-skin live afterwards.
        if (Content is FrameworkElement rootShell) AppHost.ApplyTheme(rootShell);
        ApplyChrome();
        // Theme changes are queued onto this window's dispatcher, so the title-bar buttons are
        // restyled on its UI thread.
        AppHost.ThemeChanged += () => DispatcherQueue.TryEnqueue(ApplyChrome);
        // Explicit .ico so the title-bar and taskbar always show the app mark,
        // even when the loose-exe copies MSBuild skips don't carry the manifest.
        AppWindow.SetIcon("Assets/AppIcon.ico");
        AppWindow.Resize(new(1360, 880));
        RootFrame.Navigated += OnNavigated;

        AppHost.AccountChanged += async () =>
        {
            try { await RefreshAsync(); } catch { /* errors render in-page */ }
        };

        RenderAccount();
        // The default view is Projects.
        AppHost.Swap(RootFrame, typeof(MainPage));
        _poll.Tick += async (_, _) =>
        {
            if (_busy || !SetupFlow.ShouldPoll(SetupFlow.Stage(_snap))) return;
            try { await RefreshAsync(); } catch { }
        };
        _poll.Start();
        // The first load is not awaited. Until it completes, the sidebar shows the signed-out
        // state from DashboardSnapshot.SignedOut().
        _ = RefreshAsync();
    }

    private XamlRoot? Root => (Content as FrameworkElement)?.XamlRoot;

    /// <summary>
    /// Restyles the native title-bar buttons for the active Light/Dark theme,
    /// setting the caption colours explicitly so the glyphs stay readable.
    /// </summary>
    private void ApplyChrome()
    {
        AppWindowTitleBar tb = AppWindow.TitleBar;
        bool light = AppHost.IsLight;
        Color fg = light ? Colors.Black : Colors.White;
        // The inactive caption is noticeably dimmer than the resting one, so it
        // is pulled further towards the background rather than a fixed alpha
        // dimming.
        Color inactive = light
            ? Color.FromArgb(0xFF, 0x80, 0x80, 0x80)
            : Color.FromArgb(0xFF, 0x9A, 0x9A, 0x9A);
        tb.ButtonBackgroundColor = Colors.Transparent;
        tb.ButtonInactiveBackgroundColor = Colors.Transparent;
        tb.ButtonForegroundColor = fg;
        tb.ButtonHoverForegroundColor = fg;
        tb.ButtonPressedForegroundColor = fg;
        tb.ButtonInactiveForegroundColor = inactive;
        // An alpha of 0x1A is about 10% of the caption colour for hover, and 0x33 about 20% for
        // pressed, so both read on Light and Dark.
        tb.ButtonHoverBackgroundColor = Color.FromArgb(0x1A, fg.R, fg.G, fg.B);
        tb.ButtonPressedBackgroundColor = Color.FromArgb(0x33, fg.R, fg.G, fg.B);
    }

    private void OnNavProjects(object sender, RoutedEventArgs e) => Go(typeof(MainPage));
    private void OnNavDevices(object sender, RoutedEventArgs e) => Go(typeof(DevicesPage));

    /// <summary>The profile menu's Account entry opens the Account page.</summary>
    private void OnOpenAccount(object sender, RoutedEventArgs e) => Go(typeof(AccountPage));

    /// <summary>
    /// Preferences entry point (the gear). Settings stays signed-out available —
    /// it holds no account data, so nothing is gated.
    /// </summary>
    private void OnOpenSettings(object sender, RoutedEventArgs e) => Go(typeof(SettingsPage));

    // Sidebar navigation: Projects is the default/home page and the Devices
    // tab sits beside it. Re-selecting Projects resets it to its landing state.
    private void Go(Type page)
    {
        // MainPage is swapped in again even when it is already showing, which resets it to its
        // landing state.
        if (RootFrame.CurrentSourcePageType != page || page == typeof(MainPage))
            AppHost.Swap(RootFrame, page);
        // A sidebar destination is a place, not a step in a history — don't
        // let the ever-growing backstack park old pages.
        RootFrame.BackStack.Clear();
    }

    /// <summary>
    /// Highlights the sidebar destination for the current page — the selection
    /// indicator lives on the destination, not managed as a stateful toggle.
    /// </summary>
    private void OnNavigated(object sender, NavigationEventArgs e)
    {
        bool onDevices = e.SourcePageType == typeof(DevicesPage);
        // ProjectPage is reached from Projects, so it keeps the Projects entry highlighted.
        bool onProjects = e.SourcePageType == typeof(MainPage)
            || e.SourcePageType == typeof(ProjectPage);
        Mark(NavProjects, NavProjectsMark, onProjects);
        Mark(NavDevices, NavDevicesMark, onDevices);
    }

    private static void Mark(Button button, UIElement bar, bool current)
    {
        Color accent = (Color)Application.Current.Resources["SystemAccentColor"];
        // An alpha of 0x33 tints the current entry with about 20% of the system accent.
        button.Background = current
            ? new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B))
            : new SolidColorBrush(Colors.Transparent);
        bar.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToggleNav(object sender, RoutedEventArgs e)
        => SetCollapsed(!_collapsed);

    private void SetCollapsed(bool collapsed)
    {
        _collapsed = collapsed;
        // 60 leaves room for icons only; 224 also fits the labels hidden below.
        SidebarColumn.Width = new GridLength(collapsed ? 60 : 224);

        Visibility labels = AppHost.Show(!collapsed);
        NavDevicesLabel.Visibility = NavProjectsLabel.Visibility = labels;
        SignInLabel.Visibility = SignedOutSettingsLabel.Visibility = AccountLabel.Visibility = labels;

        string verb = collapsed ? "Expand Menu" : "Collapse Menu";
        AutomationProperties.SetName(NavToggle, verb);
        ToolTipService.SetToolTip(NavToggle, verb);
    }

    private async Task RefreshAsync()
    {
        _snap = await _model.LoadAsync();
        RenderAccount();
    }

    private void RenderAccount()
    {
        DashboardSnapshot snap = _snap;

        // Sign-in and the signed-out Settings button show only when signed out; the account button
        // shows only when signed in.
        SignInOpenButton.Visibility = AppHost.Show(!snap.SignedIn);
        SignedOutSettingsButton.Visibility = AppHost.Show(!snap.SignedIn);
        AccountButton.Visibility = AppHost.Show(snap.SignedIn);

        // Account labels are left untouched when signed out, since the account button is hidden.
        if (!snap.SignedIn) return;

        AccountLabel.Text = snap.Email ?? "Account";
        AutomationProperties.SetName(AccountButton, snap.Email ?? "Account");
        // The avatar shows the first character of the trimmed email, upper-cased, so leading
        // spaces are skipped. A blank or missing email shows "?".
        AccountInitial.Text = string.IsNullOrWhiteSpace(snap.Email)
            ? "?"
            : snap.Email.Trim()[..1].ToUpperInvariant();
        ToolTipService.SetToolTip(AccountButton, snap.Email ?? "Account");
    }

    /// <summary>
    /// The only place that opens the sign-in dialog. The sidebar deliberately
    /// carries just a "Sign in" affordance for the signed-out state — no
    /// hint card, banner, or "Open setup" CTA, since the button alone says
    /// enough and the dialog explains itself once opened.
    /// </summary>
    private async void OnOpenSignIn(object sender, RoutedEventArgs e)
    {
        if (Root is { } root) await AppHost.ShowSignInDialogAsync(root);
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
        => await Guard(async () =>
        {
            AppHost.SignOut();
            // Refreshing before leaving the page switches the sidebar to its signed-out buttons
            // first.
            await RefreshAsync();
            // An account page isn't meaningful once signed out — return Home.
            if (RootFrame.CurrentSourcePageType == typeof(AccountPage)
                || RootFrame.CurrentSourcePageType == typeof(SubscriptionPage))
                Go(typeof(MainPage));
        });

    private async Task Guard(Func<Task> action)
    {
        // Re-entrant calls are dropped while one runs, and the poll tick also skips while _busy is
        // set.
        if (_busy) return;
        _busy = true;
        // Only the listed exception types are swallowed. Anything else propagates to the caller.
        try { await action(); }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException or System.IO.IOException or InvalidOperationException)
        {
            // Errors are surfaced where the action happens (dialog or page) —
            // the poll refresh must never throw on a transient failure.
        }
        finally { _busy = false; }
    }
}
