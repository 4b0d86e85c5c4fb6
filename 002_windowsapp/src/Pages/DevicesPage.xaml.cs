using System.Runtime.InteropServices;
using Velroria.Client;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Velroria;

/// <summary>
/// Where the iOS Developer's iPhone or iPad is found and made ready for
/// builds.
/// </summary>
///
/// <remarks>
/// The page asks <see cref="BuildService.GetDeviceSnapshotAsync"/> and shows
/// what it gets back, together with the iOS Devices registered with Apple.
/// </remarks>
public sealed partial class DevicesPage : Page
{
    private readonly AppServices _app = AppHost.Services;
    private readonly DashboardModel _model;
    // One mutating operation at a time on this page.
    private bool _busy;
    private readonly Action _onAccountChanged;
    private DashboardSnapshot _snap = DashboardSnapshot.SignedOut();
    private IReadOnlyList<ConnectedDevice> _connected = Array.Empty<ConnectedDevice>();
    private DeviceSnapshot _devices = new(false, Array.Empty<ConnectedDevice>(), null, false);
    // Read once per connected device and then kept.
    private string? _developerModeUdid;
    private bool? _developerMode;
    private string? _iosVersion;
    private DateTimeOffset _developerModeAsked;
    private DateTimeOffset? _checkedAt;
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(3) };
    private IReadOnlyList<Contracts.DeviceDto>? _registered;

    public DevicesPage()
    {
        InitializeComponent();
        AppHost.MakeCopyable(ErrorBar);
        AppHost.MakeSelectableOnLoad(this);
        _model = new DashboardModel(_app);
        // Runs through GuardAsync, so an account change that arrives while the page is busy is
        // dropped, not queued.
        _onAccountChanged = () => DispatcherQueue.TryEnqueue(async () => await GuardAsync(LoadAsync));
        _watch.Tick += async (_, _) =>
        {
            // While an operation of the page is running, the timer skips
            // this round rather than scanning inside it.
            if (_busy) return;
            // The tick holds _busy during the scan, so button actions in GuardAsync are refused
            // until it ends.
            _busy = true;
            try { await ScanAsync(); }
            finally { _busy = false; }
            Render();
        };
        // Stops the timer even when the page unloads without a navigation away.
        Unloaded += (_, _) => _watch.Stop();
        Render();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppHost.AccountChanged += _onAccountChanged;
        _watch.Start();
        await GuardAsync(LoadAsync);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        AppHost.AccountChanged -= _onAccountChanged;
        _watch.Stop();
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        // The snapshot comes first, because LoadRegisteredAsync reads _snap to decide whether to
        // fetch the list.
        _snap = await _model.LoadAsync();
        await ScanAsync();
        await LoadRegisteredAsync();
        Render();
    }

    /// <summary>
    /// Both data sources, refreshed together. <c>force</c> rereads the
    /// developer-mode answer from the device; otherwise it is read once per
    /// connection and reread only when the connection changes.
    /// </summary>
    private async Task ScanAsync(bool force = false)
    {
        // Reading the connected devices needs no membership, so this page
        // has no gate of its own.
        try
        {
            _devices = await _app.Builds.GetDeviceSnapshotAsync();
        }
        catch (DeliveryException)
        {
            // A delivery failure is shown as nothing connected, not as an error.
            _devices = new DeviceSnapshot(false, Array.Empty<ConnectedDevice>(), null, false);
        }

        _connected = _devices.Devices;
        _checkedAt = DateTimeOffset.Now;
        await ReadDeveloperModeAsync(force);
    }

    /// <summary>
    /// Reads whether the connected iPhone has Developer Mode on, unless it
    /// already knows for this device.
    /// </summary>
    private async Task ReadDeveloperModeAsync(bool force)
    {
        // Only the first connected device is asked about Developer Mode.
        var udid = _connected.FirstOrDefault()?.Udid;
        // No device: nothing to know and nothing to assume.
        if (udid is null)
        {
            _developerModeUdid = null;
            _developerMode = null;
            _iosVersion = null;
            return;
        }

        // The same device: the answer is not expected to have changed, so it
        // is the answer remembered.
        if (!force && udid == _developerModeUdid)
        {
            return;
        }

        _developerModeUdid = udid;
        _developerMode = null;
        _iosVersion = null;
        _developerModeAsked = DateTimeOffset.UtcNow;

        // The version decides whether Developer Mode is needed at all, so it
        // is read first.
        _iosVersion = (await _app.Builds.GetIosVersionAsync(udid))?.ProductVersion;
        if (!DeveloperModeRule.Applies(_iosVersion))
        {
            _developerMode = null;
            return;
        }

        var status = await _app.Builds.GetDeveloperModeAsync(udid);

        // An answer that took thirty seconds is a timeout, not the mode's
        // answer. Any other answer is the mode's.
        _developerMode = status is null || status.Value.WaitedSeconds >= 29 ? null : status.Value.DeveloperMode;
    }

    private void RenderSteps(DeviceSetupState state)
    {
        var installed = AppleSoftware.IsInstalled();
        var registered = IsRegistered;
        // Only a Done of true shows the check; false and null look the same.
        var steps = new (string Text, bool? Done)[]
        {
            ("Install Apple Devices from the Microsoft Store.", _devices.ServiceRunning || installed == true),
            ("Connect your iOS Device with a USB cable and unlock it.", _connected.Count > 0),
            ("Select Trust on the iOS Device and enter its passcode.", _connected.Any(c => c.Trusted)),
            (DeveloperModeRule.Applies(_iosVersion)
                ? "Turn on Developer Mode in Settings > Privacy & Security, then restart the iOS Device."
                : "Developer Mode is not needed on iOS " + _iosVersion + ".",
                _developerMode),
            ("Select Register with Apple. A build only installs on registered iOS Devices.", registered),
        };
        SetupSteps.Children.Clear();
        foreach (var step in steps)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new FontIcon
            {
                Glyph = step.Done == true ? "\uE73E" : "\uEA3A",
                FontSize = 16,
                Foreground = AppHost.ThemedBrush(step.Done == true
                    ? "SystemFillColorSuccessBrush" : "TextFillColorTertiaryBrush"),
            });
            row.Children.Add(new TextBlock { Text = step.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
            SetupSteps.Children.Add(row);
        }
    }

    /// <summary>
    /// True when a connected iOS Device is in the list registered with Apple.
    /// </summary>
    private bool IsRegistered => _registered is not null
        && _connected.Any(c => _registered.Any(r => r.Udid.Equals(c.Udid, StringComparison.OrdinalIgnoreCase)));

    private async Task LoadRegisteredAsync()
    {
        _registered = null;
        // The list is fetched only for a Ready account with an API key; otherwise it stays null.
        if (SetupFlow.Stage(_snap) != AccountStage.Ready || !_snap.HasApiKey)
        {
            return;
        }

        try
        {
            _registered = await _app.Api.GetDevicesAsync();
        }
        catch (VelroriaApiException)
        {
            // The list stays unavailable until the next refresh.
        }
    }

    private static void Fill(StackPanel panel, IEnumerable<string> lines)
    {
        panel.Children.Clear();
        foreach (var line in lines)
        {
            panel.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
        }
    }

    private void Render()
    {
        var ready = SetupFlow.Stage(_snap) == AccountStage.Ready && _snap.HasApiKey;
        var state = DeviceSetup.Describe(_devices, AppleSoftware.IsInstalled());
        StatusTitle.Text = state.Title;
        StatusIcon.Glyph = state.IsReady ? "\uE73E" : "\uE7BA";
        StatusIcon.Foreground = AppHost.ThemedBrush(
            state.IsReady ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush");

        RenderSteps(state);
        // Local time, for example "Checked 3:07:42 PM". Empty before the first scan.
        CheckedText.Text = _checkedAt is { } d ? $"Checked {d:h:mm:ss tt}" : "";
        ConnectedText.Text = state.Text;
        ConnectedText.Visibility = AppHost.Show(state.Text.Length > 0);
        StoreButton.Visibility = AppHost.Show(state.OfferStore);

        Fill(ConnectedList, _connected.Select(d => d.Trusted
            ? d.Name
            : $"{d.Name}  (waiting for Trust)"));
        // Registering needs the membership and the key the whole product
        // needs, so the button is off rather than absent when they are
        // missing. A build only installs on a connected device, so the
        // button is off with no device connected and gone once this device
        // is registered.
        RegisterButton.IsEnabled = ready && _connected.Count > 0 && !_busy;
        RegisterButton.Visibility = AppHost.Show(!IsRegistered);
        RegisterNote.Text = !ready
            ? "Remote builds and the App Store Connect features require an approved membership and an App Store Connect API key."
            : IsRegistered
                ? "This iOS Device is registered with Apple."
                : "";
        RegisterNote.Visibility = AppHost.Show(RegisterNote.Text.Length > 0);

        RegisteredText.Text = !ready
            ? "Remote builds and the App Store Connect features require an approved membership and an App Store Connect API key."
            : _registered is null
                ? "The list is unavailable right now."
                : _registered.Count == 0 ? "No devices registered yet." : "";
        RegisteredText.Visibility = AppHost.Show(RegisteredText.Text.Length > 0);
        Fill(RegisteredList, (_registered ?? Array.Empty<Contracts.DeviceDto>())
            .Select(d => $"{d.Name}  ({d.Status})"));
    }

    private async void OnRescan(object sender, RoutedEventArgs e)
    {
        await GuardAsync(async () =>
        {
            ScanRing.Visibility = Visibility.Visible;
            ScanRing.IsActive = true;
            try
            {
                // The page watches for a change of device, not of software.
                // Installing Apple Devices while the page is open would
                // otherwise go on reading "not installed" from memory for
                // up to thirty seconds.
                AppleSoftware.Forget();
                await ScanAsync(force: true);
                await LoadRegisteredAsync();
                // Keeps the ring on screen briefly so a fast rescan still shows that something
                // happened.
                await Task.Delay(400);
            }
            finally
            {
                ScanRing.IsActive = false;
                ScanRing.Visibility = Visibility.Collapsed;
            }

            Render();
        });
    }

    private async void OnGetAppleDevices(object sender, RoutedEventArgs e)
    {
        await AppleSoftware.OpenStoreAsync();
        // Whatever the Store lets the Developer go on to do, the page must
        // not keep calling this one "not installed" for thirty seconds while
        // they are doing it.
        AppleSoftware.Forget();
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        await GuardAsync(async () =>
        {
            RegisterRing.IsActive = true;
            try
            {
                var registered = await _app.Builds.RegisterConnectedDeviceAsync();
                ShowMessage($"{registered.Name} is registered. Your next build will include it.");
                // Refreshing the list makes IsRegistered true, so the next Render hides the button
                // and shows the registered note.
                await LoadRegisteredAsync();
            }
            finally
            {
                RegisterRing.IsActive = false;
            }

            Render();
        });
    }

    private void ShowError(string? message)
    {
        ErrorBar.Message = message ?? "";
        ErrorBar.IsOpen = !string.IsNullOrEmpty(message);
    }

    private void ShowMessage(string? message)
    {
        MessageBar.Message = message ?? "";
        MessageBar.IsOpen = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Shared with the account handler and blocked by the timer tick through _busy.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            ShowError(null);
            await action();
        }
        catch (Exception ex) when (ex is VelroriaApiException or DeliveryException or
                                        HttpRequestException or IOException or InvalidOperationException)
        {
            // The exception is shown rather than escaping the dispatcher and
            // shutting the process down.
            ShowError(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }
}
