/*
 * Builds the project page's build-statistics view inside AnalyticsHost, from the header with its
 * range picker down to the KPI tiles, the two daily charts and the three ranked lists.
 * RenderAnalyticsCore clears the host and rebuilds everything. It feeds the project's builds, the
 * current UTC time and the chosen range to BuildAnalytics.Compute, then lays the results out with
 * the Card, KpiTile, ChartCard and OutcomeChartCard helpers. While analytics are neither loaded
 * nor failed, the same layout is drawn with skeleton placeholders, and _skelAnalytics records that
 * state. Changing the range re-renders at once, while Refresh calls LoadAnalyticsAsync with force
 * set.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;

namespace Velroria;

public sealed partial class ProjectPage : Page
{
    /// <summary>
    /// Rebuilds the whole analytics view from scratch on each call, so every control, including
    /// _rangeBox and its event handler, is created anew each time.
    /// </summary>
    void RenderAnalyticsCore()
    {
        // Clearing first means a re-render never stacks a second copy of the view under the old
        // one.
        AnalyticsHost.Children.Clear();

        // Loading renders placeholders rather than the empty state, so a page still fetching its
        // builds doesn't claim there are none.
        var loading = _skelAnalytics = !_analyticsLoaded && !_analyticsFailed;
        // When loading, an empty sequence still goes through Compute so that stats is never null.
        // Its values are unused, because the tiles draw bones and the charts and lists draw
        // skeletons.
        var builds = loading ? (IEnumerable<BuildDto>)[] : ProjectBuilds();
        var stats = BuildAnalytics.Compute(builds, DateTimeOffset.UtcNow, _analyticsDays);

        // The picker lists BuildAnalytics.Ranges in order, so a selected index maps directly back
        // to a day count in that array.
        _rangeBox = new ComboBox { MinWidth = 180 };
        foreach (var days in BuildAnalytics.Ranges)
            _rangeBox.Items.Add(BuildAnalytics.RangeLabel(days));
        // The index is set before the handler is attached, so the initial selection raises no
        // re-render. If _analyticsDays is not in Ranges, IndexOf gives -1 and nothing is selected.
        _rangeBox.SelectedIndex = Array.IndexOf(BuildAnalytics.Ranges, _analyticsDays);
        AutomationProperties.SetAutomationId(_rangeBox, "AnalyticsRange");
        _rangeBox.SelectionChanged += (_, _) =>
        {
            // Skips an empty selection and a reselection of the current range, so only a real
            // change triggers a rebuild.
            if (_rangeBox.SelectedIndex < 0 || BuildAnalytics.Ranges[_rangeBox.SelectedIndex] == _analyticsDays)
                return;
            _analyticsDays = BuildAnalytics.Ranges[_rangeBox.SelectedIndex];
            RenderAnalytics();   // local recompute, immediate
        };

        var refresh = new Button { Content = IconText("\uE72C", "Refresh", 14) };
        AutomationProperties.SetAutomationId(refresh, "AnalyticsRefresh");
        // Refresh goes through the loader with force set, unlike the range picker, which only
        // re-renders with the data already held.
        refresh.Click += async (_, _) => await LoadAnalyticsAsync(force: true);

        // The control header: title, then the range picker and refresh control.
        var header = new Grid { ColumnSpacing = 12 };
        // The star column takes the spare width for the title, which pushes the picker and refresh
        // button to the right edge.
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = _project?.Name + " Build Statistics",
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(_rangeBox, 1); header.Children.Add(_rangeBox);
        Grid.SetColumn(refresh, 2); header.Children.Add(refresh);
        AnalyticsHost.Children.Add(header);

        // A project with no builds in the chosen range is a real answer (nothing here yet, or
        // nothing in the last 24 hours) with an immediate next step: run a build.
        if (!loading && !stats.HasBuilds)
        {
            // The empty card's hint depends on the range. A range of 0 gets "run a build"; any
            // other range also suggests a longer one.
            AnalyticsHost.Children.Add(Card(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = "No Builds in This Range",
                        Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                    },
                    new TextBlock
                    {
                        Text = _analyticsDays == 0
                            ? "Run a build and its statistics appear here."
                            : "Choose a longer range, or run a build.",
                        Foreground = Secondary,
                    },
                },
            }, id: "AnalyticsEmpty"));
            // Returning here leaves only the header and the empty card, so the range picker stays
            // available to widen the range.
            return;
        }

        // Change can return null, for example when there is nothing to compare against. The
        // Average tile then falls back to "Compute time per build".
        var subtitleChange = AnalyticsText.Change(stats.AverageMinutesChange, _analyticsDays);
        // Each tuple is (automation id, icon glyph, label, value, note). Their order decides
        // placement in the 4-column grid below.
        var kpis = new[]
        {
            ("KpiBuilds", "\uE9D9", "Builds", stats.Total.ToString(),
                $"{stats.Succeeded} succeeded, {stats.Failed} failed{(stats.Cancelled > 0 ? $", {stats.Cancelled} cancelled" : "")}"),
            ("KpiSuccess", "\uE73E", "Success Rate", AnalyticsText.Percent(stats.SuccessRate),
                stats.InProgress > 0 ? $"{stats.InProgress} still running" : "Of builds that finished"),
            ("KpiAverage", "\uE916", "Average Build Time", AnalyticsText.Minutes(stats.AverageMinutes),
                subtitleChange ?? "Compute time per build"),
            ("KpiMedian", "\uE9D2", "Median Build Time", AnalyticsText.Minutes(stats.MedianMinutes),
                stats.P90Minutes is not null ? $"90% finish within {AnalyticsText.Minutes(stats.P90Minutes)}" : ""),
            ("KpiTotal", "\uE823", "Build Minutes Used", AnalyticsText.Minutes(stats.TotalMinutes),
                $"Peak day {AnalyticsText.Minutes(stats.PeakDayMinutes)}"),
            ("KpiWait", "\uE917", "Average Wait for a Mac", AnalyticsText.Wait(stats.AverageWaitSeconds),
                "From request to start"),
            ("KpiLongest", "\uE9F9", "Longest Build", AnalyticsText.Minutes(stats.LongestMinutes),
                stats.Slowest.Count > 0 ? stats.Slowest[0].Branch : ""),
            ("KpiArchives", "\uE898", "Archives and Builds", $"{stats.Archives} / {stats.Builds}",
                "Uploaded to Apple / run for a device"),
        };
        var tileGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (var c = 0; c < 4; c++)
            tileGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        tileGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        tileGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        foreach (var (id, glyph, label, value, note) in kpis)
        {
            // While loading, the note is blanked and KpiTile draws bones in place of the value and
            // note.
            var tile = KpiTile(id, glyph, label, value, loading ? "" : note, loading);
            // Position comes from the tile's index. Index 5 gives column 5 % 4 = 1 and row 5 / 4 =
            // 1, so the eight tiles fill two rows of four.
            Grid.SetColumn(tile, Array.IndexOf(kpis, (id, glyph, label, value, note)) % 4);
            Grid.SetRow(tile, Array.IndexOf(kpis, (id, glyph, label, value, note)) / 4);
            tileGrid.Children.Add(tile);
        }
        AnalyticsHost.Children.Add(tileGrid);

        // Charts, drawn with plain shapes.
        var duration = new Grid { ColumnSpacing = 12 };
        duration.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        duration.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The minutes chart gets bar values and tooltips as two parallel lists, both built from
        // stats.PerDay in the same order. ChartCard relies on them having equal length.
        var minutes = loading
            ? SkeletonChart("Build Minutes per Day")
            : ChartCard("Build Minutes per Day", "ChartMinutes",
                stats.PerDay.Select(d => (double)d.Minutes).ToList(),
                stats.PerDay.Select(d => (d.Day, $"{d.Day:ddd d MMM}: {AnalyticsText.Minutes(d.Minutes)} over {d.Total} build{(d.Total == 1 ? "" : "s")}")).ToList(),
                Themed("AccentFillColorDefaultBrush"));
        var outcomes = loading
            ? SkeletonChart("Builds per Day", legend: true)
            : OutcomeChartCard(stats);
        Grid.SetColumn(outcomes, 1);
        duration.Children.Add(minutes);
        duration.Children.Add(outcomes);
        AnalyticsHost.Children.Add(duration);

        // Ranked lists below the charts.
        var bottom = new Grid { ColumnSpacing = 12 };
        for (var c = 0; c < 3; c++)
            bottom.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The skeleton branch returns before any list reads stats, whose lists are empty while
        // loading.
        if (loading)
        {
            var failures = SkeletonList("Failures by Stage");
            var branches = SkeletonList("Branches");
            var slowest = SkeletonList("Slowest Builds");
            Grid.SetColumn(branches, 1);
            Grid.SetColumn(slowest, 2);
            bottom.Children.Add(failures);
            bottom.Children.Add(branches);
            bottom.Children.Add(slowest);
            AnalyticsHost.Children.Add(bottom);
            return;
        }
        // Each stage's bar fraction is its count over the largest count. With counts 6 and 3, the
        // bars are 1.0 and 0.5. With no failures, a single text line takes the place of the bars.
        var byStage = ListCard("Failures by Stage", "FailuresByStage", stats.FailureStages.Count == 0
            ? [Line("No failures in this range.", "")]
            : stats.FailureStages.Select(f => Line(AnalyticsText.Stage(f.Stage), f.Count.ToString(),
                (double)f.Count / stats.FailureStages.Max(x => x.Count))).ToList());
        var byBranch = ListCard("Branches", "BranchList", stats.Branches.Select(b => Line(b.Branch, $"{b.Builds} · {AnalyticsText.Minutes(b.Minutes)}",
            (double)b.Builds / stats.Branches.Max(x => x.Builds))).ToList());
        // Bars are scaled against Slowest[0], which this code treats as the longest build, as does
        // the Longest Build tile's note.
        var slow = ListCard("Slowest Builds", "SlowestBuilds", stats.Slowest.Select(b => Line($"{b.Branch} · {b.At.ToLocalTime():d MMM}",
            AnalyticsText.Minutes(b.Minutes), (double)(b.Minutes / stats.Slowest[0].Minutes))).ToList());
        Grid.SetColumn(byBranch, 1);
        Grid.SetColumn(slow, 2);
        bottom.Children.Add(byStage);
        bottom.Children.Add(byBranch);
        bottom.Children.Add(slow);
        AnalyticsHost.Children.Add(bottom);
    }

    // --------------------------------------------------------------------------------------- //
    // Visual helpers                                                                           //
    // --------------------------------------------------------------------------------------- //

    Border Card(UIElement content, string? id = null)
    {
        // Shared card chrome for tiles, charts, lists and the empty state. KpiTile overrides the
        // padding afterward.
        var border = new Border
        {
            Background = Themed("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Themed("CardStrokeColorDefaultBrush"),
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(16, 14, 16, 14),
            Child = content,
        };
        // The automation id is set only when a caller passes one.
        if (id is not null) AutomationProperties.SetAutomationId(border, id);
        return border;
    }

    // A `loading` tile's value and note are grey bones in `KpiValueLine`/`CaptionLine`-tall
    // lanes, the same lanes the real texts occupy, so the tile is the same height either way.
    Border KpiTile(string id, string glyph, string label, string value, string note, bool loading = false)
    {
        // The heading has a fixed height, matching the fixed-height value and note lanes below, so
        // every tile measures the same.
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = 18 };
        heading.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Themed("AccentFillColorDefaultBrush") });
        heading.Children.Add(new TextBlock
        {
            Text = label,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = Secondary,
        });

        UIElement valueRow, noteRow;
        // The loading branch puts bones inside the same KpiValueLine and CaptionLine heights as
        // the real text. Swapping in data therefore does not shift the layout.
        if (loading)
        {
            valueRow = new Grid { Height = KpiValueLine, Children =
            {
                Bone(76, 24, KpiValueLine),
            } };
            noteRow = new Grid { Height = CaptionLine, Children =
            {
                Bone(150, 10, CaptionLine),
            } };
        }
        else
        {
            var valueText = new TextBlock
            {
                Text = value,
                Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The value text gets its own automation id, the tile id plus "Value", apart from the
            // tile's id set by Card.
            AutomationProperties.SetAutomationId(valueText, id + "Value");
            valueRow = new Grid { Height = KpiValueLine, Children = { valueText } };
            noteRow = new Grid
            {
                Height = CaptionLine,
                Children =
                {
                    new TextBlock
                    {
                        Text = note,
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                        Foreground = Secondary,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
        }

        var stack = new StackPanel { Spacing = 4, Children = { heading, valueRow, noteRow } };
        var tile = Card(stack, id);
        // Tiles use tighter padding than Card's default of 16 by 14.
        tile.Padding = new(14, 12, 14, 12);
        return tile;
    }

    Border ChartCard(string title, string id, IReadOnlyList<double> values, IReadOnlyList<(DateOnly Day, string Tip)> tips, Brush brush)
    {
        // The floor of 0.0001 keeps the division below finite when the list is empty or every
        // value is zero.
        var peak = Math.Max(values.Count == 0 ? 0 : values.Max(), 0.0001);
        var grid = new Grid
        {
            Height = ChartHeight,
            ColumnSpacing = values.Count > 45 ? 0 : 2,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        for (var i = 0; i < values.Count; i++)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            // A bar's height is its share of the peak times ChartHeight - 4, with a minimum of 3.
            // A day at a quarter of the peak gets a quarter of that height. A zero day gets a
            // 2-pixel stub in stroke colour, so it stays visible but distinct from a small value.
            var height = values[i] <= 0 ? 2 : Math.Max(3, values[i] / peak * (ChartHeight - 4));
            var bar = new Border
            {
                Height = height,
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new(2, 2, 0, 0),
                Background = values[i] <= 0 ? Themed("ControlStrokeColorDefaultBrush") : brush,
            };
            // tips[i] is read for every value, so tips must have at least as many entries as
            // values.
            ToolTipService.SetToolTip(bar, tips[i].Tip);
            Grid.SetColumn(bar, i);
            grid.Children.Add(bar);
        }
        // The axis labels come from the first and last tip's day and are blank when there are no
        // values. The footer shows the peak converted to decimal.
        return Card(ChartBody(title, id, grid,
            values.Count == 0 ? "" : $"{tips[0].Day:d MMM}",
            values.Count == 0 ? "" : $"{tips[^1].Day:d MMM}",
            "Peak " + AnalyticsText.Minutes((decimal)peak)));
    }

    Border OutcomeChartCard(BuildStats stats)
    {
        var grid = new Grid
        {
            Height = ChartHeight,
            ColumnSpacing = stats.PerDay.Count > 45 ? 0 : 2,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // The peak is floored at 1 so a range with no builds does not divide by zero.
        var peak = Math.Max(stats.PeakDayBuilds, 1);
        for (var i = 0; i < stats.PerDay.Count; i++)
        {
            var day = stats.PerDay[i];
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            // Adds one coloured segment per outcome, sized like ChartCard's bars but against the
            // daily build peak. A zero count adds nothing, and any non-zero count is at least 3
            // pixels tall.
            void Seg(int n, string brush)
            {
                if (n <= 0) return;
                stack.Children.Add(new Border
                {
                    Height = Math.Max(3, (double)n / peak * (ChartHeight - 4)),
                    Background = Themed(brush),
                });
            }
            // The stack is bottom-aligned and fills top-down in call order. Succeeded therefore
            // sits at the base, with cancelled and then failed above it.
            Seg(day.Failed, "SystemFillColorCriticalBrush");
            Seg(day.Cancelled, "TextFillColorTertiaryBrush");
            Seg(day.Succeeded, "SystemFillColorSuccessBrush");
            // A day with no builds gets the same 2-pixel stub as the minutes chart.
            if (stack.Children.Count == 0)
                stack.Children.Add(new Border { Height = 2, Background = Themed("ControlStrokeColorDefaultBrush") });
            ToolTipService.SetToolTip(stack,
                $"{day.Day:ddd d MMM}: {day.Succeeded} succeeded, {day.Failed} failed"
                + (day.Cancelled > 0 ? $", {day.Cancelled} cancelled" : ""));
            Grid.SetColumn(stack, i);
            grid.Children.Add(stack);
        }
        // The legend sits below the chart inside the same card.
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        legend.Children.Add(Swatch("Succeeded", "SystemFillColorSuccessBrush"));
        legend.Children.Add(Swatch("Failed", "SystemFillColorCriticalBrush"));
        legend.Children.Add(Swatch("Cancelled", "TextFillColorTertiaryBrush"));
        var body = ChartBody("Builds per Day", "ChartOutcomes", grid,
            stats.PerDay.Count == 0 ? "" : $"{stats.PerDay[0].Day:d MMM}",
            stats.PerDay.Count == 0 ? "" : $"{stats.PerDay[^1].Day:d MMM}",
            $"Peak {stats.PeakDayBuilds}");
        ((StackPanel)body).Children.Add(legend);
        // No id is passed to Card here. The "ChartOutcomes" id goes to ChartBody instead.
        return Card(body);
    }
}
