/*
 * Builds the App Store Connect tab of the project page from the loaded overview in _asc, which is
 * null until a load finishes. RenderSubmissionCore always draws an action row first: the app name,
 * an app chooser, a link and a refresh button. It then shows an error bar if _ascError is set, and
 * one of four bodies: a skeleton, a not-checked card, a no-app card, or the full layout. The full
 * layout puts StatusCard and ReviewHistoryCard in a narrower left column and TestFlightCard in a
 * wider right one. ToneIcon supplies the icon and brush for every status shown. Choosing an app or
 * pressing refresh calls LoadSubmissionAsync(true).
 */
using System;
using System.Linq;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Velroria;

public sealed partial class ProjectPage : Page
{
    (string Glyph, Brush Brush) ToneIcon(StatusTone tone) => tone switch
    {
        StatusTone.Good => ("\uE73E", Themed("SystemFillColorSuccessBrush")),
        StatusTone.Bad => ("\uEA39", Themed("SystemFillColorCriticalBrush")),
        StatusTone.Attention => ("\uE7BA", Themed("SystemFillColorCautionBrush")),
        StatusTone.Busy => ("\uE823", Themed("AccentFillColorDefaultBrush")),
        _ => ("\uE946", Secondary),
    };

    /// <summary>
    /// Takes the title, detail text and tone from SubmissionModel.Current over all versions and
    /// submissions. Below a caption it stacks an icon and title row, an optional detail line and an
    /// optional last-submitted line.
    /// </summary>
    Border StatusCard(AscOverviewDto o)
    {
        var line = SubmissionModel.Current(o.Versions, o.Submissions);
        var (glyph, brush) = ToneIcon(line.Tone);
        // Uses the first submission as the list gives it, without sorting. It is null when there
        // are no submissions, and then the date line is left out.
        var latest = o.Submissions.FirstOrDefault();

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        title.Children.Add(new FontIcon { Glyph = glyph, FontSize = 22, Foreground = brush });
        title.Children.Add(Id(new TextBlock
        {
            Text = line.Title,
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }, "ReviewStatusTitle"));

        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(new TextBlock
        {
            Text = "Current Review Status", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Secondary,
        });
        card.Children.Add(title);
        // An empty detail text adds no line, so the title stands alone.
        if (line.Text.Length > 0)
            card.Children.Add(Id(new TextBlock { Text = line.Text, TextWrapping = TextWrapping.Wrap, Foreground = Secondary }, "ReviewStatusText"));
        // This matches only when a first submission exists and has a date. The date is shown in
        // local time as day, short month, year and 12-hour clock.
        if (latest?.SubmittedDate is { } submitted)
            card.Children.Add(new TextBlock
            {
                Text = $"Last submitted {submitted.ToLocalTime():d MMM yyyy, h:mm tt}",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = Secondary,
            });
        return Card(card, "ReviewStatusCard");
    }

    /// <summary>
    /// Adds one row per submission in list order. Versions that no submission names then go under
    /// an "Other Versions" caption.
    /// </summary>
    Border ReviewHistoryCard(AscOverviewDto o)
    {
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(new TextBlock
        {
            Text = "Review History",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
        });

        // The empty message needs both lists to be empty. If there are versions but no
        // submissions, they show under Other Versions without this message.
        if (o.Submissions.Count == 0 && o.Versions.Count == 0)
            card.Children.Add(new TextBlock
            {
                Text = "Nothing has been submitted for review yet.",
                Foreground = Secondary,
            });

        foreach (var s in o.Submissions)
        {
            // Links a submission to its first listed version string only. v is null when the
            // submission lists no versions or no overview version has that string.
            var v = s.Versions.Count > 0
                ? o.Versions.FirstOrDefault(v => v.VersionString == s.Versions[0]) : null;
            // The version's own state once it has succeeded or failed,
            // otherwise the submission's state
            var shown = v != null
                && SubmissionModel.Tone(v.State) is StatusTone.Good or StatusTone.Bad
                ? v.State : s.State;
            // The icon and the state name in the label both come from shown, so they always agree.
            var (glyph, brush) = ToneIcon(SubmissionModel.Tone(shown));

            // Uses a fixed 22-wide icon column, and the text takes the remaining width.
            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8), Background = Themed("ControlFillColorDefaultBrush"), CornerRadius = new CornerRadius(4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = brush, VerticalAlignment = VerticalAlignment.Center };
            var text = new StackPanel();
            // Reads "Version X · State", or "Submission · State" when the submission lists no
            // version.
            text.Children.Add(new TextBlock
            {
                Text = (s.Versions.Count > 0 ? "Version " + s.Versions[0] : "Submission") + "  ·  " + SubmissionModel.StateName(shown),
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            });
            text.Children.Add(new TextBlock
            {
                Text = s.SubmittedDate is { } d ? $"Submitted {d.ToLocalTime():d MMM yyyy, h:mm tt}" : "Not submitted yet",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = Secondary,
            });
            // Puts the text in column 1; the icon stays in column 0 by default.
            Grid.SetColumn(text, 1);
            row.Children.Add(icon);
            row.Children.Add(text);
            card.Children.Add(Id(row, "ReviewHistoryItem"));
        }

