/*
 * Redraws a project page from the latest account snapshot. Render sets the setup banners, panels
 * and buttons, then calls RenderHistory for each tab in BothTabs. RenderHistory filters this
 * project's builds for the tab and merges in the tab's live build. It rebuilds the list only when
 * a signature string of the shown row state changes. HistoryLine builds each row as a status
 * stripe beside an expander holding the cancel and push actions and copyable details. Cancel and
 * push track in-flight job ids in _cancelling and _pushing and call Render before and after their
 * awaits. Push outcomes are kept in _notes and shown in the row's details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Velroria;

/// <summary>
/// The page of a single project: its builds, archives and their history.
/// </summary>
public sealed partial class ProjectPage : Page
{
    private void Render()
    {
        // The snapshot is read into a local once, so every check below sees the same values.
        var s = _snap;
        var stage = SetupFlow.Stage(s);
        var ready = stage == AccountStage.Ready;
        var card = SetupFlow.Card(s);
        foreach (var b in _banners)
        {
            // Banners stay hidden until the snapshot has loaded, so no setup card appears before
            // the account stage is known.
            b.Root.Visibility = AppHost.Show(_snapLoaded && !ready);
            b.Title.Text = card.Title;
            b.Text.Text = card.Text;
            b.Action.Content = card.ActionText ?? "";
            b.Action.Visibility = AppHost.Show(card.ActionText != null);
            b.Ring.IsActive = stage == AccountStage.AwaitingApproval;
        }

        // Panels are shown while the snapshot is still loading so the skeleton rows can appear.
        // They are hidden only once it has loaded and the account is not ready.
        var showPanels = ready || !_snapLoaded;
        BuildPanel.Visibility = AppHost.Show(showPanels);
        ArchivePanel.Visibility = AppHost.Show(showPanels);
        SubmissionPanel.Visibility = AnalyticsPanel.Visibility = AppHost.Show(showPanels);

        // With no Git state at all, building is not blocked on Git.
        var allowed = _git == null || GitAccessCard.From(_git, _gitWaiting).BuildAllowed;
        foreach (var t in BothTabs)
        {
            // Run needs all four: a ready account, a snapshot that allows building, no build in
            // progress on this tab, and Git allowing it.
            t.Run.IsEnabled = ready && s.CanBuild && !t.Building && allowed;
            // ActiveBuildId returns Guid.Empty while the tab is preparing, so Cancel is enabled
            // then too. It is disabled once that id is already being cancelled.
            t.Cancel.IsEnabled = ready && ActiveBuildId(t) is { } b && !_cancelling.Contains(b);
            t.Xcode.IsEnabled = !t.Building;
            UpdateMeter(t);
        }
        RenderGit();

        var device = DeviceSetup.Describe(_deviceSnap, AppleSoftware.IsInstalled());
        // A ready device setup lists the connected device names, otherwise the setup title is
        // shown in their place.
        DestinationText.Text = device.IsReady
            ? string.Join(", ", _connected.Select(d => d.Name))
            : device.Title;
        InstallCheck.IsEnabled = _connected.Count > 0;

        // RenderHistory dereferences _project to match repositories, so history is skipped until a
        // project is set.
        if (_project != null)
            foreach (var t in BothTabs) RenderHistory(t, ready);
        SyncShimmer();
    }

    /// <summary>
    /// Only index 1 means TestFlight. Every other index, including -1 when nothing is selected,
    /// maps to App Store Connect.
    /// </summary>
    private Distribution ChosenDistribution =>
        DistributionBox.SelectedIndex == 1 ? Distribution.TestFlight : Distribution.AppStoreConnect;

    private void OnDistributionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the handler running while DistributionNote is still null.
        if (DistributionNote != null) DistributionNote.Text = DistributionText.Explain(ChosenDistribution);
    }

    private static Brush Secondary => AppHost.ThemedBrush("TextFillColorSecondaryBrush");

    private void RenderHistory(Tab t, bool ready)
    {
        if (!_snapLoaded)
        {
            // Keep the shape of the list with shimmer rows instead of the empty state.
            t.NoBuilds.Visibility = t.ClearHistory.Visibility = Visibility.Collapsed;
            t.List.Visibility = Visibility.Visible;
            // The "skeleton" signature stops the three placeholder rows being recreated on every
            // Render while loading continues.
            if (t.HistorySignature != "skeleton")
            {
                t.HistorySignature = "skeleton";
                t.List.ItemsSource = new List<UIElement> { SkeletonHistoryRow(), SkeletonHistoryRow(), SkeletonHistoryRow() };
            }
            return;
        }
        var cleared = t.ClearedAt(_project!);
        // A build is listed only if it targets this tab's destination, comes from the same
        // repository as the project, and is newer than the tab's last clear.
        var rows = _snap.Builds.Where(b => b.Destination == t.Destination
            && ProjectService.SameRepo(b.RepoUrl, _project!.RemoteUrl) && b.VisibleAfter(cleared)).ToList();
        // The tab's live build replaces its snapshot row, or goes on top when the snapshot does
        // not have it yet.
        if (t.Live is { } live)
        {
            var row = DashboardModel.ToRow(live) with { RepoUrl = _project!.RemoteUrl };
            var at = rows.FindIndex(r => r.JobId == live.JobId);
            if (at >= 0) rows[at] = row; else rows.Insert(0, row);
            // While a local phase runs after the server build succeeded, the row shows that phase
            // as active and cannot be cancelled. If the live row was inserted, at is -1, so
            // Math.Max(at, 0) targets index 0, where it went.
            if (t.LocalPhase != null && row.Succeeded)
                rows[Math.Max(at, 0)] = row with { Label = t.LocalPhase, Active = true, Succeeded = false, CanCancel = false };
        }
        // On the archive tab, a successful Store row's label is replaced by the recorded
        // distribution upload for that job.
        if (t.IsArchive)
            rows = rows.Select(r => !r.Succeeded || r.Destination != BuildDestination.Store ? r
                : r with { Label = DistributionText.Uploaded(_app.Distributions.For(r.JobId)) }).ToList();
        // The signature joins every per-row value the rendered row depends on, plus the preparing
        // and refusal states and the device count, which enables Push. For example, one row with
        // no note gives "id:Label:Detail:3::False:False:False|dev0". Such a signature is never
        // empty.
        var signature = string.Join("|", rows.Select(r =>
            $"{r.JobId}:{r.Label}:{r.Detail}:{r.Details.Length}:{_notes.GetValueOrDefault(r.JobId)}"
            + $":{r.CanCancel && !_cancelling.Contains(r.JobId)}:{_pushing.Contains(r.JobId)}:{_pushed.Contains(r.JobId)}"))
            + (t.Preparing ? "|prep" : "") + (t.NotStarted is { } p ? "|ns:" + p.Detail : "") + $"|dev{_connected.Count}";

        // The empty state appears only when the account is ready and there is nothing at all to
        // list.
        t.NoBuilds.Visibility = AppHost.Show(ready && rows.Count == 0 && !t.Preparing && t.NotStarted == null);
        // Clear History is offered only when at least one row has finished.
        t.ClearHistory.Visibility = AppHost.Show(rows.Any(r => !r.Active));
        t.List.Visibility = AppHost.Show(rows.Count > 0 || t.Preparing || t.NotStarted != null);
        // Visibility above is updated on every call. The item elements are rebuilt only when
        // something shown has changed.
        if (signature == t.HistorySignature) return;
        t.HistorySignature = signature;
        var items = new List<UIElement>();
        // The preparing row uses Guid.Empty as its job id. OnCancelBuild treats that as the
        // request still being prepared, and HistoryLine shows no push for it.
        if (t.Preparing)
            items.Add(HistoryLine(t, new BuildRow(Guid.Empty, "", false, false, null, "Preparing",
                "Sending your latest changes to Git, then requesting " + (t.IsArchive ? "an archive" : "a build"),
                true, true, false,
                "Your latest changes are being committed and pushed to Git so the build Mac can fetch them, then "
                + (t.IsArchive ? "the archive" : "the build") + " is requested.")));
        // The reason a build did not start is shown where a build row would be, so
        // tapping Run does not visibly do nothing.
        if (t.NotStarted is { } refusal) items.Add(HistoryLine(t, refusal));
        // Order is preparing row, then refusal, then builds in their filtered order.
        foreach (var r in rows) items.Add(HistoryLine(t, r));
        t.List.ItemsSource = items;
    }

    /// <summary>An icon and a word side by side, for buttons that need to say what
    /// they do rather than sit as bare glyphs.</summary>
    internal static StackPanel IconText(string glyph, string text, double size = 14)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        p.Children.Add(new FontIcon { Glyph = glyph, FontSize = size });
        p.Children.Add(new TextBlock { Text = text });
        return p;
    }

    /// <summary>
    /// Builds one history row: a coloured stripe beside an expander. Its header holds the status
    /// icon, texts and actions. Its body holds the monospaced details and a copy link.
    /// </summary>
    private UIElement HistoryLine(Tab t, BuildRow r)
    {
        // Status precedence is succeeded, failed, cancelled, and anything else gets the accent
        // colour with an empty glyph.
        var (color, glyph) = r.Succeeded ? (Themed("SystemFillColorSuccessBrush"), "\uE73E")
            : r.Failed ? (Themed("SystemFillColorCriticalBrush"), "\uEA39")
            : r.Cancelled ? (Secondary, "\uE711")
            : (Themed("AccentFillColorDefaultBrush"), "");

        // Active rows show a spinner instead of the glyph, whatever their status.
        FrameworkElement icon = r.Active
            ? new ProgressRing { Width = BodyLine, Height = BodyLine, IsActive = true }
            : new FontIcon { Glyph = glyph, FontSize = 18, Foreground = color };

        var label = new TextBlock
        {
            Text = r.Label,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
        };
        if (r.Failed) label.Foreground = color;
        var detail = new TextBlock
        {
            Text = r.Detail,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Secondary,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(label);
        text.Children.Add(detail);
        // A reason line is added only when the reason is non-empty, in the status colour.
        if (r.Reason is { Length: > 0 } reason)
            text.Children.Add(new TextBlock
            {
                Text = reason,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = color,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

        // Three columns: a fixed 28-pixel icon column, the text taking the remaining width, and
        // actions sized to their buttons.
        var header = new Grid { ColumnSpacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        header.Children.Add(icon);
        header.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (r.CanCancel)
        {
            var cancelling = _cancelling.Contains(r.JobId);
            // While this job is in _cancelling, the button says so and is disabled, so a second
            // click cannot be made.
            var cancel = new Button
            {
                Content = IconText("\uE711", cancelling ? "Cancelling..." : "Cancel"),
                IsEnabled = !cancelling,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(cancel, "CancelBuild");
            cancel.Click += (_, _) => OnCancelBuild(t, r.JobId);
            actions.Children.Add(cancel);
        }
        // Push is offered only on the build tab, only for succeeded builds, and never for the
        // Guid.Empty preparing row.
        if (r.Succeeded && !t.IsArchive && r.JobId != Guid.Empty)
        {
            var pushing = _pushing.Contains(r.JobId);
            var canPush = _connected.Count > 0 && !pushing;
            var pushed = _pushed.Contains(r.JobId);
            var push = new Button
            {
                Content = pushing ? IconText("\uE8EA", "Pushing...")
                    : pushed ? IconText("\uE73E", "Pushed")
                    : IconText("\uE8EA", "Push to Device"),
                IsEnabled = canPush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(push, "PushBuild");
            // While pushing, the button is disabled but still shows the install hint rather than
            // the connect hint.
            ToolTipService.SetToolTip(push, canPush || pushing
                ? "Install this build on the connected iOS Device without building again"
                : "Connect and unlock your iOS Device first");
            push.Click += (_, _) => OnPushBuild(r.JobId);
            actions.Children.Add(push);
        }
        // The actions column is filled only when at least one button exists.
        if (actions.Children.Count > 0)
        {
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);
        }
        AutomationProperties.SetAutomationId(label, "BuildStage");

        // A push note, when present, follows the details after a blank line, and Copy Details
        // copies that same combined text.
        var detailsText = r.Details + (_notes.TryGetValue(r.JobId, out var note) ? "\n\n" + note : "");
        var details = new TextBlock
        {
            Text = detailsText,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
        };
        AutomationProperties.SetAutomationId(details, "BuildDetails");
        var copy = new HyperlinkButton { Content = IconText("\uE8C8", "Copy Details"), Padding = new Thickness(0) };
        AutomationProperties.SetAutomationId(copy, "CopyBuildDetails");
        copy.Click += (_, _) =>
        {
            var package = new DataPackage();
            package.SetText(detailsText);
            Clipboard.SetContent(package);
        };
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = CaptionLine };
        links.Children.Add(copy);
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(details);
        body.Children.Add(links);

        // Rows are recreated whenever the signature changes, so the expanded state is restored
        // from _expanded. Expanding and Collapsed below keep that set current.
        var expander = new Expander
        {
            Header = header,
            Content = body,
            IsExpanded = _expanded.Contains(r.JobId),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(expander, "BuildItem");
        expander.Expanding += (_, _) => _expanded.Add(r.JobId);
        expander.Collapsed += (_, _) => _expanded.Remove(r.JobId);

        var stripe = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = r.Succeeded || r.Failed || r.Cancelled || r.Active ? color : Secondary,
        };
        var line = new Grid { ColumnSpacing = 4, Margin = new Thickness(0, 0, 0, 4) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.Children.Add(stripe);
        Grid.SetColumn(expander, 1);
        line.Children.Add(expander);
        return line;
    }

    // The build a tab's Cancel stops: Guid.Empty while the tab is still preparing,
    // else its live build, else an active build of this project.
    private Guid? ActiveBuildId(Tab t)
    {
        // Guid.Empty stands for the request still being prepared, which has no server job yet.
        if (t.Preparing) return Guid.Empty;
        if (t.Live is { } live && !BuildService.IsTerminal(live.Status)) return live.JobId;
        if (_project == null) return null;
        // Falls back to the first active snapshot build for this tab's destination and repository,
        // or null when there is none.
        return _snap.Builds.FirstOrDefault(b => b.Active && b.Destination == t.Destination
            && ProjectService.SameRepo(b.RepoUrl, _project!.RemoteUrl))?.JobId;
    }

    private void OnCancelRun(object sender, RoutedEventArgs e)
    {
        if (ActiveBuildId(_build) is { } id) OnCancelBuild(_build, id);
    }

    private void OnCancelArchive(object sender, RoutedEventArgs e)
    {
        if (ActiveBuildId(_archive) is { } id) OnCancelBuild(_archive, id);
    }

    // Stops a tab's run: the request still being prepared (Guid.Empty), or the job on the server.
    private async void OnCancelBuild(Tab t, Guid jobId)
    {
        // A preparing request is stopped through its cancellation source, with no server call.
        // Nothing happens if Prepare is null.
        if (jobId == Guid.Empty) { t.Prepare?.Cancel(); return; }
        if (!_cancelling.Add(jobId)) return;   // one cancel per build at a time
        // Rendering before the await shows the button as "Cancelling..." and disabled while the
        // request runs.
        Render();
        try
        {
            await _app.Api.CancelBuildAsync(jobId);
            // Refreshing after the cancel request lets the row pick up the job's new status.
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so a failed cancel re-enables the button.
            _cancelling.Remove(jobId);
            Render();
        }
    }

    // Puts an already-built build on the connected iOS device, without building it again.
    private async void OnPushBuild(Guid jobId)
    {
        // Add returns false when this job is already being pushed, so a second push is ignored.
        if (!_pushing.Add(jobId)) return;   // one push per build at a time
        // An empty signature never matches a computed one, so the build tab's rows are rebuilt to
        // show "Pushing...".
        _build.HistorySignature = "";
        Render();
        try
        {
            // The row is expanded beforehand so the resulting note is visible when the push ends.
            _expanded.Add(jobId);
            var outcome = await _app.Builds.DeployAsync(jobId, null, CancellationToken.None, true);
            // With no IPA path, no launch and no launch note, the note is just "Push: " and the
            // message. A launch adds "Launched.", and a launch note adds "Not launched: " and its
            // text.
            _notes[jobId] = (outcome.IpaPath == null ? "" : "Saved to: " + outcome.IpaPath + "\n")
                + "Push: " + outcome.Message
                + (outcome.Launched ? "\nLaunched."
                    : outcome.LaunchNote == null ? "" : "\nNot launched: " + outcome.LaunchNote);
            // A failed push also clears an earlier Pushed mark for this job.
            if (outcome.Ok) _pushed.Add(jobId); else _pushed.Remove(jobId);
        }
        catch (Exception ex) when (ex is VelroriaApiException or DeliveryException or HttpRequestException or IOException)
        {
            // Push failures of these types are recorded in the row's note instead of being shown
            // through ShowError.
            _notes[jobId] = "Push: " + ex.Message;
        }
        finally
        {
            _pushing.Remove(jobId);
            _build.HistorySignature = "";   // rebuild the row with its outcome
            Render();
        }
    }

    /// <summary>
    /// Each handler clears the history of its own tab through ClearHistoryAsync.
    /// </summary>
    private async void OnClearHistory(object sender, RoutedEventArgs e) => await ClearHistoryAsync(_build);

    private async void OnClearArchiveHistory(object sender, RoutedEventArgs e) => await ClearHistoryAsync(_archive);
}
