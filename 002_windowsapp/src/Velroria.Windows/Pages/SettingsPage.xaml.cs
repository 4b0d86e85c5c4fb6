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
    private DashboardSnapshot _snap = DashboardSnapshot.SignedOut(null);
    private bool _checked;
    private readonly Action _onAccountChanged;

    public SettingsPage()
    {
        InitializeComponent();
        AppHost.MakeSelectableOnLoad(this);
        _onAccountChanged = () => DispatcherQueue.TryEnqueue(async () => await LoadAsync());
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
        try { _snap = await new DashboardModel(_app).LoadAsync(); }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException) { _snap = DashboardSnapshot.SignedOut(null); }
        _checked = true;
        Render();
    }
}
