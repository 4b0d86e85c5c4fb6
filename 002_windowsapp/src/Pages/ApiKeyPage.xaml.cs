/*
 * Runs a four-step wizard (overview, IDs, private key, confirm) that fills an ApiKeyForm and
 * submits it. _step holds the current step. OnNext validates the form before advancing, and OnBack
 * steps back or leaves the page from the first step. Render rebuilds every visible part from _step
 * after each change. Key text arrives from a file picker, a drag-and-drop, or typing into the box,
 * and both file routes go through LoadP8Async. Async actions run through GuardAsync, which drops
 * overlapping calls and shows the listed exception types in the error bar.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velroria.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Velroria;

/// <summary>
/// Connect an App Store Connect API key — a stepped sub-page over the
/// <see cref="ApiKeyForm"/> core.
/// </summary>
public sealed partial class ApiKeyPage : Page
{
    private readonly AppServices _app = AppHost.Services;
    private readonly ApiKeyForm _form = new();
    private SetupStep _step = SetupStep.KeyOverview;
    /// <summary>
    /// _busy blocks overlapping guarded actions; _loadingKeyText silences the text-change handler
    /// while code writes loaded file text into the box.
    /// </summary>
    private bool _busy, _loadingKeyText;

    public ApiKeyPage()
    {
        InitializeComponent();
        AppHost.MakeCopyable(ErrorBar);
        AppHost.MakeSelectableOnLoad(this);
        TrustText.Text = "The provided credentials are used to compile your applications in accordance with Apple's signing and distribution processes. They are stored securely and used only in connection with the compilation tasks you submit. You may revoke them at any time through App Store Connect.";
        Render();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // An "edit" parameter retitles the page and starts at ID entry; Render runs again because
        // the constructor already rendered the default first step.
        if ((e.Parameter as string) == "edit") { PageTitle.Text = "Edit API Key"; _step = SetupStep.KeyIds; }
        Render();
    }

    private void OnLeave(object sender, RoutedEventArgs e) { if (Frame.CanGoBack) AppHost.GoBack(Frame); }

    private void Render()
    {
        int n = SetupFlow.PageNumber(_step);
        // For example, if PageNumber returns 2, the label reads "Step 2 of 4" followed by that
        // step's label.
        StepLabel.Text = $"Step {n} of 4  ·  {SetupFlow.Label(_step)}";
        StepProgress.Value = n;
        StepTitle.Text = _step switch
        {
            SetupStep.KeyOverview => "Generate an App Store Connect API key",
            SetupStep.KeyIds => "Enter your Issuer ID and Key ID",
            SetupStep.KeyPrivate => "Select your AuthKey file",
            _ => "Confirm and connect",
        };
        KeyOverviewPanel.Visibility = AppHost.Show(_step == SetupStep.KeyOverview);
        KeyIdsPanel.Visibility = AppHost.Show(_step == SetupStep.KeyIds);
        KeyPrivatePanel.Visibility = AppHost.Show(_step == SetupStep.KeyPrivate);
        KeyConnectPanel.Visibility = AppHost.Show(_step == SetupStep.KeyConnect);
        NextButton.Visibility = AppHost.Show(_step != SetupStep.KeyConnect);
        // The summary is rebuilt only on the confirm step, so it reflects the IDs and key as they
        // stand after the last validation.
        if (_step == SetupStep.KeyConnect) SummaryText.Text = Summary();
    }

    private string Summary()
    {
        string s = $"Key ID:  {_form.KeyId.Trim()}\nIssuer ID:  {_form.IssuerId.Trim()}\nPrivate key:  {_form.ImportedFileName ?? "pasted"}";
        string? mismatch = _form.KeyIdFileNameMismatch;
        // The mismatch is only a warning in the summary text; it does not block connecting.
        if (mismatch is not null) s += $"\n\nThe file name indicates the Key ID {mismatch}, but {_form.KeyId.Trim()} was entered. If this is unintended, go back and correct it.";
        return s;
    }

    private void ShowError(string? message) { ErrorBar.Message = message ?? ""; ErrorBar.IsOpen = !string.IsNullOrEmpty(message); }

    private async Task GuardAsync(Func<Task> action)
    {
        // A call made while another is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        try { ShowError(null); await action(); }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException) { ShowError(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Copies the raw box text; trimming happens only where the IDs are displayed.
    /// </summary>
    private void SyncIds() { _form.IssuerId = IssuerBox.Text; _form.KeyId = KeyIdBox.Text; }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        switch (_step)
        {
            case SetupStep.KeyOverview:
                _step = SetupStep.KeyIds;
                break;
            case SetupStep.KeyIds:
                // Sync before validating so ValidateIds checks what is currently typed.
                SyncIds();
                string? keyIdError = _form.ValidateIds();
                if (keyIdError is not null) { ShowError(keyIdError); return; }
                _step = SetupStep.KeyPrivate;
                break;
            case SetupStep.KeyPrivate:
                string? keyError = _form.ValidateKey();
                if (keyError is not null) { ShowError(keyError); return; }
                _step = SetupStep.KeyConnect;
                break;
        }
        Render();
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        switch (_step)
        {
            // On the first step, Back leaves the page and returns without calling Render.
            case SetupStep.KeyOverview: if (Frame.CanGoBack) AppHost.GoBack(Frame); return;
            case SetupStep.KeyIds: _step = SetupStep.KeyOverview; break;
            case SetupStep.KeyPrivate: _step = SetupStep.KeyIds; break;
            case SetupStep.KeyConnect: _step = SetupStep.KeyPrivate; break;
        }
        Render();
    }

    private void OnP8TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged arrives after the file's text is set (and with the box's own line
        // endings), so the same text is not a paste over the file.
        if (_loadingKeyText || P8Box.Text.ReplaceLineEndings() == _form.PrivateKeyText.ReplaceLineEndings()) return;
        _form.PrivateKeyText = P8Box.Text;
    }

    private async void OnPickP8(object sender, RoutedEventArgs e)
        => await GuardAsync(async () =>
        {
            // The "*" entry lets a file with any extension be chosen, not only .p8.
            var picker = new FileOpenPicker { FileTypeFilter = { ".p8", "*" } };
            // A picker in a desktop WinUI app needs an owner window handle before it can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowRef));
            StorageFile? file = await picker.PickSingleFileAsync();
            if (file is not null) await LoadP8Async(file.Path);
        });

    private void OnP8DragOver(object sender, DragEventArgs e) => e.AcceptedOperation = DataPackageOperation.Copy;

    private async void OnP8Drop(object sender, DragEventArgs e)
        => await GuardAsync(async () =>
        {
            // Drops without storage items are ignored, and only the first item is loaded, and only
            // when it is a file.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            if (items.FirstOrDefault() is StorageFile file) await LoadP8Async(file.Path);
        });

    private async Task LoadP8Async(string path)
    {
        // The form gets the currently typed IDs before the file is loaded.
        SyncIds();
        await _form.LoadFileAsync(path);
        // This flag and the equality check in OnP8TextChanged together keep this programmatic
        // write from overwriting the form's key text as if it were a paste.
        _loadingKeyText = true;
        P8Box.Text = _form.PrivateKeyText;
        _loadingKeyText = false;
        DropText.Text = "Selected: " + _form.ImportedFileName;
        string? error = _form.ValidateKey();
        // A validation error is shown, but the loaded text stays and the step does not change.
        if (error is not null) ShowError(error);
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
        => await GuardAsync(async () =>
        {
            ConnectButton.IsEnabled = false;
            ConnectRing.IsActive = true;
            try
            {
                await _form.SubmitAsync(_app.Api);
                if (Frame.CanGoBack) AppHost.GoBack(Frame);
            }
            finally { ConnectRing.IsActive = false; ConnectButton.IsEnabled = true; }
        });
}
