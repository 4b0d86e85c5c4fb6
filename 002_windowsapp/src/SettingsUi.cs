/*
 * Builds WinUI settings screens in code. Static factory methods return themed text, cards, rows,
 * buttons, headers, an avatar, a usage meter and an InfoBar, and most can take a UI Automation id.
 * Colours come through Res, which hands the key to AppHost.ThemedBrush, and text styles are read
 * by key from the application resources. Row is the building block under NavRow, and Card stacks
 * the rows it is given with dividers between them. Shimmer supplies one sliding gradient brush for
 * loading placeholders: every bone it makes paints with that shared brush, and Start/Stop run the
 * single storyboard that moves them all together.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Brush = Microsoft.UI.Xaml.Media.Brush;

namespace Velroria;

internal static class SettingsUi
{
    /// <summary>Themed brush by resource key, so settings regions follow the app palette.</summary>
    public static Brush Res(string key) => AppHost.ThemedBrush(key);

    /// <summary>
    /// The resource is cast to Style; callers here pass the built-in WinUI text and button style
    /// keys.
    /// </summary>
    private static Style StyleOf(string key) => (Style)Application.Current.Resources[key];

    /// <summary>AutomationId makes each control addressable from the UIA tree.</summary>
    public static void Id(DependencyObject o, string id) => o.SetValue(AutomationProperties.AutomationIdProperty, id);

    /// <summary>
    /// Clears every child so a screen can be rebuilt from scratch by adding freshly built elements
    /// to the same panel.
    /// </summary>
    public static void Reset(StackPanel body) => body.Children.Clear();

    /// <summary>A small bold caption that introduces a settings group.</summary>
    public static TextBlock Section(string text, string? id = null)
    {
        // The 16 px top margin separates one group from the previous card, and the 2 px bottom
        // margin keeps the caption close to the card it introduces.
        var t = new TextBlock
        {
            Text = text,
            Margin = new Thickness(4, 16, 0, 2),
            Style = StyleOf("BodyStrongTextBlockStyle"),
            Foreground = Res("TextFillColorSecondaryBrush"),
        };
        // With a null id no AutomationId is set, and the caption is left out of the id-addressable
        // set.
        if (id != null) Id(t, id);
        return t;
    }

    /// <summary>Small secondary text placed beneath a card or a row.</summary>
    public static TextBlock Note(string text, string? id = null)
    {
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Style = StyleOf("CaptionTextBlockStyle"),
            Foreground = Res("TextFillColorSecondaryBrush"),
            Margin = new Thickness(4, 2, 4, 0),
        };
        if (id != null) Id(t, id);
        return t;
    }

    /// <summary>A card hosting rows separated by dividers.</summary>
    public static Border Card(params UIElement[] rows)
    {
        // A divider goes in only before the second and later rows, so n rows give n−1 dividers.
        // Three rows become row, divider, row, divider, row, and zero rows give an empty card.
        var stack = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            if (i > 0)
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Background = Res("DividerStrokeColorDefaultBrush"),
                    Margin = new Thickness(52, 0, 0, 0),
                });
            stack.Children.Add(rows[i]);
        }
        return new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("CardStrokeColorDefaultBrush"),
            Background = Res("CardBackgroundFillColorDefaultBrush"),
        };
    }

    /// <summary>Secondary value text on the trailing side of a row.</summary>
    public static TextBlock Value(string text, string? id = null)
    {
        // MaxWidth 320 makes long values wrap rather than widen the Auto trailing column and
        // squeeze the title column of the Row it sits in.
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            MaxWidth = 320,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("TextFillColorSecondaryBrush"),
        };
        if (id != null) Id(t, id);
        return t;
    }

    /// <summary>
    /// A settings-style row: a fixed 28 px glyph slot, the flexing
    /// title/subtitle column, then the trailing content aligned to the right.
    /// The glyph slot is reserved even for rows that pass no icon, so titles
    /// line up down the card.
    /// </summary>
    public static Grid Row(string? glyph, string title, string? subtitle = null, FrameworkElement? trailing = null, string? id = null)
    {
        // MinHeight 56 gives rows without a subtitle the same minimum height as two-line ones.
        var grid = new Grid
        {
            Padding = new Thickness(16, 12, 16, 12),
            ColumnSpacing = 16,
            MinHeight = 56,
        };
        // Columns are a fixed 28 px glyph slot, a star column that takes the remaining width, and
        // an Auto column sized by the trailing content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon is added even when glyph is null, and with no Grid.SetColumn call it stays in
        // column 0.
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Res("TextFillColorSecondaryBrush"),
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var titleText = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        // The id is stamped on the title TextBlock, not on the grid, so automation reads the title
        // text through it.
        if (id != null) Id(titleText, id);
        text.Children.Add(titleText);
        // A null or empty subtitle adds nothing, leaving a single-line title column.
        if (!string.IsNullOrEmpty(subtitle))
        {
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                TextWrapping = TextWrapping.Wrap,
                Style = StyleOf("CaptionTextBlockStyle"),
                Foreground = Res("TextFillColorSecondaryBrush"),
            });
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (trailing != null)
        {
            // Any vertical alignment the caller set on the trailing element is overwritten here.
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    /// <summary>
    /// A row that navigates, ending in a chevron. A transparent full-width
    /// button, so the whole row is clickable.
    /// </summary>
    public static Button NavRow(string glyph, string title, string? subtitle, string? value, Action onClick, string id)
    {
        // The trailing panel holds the optional value text followed by the icon. Row later centres
        // it vertically in the Auto column.
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        // An empty or null value adds no text, so the trailing area holds only the icon.
        if (!string.IsNullOrEmpty(value)) right.Children.Add(Value(value));
        right.Children.Add(new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 12,
            Foreground = Res("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Zero padding and Stretch alignment let the Row fill the whole button. The row's own
        // 16/12 padding then sets the spacing, and the square corners keep the button flush with
        // the card edges.
        var button = new Button
        {
            Content = Row(glyph, title, subtitle, right),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(0),
        };
        Id(button, id);
        // The accessible name is the title alone; subtitle and value are not part of it.
        button.SetValue(AutomationProperties.NameProperty, title);
        // Sender and event args are discarded, and onClick runs on every click.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Standard push button, optionally in the accent style.</summary>
    public static Button ActionButton(string text, Action onClick, string id, bool accent = false, string? glyph = null)
    {
        // When a glyph is given, the icon comes before the text in the horizontal content.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (glyph != null) content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
        content.Children.Add(new TextBlock { Text = text });

        var button = new Button
        {
            Content = content,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Without accent the button keeps the default Button style.
        if (accent) button.Style = StyleOf("AccentButtonStyle");
        Id(button, id);
        // The accessible name is the label text, not the whole StackPanel content.
        button.SetValue(AutomationProperties.NameProperty, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Screen title row with an optional back arrow. <paramref name="titleId"/>
    /// stamps the title text with a stable automation id so automation
    /// can read which screen is showing.
    /// </summary>
    public static Grid Header(string title, string? subtitle, Action? back, string titleId)
    {
        // With no back action nothing goes into the Auto column, so it takes no width and the
        // title starts at the left.
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 4),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (back != null)
        {
            // A 40 × 40 transparent button with zero padding centres the icon and shows no filled
            // background.
            var b = new Button
            {
                Content = new FontIcon { Glyph = "\uE72B", FontSize = 16 },
                Width = 40,
                Height = 40,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Every header with a back button uses this same fixed id, so automation can only tell
            // them apart when one such header is on screen at a time.
            Id(b, "BackButton");
            b.SetValue(AutomationProperties.NameProperty, "Back");
            ToolTipService.SetToolTip(b, "Back");
            b.Click += (_, _) => back();
            grid.Children.Add(b);
        }

        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var t = new TextBlock { Text = title, Style = StyleOf("TitleTextBlockStyle") };
        // titleId is required and always stamped, unlike the optional ids elsewhere.
        Id(t, titleId);
        labels.Children.Add(t);
        if (!string.IsNullOrEmpty(subtitle))
            labels.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = Res("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);
        return grid;
    }

    /// <summary>A solid-circle initial in the brand colour — the settings identity avatar.</summary>
    public static Grid Avatar(string initial, double size, string? id = null)
    {
        // One size drives the grid and the circle, and the letter's font scales with it: size 40
        // gives 40 × 0.42 = 16.8.
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Fill = Res("BrandBrush"),
            Width = size,
            Height = size,
        });
        var letter = new TextBlock
        {
            Text = initial,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontWeight = FontWeights.SemiBold,
            FontSize = size * 0.42,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The id goes on the letter, so automation reads the initial itself.
        if (id != null) Id(letter, id);
        grid.Children.Add(letter);
        return grid;
    }

    /// <summary>
    /// The plan-usage meter: a percentage bar under a "Current Session" label,
    /// with a caption beneath. The bar shows paused or error styling according
    /// to the usage level.
    /// </summary>
    public static Border UsageMeter(Client.AccountOverview o)
    {
        // The header Grid has no column definitions, so both TextBlocks share one cell. The label
        // keeps its default left alignment and the usage text is right-aligned, which puts them at
        // opposite ends of one line.
        var header = new Grid();
        header.Children.Add(new TextBlock { Text = "Current Session", Style = StyleOf("BodyStrongTextBlockStyle") });
        var usage = new TextBlock
        {
            Text = o.UsageText,
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = StyleOf("CaptionTextBlockStyle"),
            Foreground = Res("TextFillColorSecondaryBrush"),
        };
        Id(usage, "UsagePercentText");
        header.Children.Add(usage);

        // Minimum 0 and Maximum 100 make UsagePercent read as a percentage of the bar.
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = o.UsagePercent,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            ShowPaused = o.UsageLevel == Client.UsageLevel.Warning,
            ShowError = o.UsageLevel == Client.UsageLevel.Full,
        };
        Id(bar, "UsageBar");

        var caption = new TextBlock
        {
            Text = o.UsageCaption,
            TextWrapping = TextWrapping.Wrap,
            Style = StyleOf("CaptionTextBlockStyle"),
            Foreground = Res("TextFillColorSecondaryBrush"),
        };
        Id(caption, "UsageCaption");

        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(16) };
        stack.Children.Add(header);
        stack.Children.Add(bar);
        stack.Children.Add(caption);

        // The border uses the same radius, stroke and fill as Card, so the meter looks like the
        // other cards.
        return new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("CardStrokeColorDefaultBrush"),
            Background = Res("CardBackgroundFillColorDefaultBrush"),
        };
    }

    /// <summary>An InfoBar, hidden until a message is shown.</summary>
    public static InfoBar Bar(InfoBarSeverity severity, string id)
    {
        // The bar starts closed; a caller sets its content and opens it later, and IsClosable lets
        // the user dismiss it.
        var bar = new InfoBar
        {
            Severity = severity,
            IsOpen = false,
            IsClosable = true,
            Margin = new Thickness(0, 4, 0, 0),
        };
        Id(bar, id);
        return bar;
    }

    /// <summary>Open a remote web page externally. Fire-and-forget: a launch failure is not recoverable for the caller.</summary>
    public static async void Open(string url)
    {
        try
        {
            // The bool returned by LaunchUriAsync is ignored. new Uri throws UriFormatException
            // for a malformed string, which the filter below catches; other exception types are
            // not caught here.
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }
        catch (Exception e) when (e is UriFormatException or InvalidOperationException)
        {
            // A malformed URL or a failed launch; nothing to do.
        }
    }
}

/// <summary>
/// Placeholder bone with a gentle horizontal shimmer, for loading states.
/// The gradient slides through a plain Storyboard.
/// </summary>
internal sealed class Shimmer
{
    /// <summary>
    /// Every bone from this instance paints with this one brush, so all bones shimmer in step.
    /// </summary>
    public LinearGradientBrush Brush { get; }
    /// <summary>
    /// The translate is the brush's RelativeTransform, so X is in units of the painted element's
    /// width: X = 1 shifts the gradient one full width.
    /// </summary>
    private readonly TranslateTransform _slide = new();
    private readonly Storyboard _story = new();
    /// <summary>
    /// _running keeps Start and Stop from calling Begin or Stop twice in a row.
    /// </summary>
    private bool _running;

    public Shimmer()
    {
        // The cast assumes the themed primary text brush is a SolidColorBrush. Only its RGB is
        // kept, and alpha is set to 36/255 (about 14%) for the base and 68/255 (about 27%) for the
        // highlight.
        Windows.UI.Color peak = ((SolidColorBrush)AppHost.ThemedBrush("TextFillColorPrimaryBrush")).Color;
        Windows.UI.Color mid = Windows.UI.Color.FromArgb(36, peak.R, peak.G, peak.B);
        Windows.UI.Color hi = Windows.UI.Color.FromArgb(68, peak.R, peak.G, peak.B);
        Brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 0),
            RelativeTransform = _slide,
        };
        // The stops keep the base colour flat from 0 to 0.35, peak at 0.5 and return to base by
        // 0.65, so the bright band covers 30% of the width.
        Brush.GradientStops.Add(new GradientStop { Color = mid, Offset = 0.0 });
        Brush.GradientStops.Add(new GradientStop { Color = mid, Offset = 0.35 });
        Brush.GradientStops.Add(new GradientStop { Color = hi, Offset = 0.5 });
        Brush.GradientStops.Add(new GradientStop { Color = mid, Offset = 0.65 });
        Brush.GradientStops.Add(new GradientStop { Color = mid, Offset = 1.0 });

        // X sweeps from −1 to 1, so the band moves from one width left of the bone to one width
        // right of it every 1.5 s, forever. EnableDependentAnimation is needed because WinUI does
        // not run dependent animations, such as this brush transform, without it.
        var x = new DoubleAnimation { From = -1, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(1500)), RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
        Storyboard.SetTarget(x, _slide);
        // "X" names the TranslateTransform's X property as the animation target.
        Storyboard.SetTargetProperty(x, "X");
        _story.Children.Add(x);
    }

    /// <summary>
    /// Start is a no-op while running; Stop is a no-op while stopped, and Storyboard.Stop returns X
    /// to its base value.
    /// </summary>
    public void Start() { if (_running) return; _running = true; _story.Begin(); }
    public void Stop() { if (!_running) return; _running = false; _story.Stop(); }

    /// <summary>
    /// A rounded bone. A <paramref name="slot"/> taller than the bone gives it
    /// its final on-screen height inside a holding Grid, so the real row
    /// inserted when the data lands doesn't resize the card.
    /// </summary>
    public UIElement Bone(double width, double height, double slot = 0, double radius = 4)
    {
        // A width of 0 or less gives NaN and Stretch, so the bone fills its container. Bone(0, 12)
        // spans the available width, while Bone(120, 12) is 120 px wide and left-aligned.
        var b = new Border
        {
            Width = width > 0 ? width : double.NaN,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = Brush,
            HorizontalAlignment = width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With slot ≤ height the bare border is returned. Bone(120, 14, 56) instead wraps it in a
        // 56 px Grid, with the bone centred vertically inside.
        if (slot <= height) return b;
        var g = new Grid { Height = slot };
        g.Children.Add(b);
        return g;
    }
}
