/*
 * Builds the settings page in code every time `Render` runs, from a dashboard snapshot that is
 * loaded on navigation and reloaded when the account changes. A theme change only redraws and does
 * not reload. Both event handlers are attached when the page is navigated to and detached when it
 * is navigated away from, and each one marshals its work back to the UI thread through
 * `DispatcherQueue`.
 */
using Velroria.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace Velroria;

/// <summary>
/// Shows the account's settings and reloads them whenever the account or the theme changes.
/// </summary>
public sealed partial class SettingsPage : Page
{
    private readonly AppServices _app = AppHost.Services;
    /// <summary>
    /// Starts as a signed-out snapshot so the constructor's first `Render` has something to read.
    /// </summary>
    private DashboardSnapshot _snap = DashboardSnapshot.SignedOut(null);
    /// <summary>
    /// Stays false until the first load finishes. While it is false, the API key section is hidden
    /// even if a snapshot says otherwise.
    /// </summary>
    private bool _checked;
    private readonly Action _onAccountChanged;

    public SettingsPage()
    {
        InitializeComponent();
        AppHost.MakeSelectableOnLoad(this);
        // Kept in a field so that `OnNavigatedFrom` removes the same delegate instance it added. A
        // new lambda would not match.
        _onAccountChanged = () => DispatcherQueue.TryEnqueue(async () => await LoadAsync());
        // This first draw shows only the theme and About sections, until `LoadAsync` completes.
        Render();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppHost.AccountChanged += _onAccountChanged;
        AppHost.ThemeChanged += OnThemeChanged;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        AppHost.AccountChanged -= _onAccountChanged;
        AppHost.ThemeChanged -= OnThemeChanged;
        base.OnNavigatedFrom(e);
    }

    private void OnThemeChanged() => DispatcherQueue.TryEnqueue(Render);

    private async Task LoadAsync()
    {
        // An API or network failure is shown as signed out rather than as an error. Other
        // exceptions are not caught.
        try { _snap = await new DashboardModel(_app).LoadAsync(); }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException) { _snap = DashboardSnapshot.SignedOut(null); }
        // Set after a failure too, so the page counts as checked even when the load fell back to
        // signed out.
        _checked = true;
        Render();
    }

    /// <summary>
    /// The theme, the App Store Connect API key once the account is known to have one, and
    /// About. Nothing else needs an account, so the page works signed out.
    /// </summary>
    private void Render()
    {
        SettingsUi.Reset(Body);
        Body.Children.Add(SettingsUi.Header("Settings", null, null, "SettingsTitle"));

        var theme = new ComboBox { ItemsSource = ClientConfig.Themes, MinWidth = 160 };
        // If the current theme is not in `ClientConfig.Themes`, `IndexOf` returns -1 and the box
        // shows no selection.
        theme.SelectedIndex = Array.IndexOf(ClientConfig.Themes, AppHost.CurrentTheme);
        SettingsUi.Id(theme, "ThemeBox");
        theme.SelectionChanged += (_, _) =>
        {
            // The comparison skips `SetTheme` when the chosen name already equals the current
            // theme.
            if (theme.SelectedItem is string name && name != AppHost.CurrentTheme) AppHost.SetTheme(name);
        };
        Body.Children.Add(SettingsUi.Section("Appearance", "AppearanceSection"));
        Body.Children.Add(SettingsUi.Card(
            SettingsUi.Row("\uE790", "Theme", "Light, Dark, or the same as Windows (System).", theme, "ThemeTitle")));

        // All three conditions must hold: loading has finished, the user is signed in, and the
        // account has a key.
        if (_checked && _snap.SignedIn && _snap.HasApiKey)
        {
            Body.Children.Add(SettingsUi.Section("App Store Connect", "AppStoreConnectSection"));
            Body.Children.Add(SettingsUi.Card(
                SettingsUi.NavRow("\uE8D7", "Edit API Key", "Change the key Velroria signs and uploads your builds with.", null,
                    () => AppHost.Forward(Frame, typeof(ApiKeyPage), "edit"), "EditApiKey")));
        }

        Body.Children.Add(SettingsUi.Section("About", "AboutSection"));
        Body.Children.Add(SettingsUi.Card(
            SettingsUi.NavRow("\uE946", "About Velroria", "Version " + AboutPage.Version, null,
                () => AppHost.Forward(Frame, typeof(AboutPage)), "OpenAbout")));
    }
}
