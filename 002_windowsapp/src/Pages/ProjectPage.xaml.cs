/*
 * Builds the TestFlight row for each App Store Connect build, runs build changes such as group
 * membership and beta review submission, and sets up this page's tabs, timers and load sequence.
 * Each row is rebuilt from scratch on every render, so per-build UI state is kept in two sets
 * keyed by build id: _ascExpanded holds rows left open, and _ascWorking holds builds with a change
 * in flight. ChangeAsync wraps every change: it marks the build busy and redraws, runs the API
 * call, clears the busy mark, then reloads submission data quietly. OnNavigatedTo resolves the
 * project, subscribes to account changes, starts both timers and loads data in a fixed order.
 * OnNavigatedFrom undoes the subscription and stops the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Velroria;

public sealed partial class ProjectPage : Page
{
    /// <summary>Composes one TestFlight build row.</summary>
    private UIElement TestFlightBuildItem(AscOverviewDto o, AscBuildDto b)
    {
        // One status line from BuildStatus supplies the tone, title and explanatory text used
        // throughout the row.
        var line = SubmissionModel.BuildStatus(b);
        var (glyph, brush) = ToneIcon(line.Tone);
        // While a change for this build is running, the row shows a spinner and disables every
        // button and checkbox it creates, so a second click cannot start an overlapping change.
        bool working = _ascWorking.Contains(b.Id);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The spinner stands in for the tone icon in two cases: while the build is still
        // processing, and while a local change is running.
        FrameworkElement status = SubmissionModel.Stage(b) == BuildStage.Processing || working
            ? new ProgressRing { Width = 18, Height = 18, IsActive = true }
            : new FontIcon { Glyph = glyph, FontSize = 18, Foreground = brush };
        status.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        // Group names follow the order of o.Groups; any id in b.GroupIds with no matching group in
        // o.Groups is left out.
        var groupNames = o.Groups.Where(g => b.GroupIds.Contains(g.Id)).Select(g => g.Name).ToList();
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // For example, Version "42" with TrainVersion "1.3" gives "Build 42  ·  Version 1.3", and
        // a null TrainVersion gives just "Build 42".
        text.Children.Add(Id(new TextBlock
        {
            Text = "Build " + b.Version + (b.TrainVersion is null
                ? ""
                : $"  ·  Version {b.TrainVersion}"),
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        }, "TestFlightBuildTitle"));
        // The caption joins the status title, the member group names and the upload time converted
        // to local time, each separated by a dot. The caption switches to the caution brush only
        // for Attention tone.
        text.Children.Add(Id(new TextBlock
        {
            Text = line.Title
                 + (groupNames.Count > 0 ? "  ·  " + string.Join(", ", groupNames) : "")
                 + (b.UploadedDate is { } up ? $"  ·  {up.ToLocalTime():d MMM, h:mm tt}" : ""),
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = line.Tone == StatusTone.Attention ? Themed("SystemFillColorCautionBrush") : Secondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "TestFlightBuildStatus"));

        // The text goes in the star column, and the status icon stays in the fixed 24-pixel
        // column.
        Grid.SetColumn(text, 1);
        grid.Children.Add(status);
        grid.Children.Add(text);

        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(new TextBlock { Text = line.Text, TextWrapping = TextWrapping.Wrap, Foreground = Secondary });

        // The export compliance section appears only at the NeedsCompliance and Ready stages, so
        // builds at any other stage get none.
        if (SubmissionModel.Stage(b) is BuildStage.NeedsCompliance or BuildStage.Ready)
        {
            var compliance = new StackPanel { Spacing = 6 };
            compliance.Children.Add(new TextBlock
            {
                Text = "Export Compliance",
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            });
            // An unanswered build gets the answer button. An answered build states which answer
            // was given, based on HasEncryptionDeclaration.
            if (SubmissionModel.NeedsCompliance(b))
            {
                var answer = Id(new Button
                {
                    Content = IconText("\uE8FB", "Answer Export Compliance"),
                    Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                    IsEnabled = !working,
                }, "AnswerCompliance");
                // The handler captures the o and b used to draw this row; the row is replaced on
                // the next render.
                answer.Click += async (_, _) => await AnswerComplianceAsync(o, b);
                compliance.Children.Add(new TextBlock
                {
                    Text = "Apple holds this build back from testers until the encryption question is answered.",
                    Foreground = Secondary,
                    TextWrapping = TextWrapping.Wrap,
                });
                compliance.Children.Add(answer);
            }
            else
            {
                compliance.Children.Add(Id(new TextBlock
                {
                    Text = b.HasEncryptionDeclaration
                        ? "Answered: the app uses encryption, and a declaration is on file."
                        : "Answered: the app does not use encryption that needs a declaration.",
                    Foreground = Secondary,
                    TextWrapping = TextWrapping.Wrap,
                }, "ComplianceAnswered"));
            }
            body.Children.Add(compliance);
        }

        // Group selection and beta review are offered only once the build is Ready.
        if (SubmissionModel.Stage(b) == BuildStage.Ready)
        {
            var groups = new StackPanel { Spacing = 2 };
            groups.Children.Add(new TextBlock
            {
                Text = "TestFlight Groups",
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            });
            // With no groups, the loop below adds nothing, so this note is the section's only
            // content.
            if (o.Groups.Count == 0)
            {
                groups.Children.Add(new TextBlock
                {
                    Text = "This app has no TestFlight groups. Create one in App Store Connect, then refresh.",
                    Foreground = Secondary,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            foreach (var g in o.Groups)
            {
                // The checked state reflects group membership as of this render, not any pending
                // change.
                var check = Id(new CheckBox
                {
                    Content = g.Name + (g.IsInternal ? "  (Internal, your team)" : "  (External, needs Beta App Review)"),
                    IsChecked = b.GroupIds.Contains(g.Id),
                    IsEnabled = !working,
                }, "GroupCheck");
                // The checkbox's new state decides the direction: checking adds the build to the
                // group and unchecking removes it. The reload in ChangeAsync then redraws the box
                // from server data.
                check.Click += async (_, _) => await SetGroupAsync(g, b, check.IsChecked == true);
                groups.Children.Add(check);
            }
            body.Children.Add(groups);

            // Review is needed once any external group is selected. The block also stays visible
            // whenever a review state exists, even after external groups are cleared.
            bool needsReview = o.Groups.Any(g => !g.IsInternal && b.GroupIds.Contains(g.Id));
            if (needsReview || b.BetaReviewState is not null)
            {
                var review = new StackPanel { Spacing = 6 };
                review.Children.Add(Id(new TextBlock
                {
                    Text = SubmissionModel.BetaReviewName(b.BetaReviewState),
                    Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                }, "BetaReviewState"));
                // The submit button appears only when CanSubmitBetaReview allows it; otherwise the
                // block shows just the review state name.
                if (SubmissionModel.CanSubmitBetaReview(b, o.Groups))
                {
                    var submit = Id(new Button
                    {
                        Content = IconText("\uE724", "Submit for Beta App Review"),
                        IsEnabled = !working,
                    }, "SubmitBetaReview");
                    submit.Click += async (_, _) => await SubmitBetaReviewAsync(b);
                    review.Children.Add(new TextBlock
                    {
                        Text = "External testers can install the build once Apple approves it. Internal testers do not need this.",
                        Foreground = Secondary,
                        TextWrapping = TextWrapping.Wrap,
                    });
                    review.Children.Add(submit);
                }
                body.Children.Add(review);
            }
        }

        // The TestFlight link is added only when the overview carries an app, because the URL is
        // built from its id.
        if (o.App is { } app)
        {
            body.Children.Add(new HyperlinkButton
            {
                Content = IconText("\uE8A7", "Open in TestFlight"),
                NavigateUri = new Uri(SubmissionModel.TestFlightUrl(app.Id)),
                Padding = new Thickness(0),
            });
        }

        // A row opens if the user left it open or if compliance is still unanswered, so the answer
        // button is never hidden inside a collapsed row.
        var expander = Id(new Expander
        {
            Header = grid,
            Content = body,
            IsExpanded = _ascExpanded.Contains(b.Id) || SubmissionModel.NeedsCompliance(b),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        }, "TestFlightBuild");
        // These handlers keep _ascExpanded in sync, so a rebuilt row keeps its open or closed
        // state across renders.
        expander.Expanding += (_, _) => _ascExpanded.Add(b.Id);
        expander.Collapsed += (_, _) => _ascExpanded.Remove(b.Id);
        return expander;
    }

    /// <summary>
    /// Runs one build change and reports it; done is the success message, and null shows none.
    /// </summary>
    private async Task ChangeAsync(AscBuildDto b, Func<Task> change, string? done)
    {
        // The build is marked working and expanded, and the old error is cleared, before
        // RenderSubmission. This makes the row redraw right away as open, with a spinner and
        // disabled controls.
        _ascWorking.Add(b.Id);
        _ascExpanded.Add(b.Id);
        ShowError(null);
        RenderSubmission();
        try
        {
            await change();
            if (done is not null) ShowMessage(done);
        }
        catch (Exception e) when (e is VelroriaApiException or System.Net.Http.HttpRequestException)
        {
            // Only API and HTTP failures are shown as an error. Any other exception escapes after
            // the finally block and skips the reload below.
            ShowError(e.Message);
        }
        finally
        {
            // Removing the build from _ascWorking in finally means the build cannot stay marked
            // busy after a failure.
            _ascWorking.Remove(b.Id);
        }

        // After success or a handled failure, a forced quiet reload redraws the row from server
        // state, replacing the optimistic checkbox state.
        await LoadSubmissionAsync(force: true, quiet: true);
    }

    /// <summary>
    /// The add flag selects both the API direction and the wording of the success message.
    /// </summary>
    private Task SetGroupAsync(AscBetaGroupDto g, AscBuildDto b, bool add) =>
        ChangeAsync(b, () => _app.Api.SetBuildGroupAsync(g.Id, b.Id, add),
            add ? $"Build {b.Version} added to {g.Name}." : $"Build {b.Version} removed from {g.Name}.");

    /// <summary>
    /// Submission for beta review uses the same wrapper, so the row shows busy and reloads
    /// afterwards.
    /// </summary>
    private Task SubmitBetaReviewAsync(AscBuildDto b) =>
        ChangeAsync(b, () => _app.Api.SubmitBetaReviewAsync(b.Id),
            $"Build {b.Version} sent to Beta App Review.");

    /// <summary>
    /// This returns a new array on each access, with the device tab first and the store tab second.
    /// </summary>
    private Tab[] BothTabs => new[] { _build, _archive };

    private IReadOnlyList<BuildDto> _allBuilds = Array.Empty<BuildDto>();
    private int _analyticsDays = 30;
    /// <summary>
    /// Both sets are keyed by App Store Connect build id strings and outlive each render.
    /// </summary>
    private readonly HashSet<string> _ascExpanded = new();
    private readonly HashSet<string> _ascWorking = new();
    private readonly AppServices _app = AppHost.Services;
    private DashboardSnapshot _snap = DashboardSnapshot.SignedOut(null);
    private readonly HashSet<Guid> _cancelling = new();
    private readonly HashSet<Guid> _expanded = new();
    private readonly Dictionary<Guid, string> _notes = new();
    private IReadOnlyList<ConnectedDevice> _connected = Array.Empty<ConnectedDevice>();
    /// <summary>
    /// An empty, unavailable device snapshot is used until ScanDevicesAsync replaces it.
    /// </summary>
    private DeviceSnapshot _deviceSnap = new(false, Array.Empty<ConnectedDevice>(), null, false);
    private readonly List<Banner> _banners = new();
    /// <summary>
    /// _poll raises OnPollTick every four seconds, and _meter refreshes both tabs' meters every
    /// second.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _meter = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HashSet<Guid> _pushing = new();
    private readonly HashSet<Guid> _pushed = new();

    public ProjectPage()
    {
        InitializeComponent();
        // Each Tab binds one destination to its own set of controls, so shared methods such as
        // LayoutToolbar and UpdateMeter can work on either tab.
        _build = new Tab(BuildDestination.Device)
        {
            Run = BuildButton,
            Cancel = CancelRunButton,
            Xcode = XcodeBox,
            Toolbar = RunToolbarGrid,
            ClearHistory = ClearHistoryButton,
            GitConnect = GitConnectButton,
            GitCheck = GitCheckButton,
            GitAccess = GitAccessButton,
            RunTime = RunTimeText,
            BuildTime = BuildTimeText,
            UsagePercent = UsagePercentText,
            Allowance = AllowanceText,
            NoBuilds = NoBuildsText,
            GitTitle = GitTitle,
            GitText = GitText,
            BranchText = BranchText,
            Usage = UsageBar,
            GitRing = GitRing,
            GitIcon = GitIcon,
            GitPanel = GitPanel,
            List = BuildList,
        };
        _archive = new Tab(BuildDestination.Store)
        {
            Run = ArchiveButton,
            Cancel = CancelArchiveButton,
            Xcode = ArchiveXcodeBox,
            Toolbar = ArchiveToolbarGrid,
            ClearHistory = ArchiveClearHistoryButton,
            GitConnect = ArchiveGitConnectButton,
            GitCheck = ArchiveGitCheckButton,
            GitAccess = ArchiveGitAccessButton,
            RunTime = ArchiveRunTimeText,
            BuildTime = ArchiveBuildTimeText,
            UsagePercent = ArchiveUsagePercentText,
            Allowance = ArchiveAllowanceText,
            NoBuilds = NoArchivesText,
            GitTitle = ArchiveGitTitle,
            GitText = ArchiveGitText,
            BranchText = ArchiveBranchText,
            Usage = ArchiveUsageBar,
            GitRing = ArchiveGitRing,
            GitIcon = ArchiveGitIcon,
            GitPanel = ArchiveGitPanel,
            List = ArchiveList,
        };
        DistributionNote.Text = DistributionText.Explain(Distribution.AppStoreConnect);
        LayoutToolbar(_build);
        LayoutToolbar(_archive);
        AppHost.MakeCopyable(ErrorBar);
        AppHost.MakeSelectableOnLoad(this);
        _model = new DashboardModel(_app);

        // One banner is created for each of the four gate hosts. All share the same action and
        // refresh handlers and are kept in _banners.
        foreach (StackPanel host in new[] { GateHostBuild, GateHostArchive, GateHostAnalytics, GateHostReview })
        {
            var banner = new Banner(OnGateAction, OnRefresh);
            _banners.Add(banner);
            host.Children.Add(banner.Root);
        }

        // Account changes are posted to this page's dispatcher queue, so the refresh runs on the
        // UI thread under GuardAsync. The delegate is stored in a field so the same instance can
        // be unsubscribed later.
        _onAccountChanged = () =>
        {
            DispatcherQueue.TryEnqueue(async () => await GuardAsync(RefreshAsync));
        };
        _poll.Tick += OnPollTick;
        _meter.Tick += (_, _) =>
        {
            foreach (var tab in BothTabs) UpdateMeter(tab);
        };
        // Unloading stops both timers, and the shimmer if one exists, as well as the stop in
        // OnNavigatedFrom.
        Unloaded += (_, _) =>
        {
            _poll.Stop();
            _meter.Stop();
            _shimmer?.Stop();
        };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The navigation parameter must be the Guid of a known project; otherwise the page goes
        // back, or to MainPage when there is no history.
        _project = e.Parameter is Guid id ? _app.Projects.Find(id) : null;
        if (_project is null)
        {
            if (Frame.CanGoBack) Frame.GoBack();
            else Frame.Navigate(typeof(MainPage));
            return;
        }

        ProjectTitle.Text = _project.Name;
        // The first render runs before any data arrives, using the signed-out snapshot the field
        // starts with.
        Render();
        AppHost.AccountChanged += _onAccountChanged;
        _poll.Start();
        _meter.Start();
        // The steps run in sequence: account snapshot, Xcode, git state, devices, then the git
        // check, followed by a final render. An exception stops the remaining steps in the lambda.
        await GuardAsync(async () =>
        {
            await RefreshAsync();
            await LoadXcodeAsync();
            await LoadGitAsync();
            await ScanDevicesAsync();
            await CheckGitAsync();
            Render();
        });
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        AppHost.AccountChanged -= _onAccountChanged;
        _poll.Stop();
        _meter.Stop();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// The finally block sets _snapLoaded and renders even if LoadAsync throws. In that case _snap
    /// keeps its previous value, and the exception skips the error handling below.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            _snap = await _model.LoadAsync();
        }
        finally
        {
            _snapLoaded = true;
            Render();
        }

        // A snapshot error is shown with the account flag set. Without one, the bar is cleared
        // only when _errorIsAccount is set, so other errors stay visible.
        if (!string.IsNullOrEmpty(_snap.Error)) ShowError(_snap.Error, true);
        else if (_errorIsAccount) ShowError(null, false);
    }

    /// <summary>
    /// Only a DeliveryException is turned into an empty snapshot; other exceptions propagate to the
    /// caller.
    /// </summary>
    private async Task ScanDevicesAsync()
    {
        try
        {
            _deviceSnap = await _app.Builds.GetDeviceSnapshotAsync();
        }
        catch (DeliveryException)
        {
            _deviceSnap = new DeviceSnapshot(false, Array.Empty<ConnectedDevice>(), null, false);
        }
        _connected = _deviceSnap.Devices;
    }

    private async Task LoadGitAsync()
    {
        // _filling stays true while the branch and scheme boxes are repopulated, and the finally
        // block resets it on every path, including the early return.
        _filling = true;
        try
        {
            GitState state;
            try
            {
                state = await _app.Git.GetStateAsync(_project.LocalPath);
            }
            catch (GitSyncException ex)
            {
                // When git state cannot be read, the message replaces the branch text, the branch
                // box is disabled, and the scheme box is left as it was.
                BranchText.Text = ex.Message;
                BranchBox.IsEnabled = false;
                return;
            }

            _root = state.Root;
            var branches = await _app.Git.ListBranchesAsync(state.Root);
            BranchBox.Items.Clear();
            foreach (string branch in branches) BranchBox.Items.Add(branch);
            BranchBox.SelectedItem = state.Branch;
            BranchBox.IsEnabled = true;
            // The warning appears only when the working tree is dirty on a branch listed in
            // SyncPolicy.Default.ProtectedBranches; otherwise the text describes the
            // commit-and-push behaviour.
            BranchText.Text = state.Dirty && SyncPolicy.Default.ProtectedBranches.Contains(state.Branch)
                ? $"'{state.Branch}' has uncommitted changes. Switch to a feature branch before building: Velroria does not commit work in progress onto '{state.Branch}'."
                : "Uncommitted changes on the current branch are committed and pushed first.";

            SchemeBox.Items.Clear();
            try
            {
                // The scheme box is shown only when detection finds more than one scheme. A
                // detection failure hides it and puts its message in the branch text.
                var detected = ProjectDetector.Detect(state.Root, null, null);
                foreach (string scheme in detected.AllSchemes) SchemeBox.Items.Add(scheme);
                SchemeBox.SelectedItem = detected.Scheme;
                SchemeBox.Visibility = AppHost.Show(detected.AllSchemes.Count > 1);
            }
            catch (ProjectDetectionException ex)
            {
                SchemeBox.Visibility = Visibility.Collapsed;
                BranchText.Text = ex.Message;
            }
        }
        finally
        {
            _filling = false;
            // The archive tab copies the build tab's branch text on every path, error messages
            // included.
            _archive.BranchText.Text = _build.BranchText.Text;
        }
    }
}
