using Windows.System;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Velroria;

/// <summary>Project page: builds for one saved project, switched by its tabs.</summary>
public sealed partial class ProjectPage : Page
{
    /// <summary>
    /// Redraws one tab's run timer, its reading, its meter, and the
    /// card's remaining allowance, for that tab's own active build.
    /// </summary>
    private void UpdateMeter(Tab t)
    {
        // The repository filter below reads _project.RemoteUrl, so without a project there is
        // nothing to match and the tab keeps its last drawing.
        if (_project is null) return;
        // Another tab of this project building the same repository is using the
        // very same spot, so the rows are filtered to the repository as well as
        // the destination.
        var builds = _snap.Builds
            .Where(b => b.Destination == t.Destination && ProjectService.SameRepo(b.RepoUrl, _project.RemoteUrl))
            .ToList();

        // The row to show, in order of preference: this tab's own live job, then any active
        // history row for the same destination and repository, then the history row of this tab's
        // last run. It is null when none of these exists.
        BuildRow current = t.Live is not null
            ? DashboardModel.ToRow(t.Live)
            : builds.FirstOrDefault(r => r.Active)
              ?? (t.LastRunJobId is { } id ? builds.FirstOrDefault(r => r.JobId == id) : null);

        // A run started on this tab times from its own press. Otherwise an active row times from
        // when the hub created it. A finished row from elsewhere gets no start.
        DateTimeOffset? start = t.RunStart ?? (current?.Active == true ? current.CreatedAt : null);
        // Only this tab's own run has an end, and RunEnd stays null while it is building. A build
        // started elsewhere therefore always reads as still running.
        DateTimeOffset? end = t.RunStart is not null ? t.RunEnd : null;

        // The clock is passed in, so one call takes its now once and both readings agree.
        var reading = RunMeter.Read(start, end, current, DateTimeOffset.UtcNow);

        t.RunTime.Text = reading.RunTime;
        t.BuildTime.Text = reading.BuildTime;

        // Minutes of the run in progress are counted as well, so the meter moves during a build
        // instead of waiting for the hub's totals to catch up.
        var percent = RunMeter.BalancePercent(
            _snap.SessionMinutesTotal, _snap.SessionMinutesUsed,
            _snap.CreditMinutes, reading.LiveMinutes);
        t.Usage.Value = percent;
        // Warning draws the meter as paused and Full draws it as an error. Any other level draws
        // neither.
        t.Usage.ShowPaused = RunMeter.Level(percent) == UsageLevel.Warning;
        t.Usage.ShowError = RunMeter.Level(percent) == UsageLevel.Full;

        // With neither session minutes nor credit there is no balance to show, so the percentage
        // is blanked and the meter is hidden. The allowance caption is still written.
        bool hasBalance = _snap.SessionMinutesTotal + _snap.CreditMinutes > 0;
        t.UsagePercent.Text = hasBalance ? RunMeter.PercentText(percent) : "";
        t.Allowance.Text = RunMeter.BalanceCaption(
            _snap.SessionMinutesTotal, _snap.SessionResetsAt, _snap.SessionExtras);
        t.Usage.Visibility = AppHost.Show(hasBalance);
    }

    private async void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // The toolbar follows the tab even when the account is not ready, so it is set before the
        // stage check.
        Toolbar.Visibility = AppHost.Show(Tabs.SelectedIndex <= 1);
        // The submission and analytics feeds are only asked for once the account is ready.
        if (SetupFlow.Stage(_snap) != AccountStage.Ready) return;

