using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using Velroria.Client;
using Velroria.Contracts;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Velroria;

public sealed partial class ProjectPage : Page
{
    private bool _analyticsLoaded;
    private bool _analyticsFailed;
    private bool _analyticsBusy;
    private DateTimeOffset _analyticsAt;
    private ComboBox? _rangeBox;
    private const double ChartHeight = 130;
    private const double KpiValueLine = 36;
    private Shimmer? _shimmer;
    private bool _snapLoaded;
    private bool _skelAnalytics;
    private bool _skelSubmission;
    private const double BodyLine = 20;
    private const double CaptionLine = 16;
    private AscOverviewDto? _asc;
    private string? _ascError;
    private bool _ascBusy;
    private bool _ascLoaded;
    private DateTimeOffset _ascAt;
    private string? _ascAppId;

    private readonly DashboardModel _model;
    private readonly Action _onAccountChanged;
    private ProjectEntry? _project;
    private string _root = "";
    private bool _busy;
    private bool _filling;

    private Tab _build = null!;
    private Tab _archive = null!;
    private GitAccessDto? _git;
    private bool _gitWaiting;
    private string? _xcodeKey;
    private bool _xcodeFilling;

    // Below this width the section toolbar drops its secondary stats
    // (usage / timings / messages) so the actions never wrap into a second
    // row. Header column metrics plus the action column.
    private const double ToolbarNarrowWidth = 320;

    private bool _errorIsAccount;

    // One destructive confirmation open at a time, shared by the branch
    // delete, the archive delete, and clearing the build history.
    private bool _dialogOpen;

    private Brush Themed(string key) => AppHost.ThemedBrush(key);

    private async Task LoadAnalyticsAsync(bool force = false)
    {
        if (_project is null) return;
        // Only one fetch runs at a time. A call made while a fetch is in flight returns at once,
        // without waiting for it or rendering.
        if (_analyticsBusy) return;
        // Results stay fresh for 60 seconds. Inside that window only a forced call fetches again.
        // A failed fetch never moves the timestamp.
        if (!force && _analyticsLoaded && DateTimeOffset.UtcNow - _analyticsAt < TimeSpan.FromSeconds(60)) return;
        _analyticsBusy = true;
        try
        {
            // Server-wide builds, fetched once, then filtered to this project
            // per draw: one fetch shared across project tabs.
            _allBuilds = await _app.Api.ListAllBuildsAsync(500);
            _analyticsLoaded = true;
            _analyticsFailed = false;
            _analyticsAt = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            // Earlier builds and the loaded flag are kept, so the last good data can still be
            // drawn beside the error.
            _analyticsFailed = true;
            ShowError(ex.Message, false);
        }
        finally
        {
            _analyticsBusy = false;
        }
        // Runs after success and failure alike, but not after the early returns above.
        RenderAnalytics();
    }

    /// <summary>
    /// Lazy and re-evaluated on each enumeration. It yields nothing while no project is set.
    /// </summary>
    private IEnumerable<BuildDto> ProjectBuilds() =>
        _allBuilds.Where(b => _project is not null && ProjectService.SameRepo(b.RepoUrl, _project.RemoteUrl));

    private void RenderAnalytics()
    {
        RenderAnalyticsCore();
        SyncShimmer();
    }
}