        // Versions never put into a review, e.g. prepared but never submitted
        var submitted = o.Submissions.SelectMany(x => x.Versions).ToHashSet();
        // Every version in every submission's list counts as submitted. A version listed second in
        // a submission therefore appears neither here nor in a row label.
        var unsubmitted = o.Versions.Where(v => !submitted.Contains(v.VersionString)).ToList();
        if (unsubmitted.Count > 0)
        {
            card.Children.Add(new TextBlock
            {
                Text = "Other Versions", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = Secondary, Margin = new Thickness(0, 6, 0, 0),
            });
            foreach (var v in unsubmitted)
            {
                var (glyph, brush) = ToneIcon(SubmissionModel.Tone(v.State));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(10, 4, 10, 4) };
                row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = brush });
                row.Children.Add(new TextBlock { Text = $"Version {v.VersionString}  ·  {SubmissionModel.StateName(v.State)}" });
                card.Children.Add(Id(row, "VersionItem"));
            }
        }
        return Card(card, "ReviewHistoryCard");
    }

    /// <summary>
    /// The header holds the title and, when needed, a compliance warning. Each build is drawn by
    /// TestFlightBuildItem with the whole overview passed along.
    /// </summary>
    Border TestFlightCard(AscOverviewDto o)
    {
        var card = new StackPanel { Spacing = 8 };
        // The grid has no column definitions, so both header texts share one cell. Left and right
        // alignment keep them apart.
        var header = new Grid();
        header.Children.Add(new TextBlock
        {
            Text = "TestFlight Builds",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Counts the builds for which SubmissionModel.NeedsCompliance is true. A count of 1 gives
        // the singular text, 3 gives "3 builds need…", and 0 hides the warning.
        var needed = o.Builds.Count(SubmissionModel.NeedsCompliance);
        if (needed > 0)
            header.Children.Add(Id(new TextBlock
            {
                Text = needed == 1 ? "1 build needs an export compliance answer" : $"{needed} builds need an export compliance answer",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = Themed("SystemFillColorCautionBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            }, "ComplianceNeeded"));
        card.Children.Add(header);

        // With no builds this message shows and the loop below adds nothing.
        if (o.Builds.Count == 0)
            card.Children.Add(new TextBlock
            {
                Text = "No builds have been uploaded to App Store Connect for this app. Use the Archive tab to upload one.",
                Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
            });

        foreach (var b in o.Builds)
            card.Children.Add(TestFlightBuildItem(o, b));
        return Card(card, "TestFlightCard");
    }

    // The App Store Connect overview: status, version history and TestFlight builds.
    void RenderSubmissionCore()
    {
        // Everything is rebuilt on each render, so old controls are cleared first.
        SubmissionHost.Children.Clear();
        // The skeleton shows only while there is neither data nor an error. An error with no data
        // shows the error bar and then the not-checked card.
        _skelSubmission = _asc == null && _ascError == null;
        var o = _asc;

        // One row: the app (a chooser when there's a choice), App Store Connect, refresh
        var actions = new Grid { ColumnSpacing = 12 };
        // Column 0 stretches for the app name. The three Auto columns size to the chooser, link
        // and refresh button, and take no width when a control is absent.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
        };
        left.Children.Add(new FontIcon { Glyph = "\uE774", FontSize = 16, Foreground = Themed("AccentFillColorDefaultBrush") });
        // Shows "Name · BundleId" once an app is open, otherwise a generic heading.
        left.Children.Add(Id(new TextBlock
        {
            Text = o?.App is { } open ? $"{open.Name}  ·  {open.BundleId}" : "App Store Connect",
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        }, "SubmissionAppName"));
        actions.Children.Add(left);

        // A chooser appears when apps exist and either there is more than one or none is chosen
        // yet. A single app that is already chosen gets no chooser.
        if (o?.Apps is { Count: > 0 } apps && (apps.Count > 1 || o.App == null))
        {
            var choose = Id(new ComboBox
            {
                MinWidth = 220,
                PlaceholderText = "Choose an App",
            }, "SubmissionApp");
            foreach (var a in apps)
                choose.Items.Add(a.Name);
            // An index of -1 shows the placeholder. This happens when no app is chosen or when the
            // open app's Id is not in the list. Setting the index before the handler is attached
            // keeps it from starting a reload.
            choose.SelectedIndex = o.App == null ? -1 : apps.ToList().FindIndex(x => x.Id == o.App.Id);
            choose.SelectionChanged += async (_, _) =>
            {
                // Ignores a cleared selection and a reselection of the app already open. o is the
                // overview captured when this render ran.
                if (choose.SelectedIndex < 0 || apps[choose.SelectedIndex].Id == o.App?.Id) return;
                _ascAppId = apps[choose.SelectedIndex].Id;
                // Saves the choice on the project and replaces _project with the result. Without a
                // project, only _ascAppId changes before the reload.
                if (_project != null)
                    _project = _app.Projects.SetAscApp(_project.Id, _ascAppId);
                await LoadSubmissionAsync(true);
            };
            Grid.SetColumn(choose, 1);
            actions.Children.Add(choose);
        }

        if (o?.App is { } openApp)
        {
            var openAsc = Id(new HyperlinkButton
            {
                Content = IconText("\uE8A7", "Open in App Store Connect", 14),
                NavigateUri = new(SubmissionModel.AppStoreConnectUrl(openApp.Id)),
                Padding = new Thickness(0),
            }, "OpenAppStoreConnect");
            Grid.SetColumn(openAsc, 2);
            actions.Children.Add(openAsc);
        }

        // While a check is running, the button is disabled and reads "Checking...". A render with
        // _ascBusy unset re-enables it.
        var refresh = Id(new Button
        {
            Content = IconText("\uE72C", _ascBusy ? "Checking..." : "Refresh", 14),
            IsEnabled = !_ascBusy,
        }, "SubmissionRefresh");
        refresh.Click += async (_, _) => await LoadSubmissionAsync(true);
        Grid.SetColumn(refresh, 3);
        actions.Children.Add(refresh);
        SubmissionHost.Children.Add(actions);

        // The error bar sits above whichever body follows, including older data that is still in
        // _asc.
        if (_ascError != null)
            SubmissionHost.Children.Add(Id(new InfoBar
            {
                Severity = InfoBarSeverity.Error, IsOpen = true, IsClosable = false, Message = _ascError,
            }, "SubmissionError"));

        // The skeleton replaces the body entirely, so nothing below runs.
        if (_skelSubmission) { SubmissionHost.Children.Add(SkeletonSubmission()); return; }

        // Not loaded yet: say so rather than implying the app has no submissions.
        if (o == null)
        {
            // Says whether a check is running or has not happened, rather than showing empty
            // lists.
            var idle = new StackPanel { Spacing = 6 };
            idle.Children.Add(new TextBlock
            {
                Text = _ascBusy ? "Checking App Store Connect..." : "Not Checked Yet",
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            });
            idle.Children.Add(new TextBlock
            {
                Text = "Velroria reads your app's review status and TestFlight builds from App Store Connect.",
                Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
            });
            SubmissionHost.Children.Add(Card(idle));
            return;
        }

        // No app is chosen for this project, so there's no app to show.
        if (o.App == null)
        {
            var none = new StackPanel { Spacing = 6 };
            // The heading and advice depend on whether the account has any apps at all or just
            // none chosen for this project.
            none.Children.Add(new TextBlock
            {
                Text = o.Apps.Count == 0 ? "No Apps in App Store Connect" : "Choose Which App This Project Is",
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            });
            none.Children.Add(new TextBlock
            {
                Text = o.Apps.Count == 0
                    ? "Your App Store Connect account has no apps yet. Create the app there with this project's bundle identifier, then refresh."
                    : "No app in App Store Connect uses this project's bundle identifier. Choose the app above, or create it in App Store Connect with the same bundle identifier.",
                Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
            });
            SubmissionHost.Children.Add(Id(Card(none), "SubmissionNoApp"));
            return;
        }

        // Submission status beside TestFlight builds.
        var grid = new Grid { ColumnSpacing = 16 };
        // Splits the width 2:3 between the status column and the TestFlight builds.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var statusColumn = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Top };
        statusColumn.Children.Add(StatusCard(o));
        statusColumn.Children.Add(ReviewHistoryCard(o));
        var right = TestFlightCard(o);
        Grid.SetColumn(right, 1);
        grid.Children.Add(statusColumn);
        grid.Children.Add(right);
        SubmissionHost.Children.Add(grid);
    }
}