        try
        {
            if (Tabs.SelectedIndex == 2)
            {
                // The first visit draws the tab before the load is awaited, so the tab is not
                // blank while the request is out.
                if (!_ascLoaded) RenderSubmission();
                await LoadSubmissionAsync(force: false);
            }
            else if (Tabs.SelectedIndex == 3)
            {
                if (!_analyticsLoaded) RenderAnalytics();
                await LoadAnalyticsAsync(force: false);
            }
        }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            await ShowProblemAsync(ex.Message);
        }
    }

    /// <summary>The panel's one action, whichever step it is offering.</summary>
    private async void OnGateAction(object sender, RoutedEventArgs e)
    {
        switch (SetupFlow.Stage(_snap))
        {
            case AccountStage.SignedOut:
                // XamlRoot is null when the page is not in the visual tree. The dialog is then
                // skipped and the click does nothing.
                if (XamlRoot is { } accountRoot) await AppHost.ShowSignInDialogAsync(accountRoot);
                break;
            case AccountStage.NeedsKey:
                AppHost.Forward(Frame, typeof(ApiKeyPage));
                break;
            case AccountStage.Offline:
                // Nothing to answer, but it must not do nothing.
                await GuardAsync(RefreshAsync);
                break;
            default:
                // This is the tab's own button, not the account's; `_gateAction` is
                // whichever tab's banner was built last and would flip the wrong one.
                var clicked = (Button)sender;
                // When the clicked button has no banner, the ring is left alone and only the
                // button is disabled.
                var banner = _banners.FirstOrDefault(x => x.Action == clicked);

                // Disabled for the whole action so a second press cannot start another
                // subscription. GuardAsync would also drop it while _busy is set.
                clicked.IsEnabled = false;
                if (banner is not null) banner.Ring.IsActive = true;
                try
                {
                    await GuardAsync(async () =>
                    {
                        await AppHost.SubscribeNowAsync();
                        await RefreshAsync();
                        AppHost.NotifyAccountChanged();
                    });
                }
                finally
                {
                    clicked.IsEnabled = true;
                    // The ring keeps spinning when the account is still waiting for approval after
                    // the subscribe. In every other stage it stops.
                    if (banner is not null) banner.Ring.IsActive = SetupFlow.Stage(_snap) == AccountStage.AwaitingApproval;
                }
                break;
        }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await GuardAsync(async () =>
        {
            await RefreshAsync();
            AppHost.NotifyAccountChanged();
        });
    }

    /// <summary>
    /// The shell clock. Idle, this only looks for a connected device that
    /// none of the steps above could see. During a run it notices the run
    /// was cancelled from elsewhere, and refreshes the one tab that is
    /// watching, so the other stays as the person left it.
    /// </summary>
    private async void OnPollTick(object sender, object e)
    {
        // Waiting for Git to be connected looks on its own clock. Nothing is in
        // flight while it waits, so this never overlaps an account action; a
        // failed look simply waits for the next tick instead of reporting.
        if (_gitWaiting)
            try { await CheckGitAsync(); } catch { }
        // A device scan is not started while an action or either tab's run is in progress.
        if (!_busy && !_build.Building && !_archive.Building)
        {
            // Only redraw when something changed, so the button under the pointer
            // never loses its ground mid-click.
            var before = _deviceSnap;
            await ScanDevicesAsync();
            if (_deviceSnap != before) Render();
        }

        // Each tab keeps loading its own feed while it is the one on screen.
        if (SetupFlow.Stage(_snap) == AccountStage.Ready && Tabs.SelectedIndex == 2)
        {
            // Failures are ignored here. The next tick asks again.
            try { await LoadSubmissionAsync(force: false, quiet: true); } catch { }
        }
        else if (SetupFlow.Stage(_snap) == AccountStage.Ready && Tabs.SelectedIndex == 3)
        {
            try { await LoadAnalyticsAsync(force: false); } catch { }
        }

        bool anyActive = _snap.Builds.Any(b => b.Active);
        // The account refresh runs only when the stage asks for polling or some build is active.
        // It is skipped while an action holds _busy, because this call is not made through
        // GuardAsync and would otherwise overlap it.
        if (_busy || (!SetupFlow.ShouldPoll(SetupFlow.Stage(_snap)) && !anyActive)) return;
        try { await RefreshAsync(); } catch { /* keep the last good answer */ }
    }

    private void OnBack(object sender, RoutedEventArgs e) => AppHost.Back(Frame, typeof(MainPage));
    private void OnOpenDevices(object sender, RoutedEventArgs e) => AppHost.Forward(Frame, typeof(DevicesPage));

    // --- Git access: the remote has to be reachable from the Mac to build ---

    /// <summary>
    /// Asks the hub whether the repository can be fetched by the Mac that will
    /// build it. A failure to ask leaves the last answer standing rather than
    /// claiming the repository is private.
    /// </summary>
    private async Task CheckGitAsync()
    {
        var remote = _project?.RemoteUrl;
        // With no remote there is nothing to ask about. Clearing _git makes RenderGit draw the
        // "Checking access..." state.
        if (string.IsNullOrEmpty(remote)) { _git = null; RenderGit(); return; }
        try
        {
            _git = await _app.Api.GetGitAccessAsync(remote);
        }
        catch (Exception e) when (e is VelroriaApiException or HttpRequestException)
        {
            // A failed look is not permission to say the repository is private:
            // it keeps the last answer, or says only that it could not be asked.
            if (_git is null)
                _git = new GitAccessDto(
                    GitAccessStatus.Unknown,
                    true,
                    "Access to this repository could not be checked just now. A build will report if the Mac cannot download it.",
                    null);
        }
        // Waiting ends as soon as the status is anything other than NeedsAccess. The connected
        // message is shown once, because _gitWaiting is cleared first.
        if (_gitWaiting && _git is { Status: not GitAccessStatus.NeedsAccess })
        {
            _gitWaiting = false;
            ShowMessage("GitHub is connected. The build Mac can now download this repository.");
        }
        RenderGit();
    }

    private void RenderGit()
    {
        // The panel is hidden unless the account is ready, but its contents are still filled, so
        // they are current when it appears.
        bool show = SetupFlow.Stage(_snap) == AccountStage.Ready;
        foreach (var t in BothTabs)
        {
            t.GitPanel.Visibility = AppHost.Show(show);
            if (_git is null)
            {
                t.GitTitle.Text = "Checking access...";
                t.GitText.Text = "";
                t.GitIcon.Glyph = "";
                // The chained assignment collapses all three controls.
                t.GitCheck.Visibility = t.GitRing.Visibility = t.GitConnect.Visibility = Visibility.Collapsed;
                continue;
            }
            var card = GitAccessCard.From(_git, _gitWaiting);
            t.GitTitle.Text = card.Title;
            t.GitText.Text = card.Text;
            t.GitText.Visibility = AppHost.Show(card.Text is { Length: > 0 });

            // A check reads as a status; a problem reads as one too, in its own colour.
            t.GitIcon.Glyph = card.Tone switch
            {
                CardTone.Good => "\uE73E", // CheckMark
                CardTone.Attention => "\uE7BA", // Warning
                _ => "\uE946"                 // Info
            };
            t.GitIcon.Foreground = card.Tone switch
            {
                CardTone.Good => Themed("SystemFillColorSuccessBrush"),
                CardTone.Attention => Themed("SystemFillColorCautionBrush"),
                _ => Secondary
            };

            t.GitConnect.Visibility = AppHost.Show(card.ShowConnect);
            // Accent is the recommended default handling; reachable means nothing left to do.
            t.GitConnect.Style = (Style)Application.Current.Resources[
                card.BuildAllowed ? "DefaultButtonStyle" : "AccentButtonStyle"];

            t.GitCheck.Visibility = AppHost.Show(card.ShowCheck);
            t.GitRing.Visibility = AppHost.Show(_gitWaiting);
            t.GitRing.IsActive = _gitWaiting;

            // The developer's own private-repository token link, when the card offers one.
            t.GitAccess.Content = card.TokenLinkText;
            // The link is hidden whenever the card offers no text.
            t.GitAccess.Visibility = AppHost.Show(card.TokenLinkText.Length > 0);
        }
    }

    /// <summary>Re-reads whether the Mac can now fetch — e.g. after adding an account.</summary>
    private async void OnGitCheck(object sender, RoutedEventArgs e) => await CheckGitAsync();

    private static void Fail(InfoBar bar, string message)
    {
        bar.Message = message;
        bar.IsOpen = true;
    }

    // --- The toolbar has to fit the window's smallest width ----------------------
    // Its columns are set in code: three when there is room, two when it is narrow,
    // where the Xcode box moves to a row of its own beneath the others.
    private void OnToolbarSizeChanged(object sender, SizeChangedEventArgs e)
        => LayoutToolbar(sender == RunToolbarGrid ? _build : _archive);

    private static void LayoutToolbar(Tab t)
    {
        var toolbar = t.Toolbar;
        // ActualWidth is 0 before the first layout pass. That counts as wide, so the toolbar
        // starts with three columns.
        bool narrow = toolbar.ActualWidth > 0 && toolbar.ActualWidth < ToolbarNarrowWidth;
        // The extra row is only wanted when the Xcode box is visible. A narrow toolbar with no
        // Xcode choices keeps a single row.
        bool xcodeBelow = narrow && t.Xcode.Visibility == Visibility.Visible;
        // The columns are rebuilt on every call, so repeated size changes never pile up
        // definitions.
        toolbar.ColumnDefinitions.Clear();
        if (narrow)
        {
            // 2 columns: the boxes share one row, and the buttons step down beneath.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        else
        {
            // Every column takes what it needs at its own width, and whatever is left goes
            // to the last column.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // This assumes the toolbar grid declares at least two rows. Row 1 collapses to zero height
        // whenever the Xcode box is not beneath.
        toolbar.RowDefinitions[1].Height = xcodeBelow
            ? GridLength.Auto : new GridLength(0);

        // Run and Cancel fill their columns in 2 columns; in 3 they keep a fixed width.
        t.Run.Width = narrow ? double.NaN : 104;
        t.Run.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        Grid.SetColumn(t.Run, 0);
        Grid.SetColumnSpan(t.Run, 1);
        t.Cancel.Width = narrow ? double.NaN : 104;
        t.Cancel.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        Grid.SetColumn(t.Cancel, 1);
        Grid.SetColumnSpan(t.Cancel, 1);

        // Its own column in 3 columns; beneath, across both, in 2.
        Grid.SetRow(t.Xcode, narrow ? 1 : 0);
        Grid.SetColumn(t.Xcode, narrow ? 0 : 2);
        Grid.SetColumnSpan(t.Xcode, narrow ? 2 : 1);
        t.Xcode.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        // An infinite MaxWidth lifts the 220 cap once the box spans both columns.
        t.Xcode.MaxWidth = narrow ? double.PositiveInfinity : 220;
    }

    /// <summary>
    /// Which Xcodes the hub can build with, and the one a build will use. The choice
    /// travels with the build request.
    /// </summary>
    private async Task LoadXcodeAsync()
    {
        // If the list cannot be fetched, it stays empty, which hides the Xcode box on both tabs.
        IReadOnlyList<XcodeChoice> choices = Array.Empty<XcodeChoice>();
        try
        {
            var available = await _app.Api.GetXcodeVersionsAsync();
            choices = XcodeChoices.From(available);
        }
        catch (Exception e) when (e is VelroriaApiException or HttpRequestException) { }

        // The previous key is handed to Pick, and the result is what both boxes select and what
        // the next build request sends.
        _xcodeKey = XcodeChoices.Pick(choices, _xcodeKey);
        // Clearing and refilling the boxes raises SelectionChanged. The flag stops those events
        // from overwriting _xcodeKey.
        _xcodeFilling = true;
        try
        {
            foreach (var t in BothTabs)
            {
                t.Xcode.Items.Clear();
                foreach (var c in choices)
                    t.Xcode.Items.Add(new ComboBoxItem { Content = c.Text, Tag = c.Key, IsEnabled = c.Enabled });
                // When no item carries the key, the box is left with no selection.
                t.Xcode.SelectedItem = t.Xcode.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string?)i.Tag == _xcodeKey);
                t.Xcode.Visibility = AppHost.Show(choices.Count > 0);
                // The box's visibility decides whether it moves beneath in a narrow toolbar, so
                // the layout is redone here.
                LayoutToolbar(t);
            }
        }
        finally { _xcodeFilling = false; }
    }
    private void OnXcodeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events raised while filling are ignored, as are selections without a string tag.
        if (_xcodeFilling || (sender as ComboBox)?.SelectedItem is not ComboBoxItem { Tag: string key }) return;
        _xcodeKey = key;
        _xcodeFilling = true;
        try
        {
            // The same version is shown on both toolbars; _xcodeFilling keeps the
            // other box's change from coming back here.
            foreach (var t in BothTabs)
                if (t.Xcode != sender)
                    t.Xcode.SelectedItem = t.Xcode.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string?)i.Tag == key);
        }
        finally { _xcodeFilling = false; }
    }

    private async void OnBuild(object sender, RoutedEventArgs e) => await RunAsync(_build);
    private async void OnArchive(object sender, RoutedEventArgs e) => await RunAsync(_archive);

    /// <summary>
    /// Starts a build or archive here and waits for it to finish, redrawing as it goes.
    /// Two tabs each run their own at the same time; a second press on a tab already
    /// running does nothing.
    /// </summary>
    private async Task RunAsync(Tab t)
    {
        // A press on a tab that is already running, or with no project, is ignored.
        if (t.Building || _project is null) return;

        t.Building = true;
        t.NotStarted = null;
        t.Preparing = true;
        // This token only cancels the start request. Once the job exists, the wait below does not
        // use it.
        t.Prepare = new CancellationTokenSource();
        t.RunStart = DateTimeOffset.UtcNow;
        t.RunEnd = null;
        t.LastRunJobId = null;
        // Read before any await, so changing the distribution during the run does not alter what
        // this run remembers or reports.
        var chosen = ChosenDistribution;
        ShowError(null);
        ShowMessage(null);
        // Drawn before the start request, so the preparing state shows at once.
        Render();

        try
        {
            // The scheme box is shown only when there are schemes to pick from.
            string? scheme = SchemeBox.Visibility == Visibility.Visible ? SchemeBox.SelectedItem as string : null;
            string? branch = BranchBox.SelectedItem as string;

            var build = await _app.Builds.StartAsync(new StartBuildOptions(
                _project.LocalPath, scheme, null, null, t.Destination, AllowCommitToProtectedBranch: false,
                SentBy: Environment.UserName, Branch: branch,
                XcodeVersion: _xcodeKey), ct: t.Prepare.Token);
            // The choice is per delivery, and this job will finish after the next has
            // been picked.
            if (t.IsArchive) _app.Distributions.Remember(build.JobId, chosen);

            // The job exists now; from here the wait is the build's own.
            t.Preparing = false;
            t.Live = build;
            t.LastRunJobId = build.JobId;
            Render();

            // Each wait returns within about 10 seconds, checking every 3 seconds, and the tab is
            // redrawn after every return, not only at the end.
            while (!BuildService.IsTerminal(build.Status))
            {
                build = await _app.Builds.WaitAsync(
                    build.JobId, TimeSpan.FromSeconds(10),
                    poll: TimeSpan.FromSeconds(3));
                t.Live = build;
                Render();
            }

            // This is inside the try, so download and install failures are reported by the
            // handlers below. By then t.Live is set, so no "Not Started" row is made.
            await FinishAsync(t, build, chosen);
        }
        catch (OperationCanceledException)
        {
            // Nothing was set up, so there is nothing to say beyond what was done.
            ShowMessage(t.IsArchive
                ? "Archive request cancelled. Nothing was queued."
                : "Build request cancelled. Nothing was queued.");
        }
        catch (Exception ex) when (ex is VelroriaApiException or GitSyncException or ProjectDetectionException
                or DeliveryException or HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Say it is money, and reconcile the numbers at once, rather than saying a
            // plan is exhausted and leaving the display to look wrong until the next tick.
            if (ex is VelroriaApiException { IsPaymentRequired: true }) await RefreshAsync();
            // Insufficient usage gets its own dialog and leaves without the not-started row. The
            // finally block below still runs.
            if (ex is VelroriaApiException { IsInsufficientUsage: true })
            {
                await ShowInsufficientTimeAsync(ex.Message);
                return;
            }

            // Failed before there was a job: no timer has run, so the history would
            // be the only trace of what happened.
            if (t.Live is null) t.NotStarted = new BuildRow(Guid.Empty, "", false, true, null, "Not Started", ex.Message,
                false, false, false, ex.Message, null, DateTimeOffset.UtcNow, null, null, null, default);
        }
        finally
        {
            // Building is cleared and RunEnd stamped before the refresh, so the timer stops at the
            // moment the run ended, not when the refresh returned.
            t.Building = false;
            t.RunEnd = DateTimeOffset.UtcNow;
            t.Preparing = false;
            t.LocalPhase = null;
            // The token source is disposed only here, on every path.
            t.Prepare?.Dispose();
            t.Prepare = null;
            try { await RefreshAsync(); } catch { /* the local run still stands without it */ }
            // Until the history shows this run, keep drawing it from the local job.
            t.Live = null;
            t.HistorySignature = ""; // a run is not a setup change: redraw the history too
            Render();
        }
    }

    /// <summary>Keeps the file and says where it went, or says why not.</summary>
    private async Task FinishAsync(Tab t, BuildDto b, Distribution chosen)
    {
        // Cancelled from here: the card already shows that and the buttons have gone.
        if (b.Status == JobStatus.Cancelled) return;

        // Failed runs are added as well. Only a cancelled run returns before this point.
        _expanded.Add(b.JobId);

        if (b.Status != JobStatus.Succeeded)
        {
            return;
        }

        // An archive is finished: the hub has the .ipa, and any submission follows
        // from there.
        if (t.IsArchive)
        {
            // The note is kept per job, so it stays with this job after later runs.
            _notes[b.JobId] = DistributionText.NextStep(chosen);
            ShowMessage($"{DistributionText.Uploaded(chosen)}. {DistributionText.NextStep(chosen)}");
            return;
        }

        t.LocalPhase = "Downloading to this PC";
        Render();
        // A null path means the file did not arrive on this PC.
        var path = await _app.Builds.EnsureDownloadedAsync(b);
        // A failed download is not a failed build: the file is still on the host.
        string note = path is null
            ? "Saved: the build file was not downloaded."
            : $"Saved to: {path}";
        _notes[b.JobId] = note;

        // Installing needs the box ticked, the box enabled, and at least one connected device.
        if (InstallCheck.IsChecked == true && InstallCheck.IsEnabled && _connected.Count > 0)
        {
            t.LocalPhase = "Installing on your iOS Device";
            Render();
            var deployment = await _app.Builds.DeployAsync(b.JobId, null, default, true);
            // The launch line says "Launched.", or gives the reason it was not launched, or is
            // left out when there is no reason.
            _notes[b.JobId] = $"{note}\nInstall: {deployment.Message}"
                + (deployment.Launched ? "\nLaunched." : deployment.LaunchNote is null ? "" : $"\nNot launched: {deployment.LaunchNote}");
        }
    }

    private void ShowError(string? message, bool fromAccount = false)
    {
        // This is marked as an account error only when there is a message. Clearing always resets
        // it.
        _errorIsAccount = fromAccount && !string.IsNullOrEmpty(message);
        ErrorBar.Message = message ?? "";
        ErrorBar.IsOpen = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Shows a note in the message strip, or hides the strip when there is none.
    /// </summary>
    private void ShowMessage(string? message)
    {
        MessageBar.Message = message ?? "";
        MessageBar.IsOpen = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Runs an account or repository action, showing a failure as a dialog instead
    /// of an unhandled exception.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        // A second action while one is running is dropped, not queued, and the caller gets no sign
        // of it.
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
        }
        catch (VelroriaApiException ex) when (ex.IsPaymentRequired)
        {
            // Money, not a fault in the account, needs a second look at the plan's
            // true state before the dialog.
            await RefreshAsync();
            await ShowProblemAsync(ex.Message);
        }
        catch (Exception ex) when (ex is VelroriaApiException
            or GitSyncException or ProjectDetectionException
            or DeliveryException or HttpRequestException or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            await ShowProblemAsync(ex.Message);
        }
        finally { _busy = false; }
    }
}
