/*
 * Builds the open source licenses page entirely in code: the constructor renders once, and Render
 * fills Body with a header, an intro card, then one titled card per group returned by
 * OpenSourceLicenses.Load. Entry turns each item into an Expander row whose header shows name,
 * version and license chip. License text is built lazily on the first expansion, guarded by a flag
 * the handler captures, so collapsed rows carry only their header. When Load returns no groups, a
 * note replaces the list and nothing further is added.
 */
using System;
using Velroria.Client;
using Microsoft.UI.Xaml.Controls;

namespace Velroria;

/// <summary>
/// Settings page that lists the licenses of the open source packages Velroria
/// ships.
/// </summary>
public sealed partial class LicensesPage : Page
{
    public LicensesPage()
    {
        InitializeComponent();
        // Render runs after InitializeComponent because it adds to Body, an element declared in
        // XAML that exists only once that call has run.
        AppHost.MakeSelectableOnLoad(this);
        Render();
    }

    private void Render()
    {
        SettingsUi.Reset(Body);

        // The back action passes this page's Frame to AppHost.GoBack; the last argument is the id
        // string given to the header.
        Body.Children.Add(SettingsUi.Header("Open Source Licenses", null, () => AppHost.GoBack(Frame), "LicensesTitle"));

        // Two columns: the Auto column sizes to the icon and the Star column takes the remaining
        // width, so the statement wraps inside it.
        var intro = new Grid { ColumnSpacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(16) };
        intro.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        intro.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

        var mark = new FontIcon { Glyph = "\uEB51", FontSize = 18, Foreground = SettingsUi.Res("BrandBrush") };
        mark.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        intro.Children.Add(mark);

        var statement = new TextBlock
        {
            Text = "Velroria is built on these open source projects. We are grateful to the people and communities who make them. Open an entry to read its license.",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
        };
        SettingsUi.Id(statement, "LicensesIntro");
        // Column 1 is the star column; without this the statement would sit in column 0 on top of
        // the icon.
        Grid.SetColumn(statement, 1);
        intro.Children.Add(statement);
        Body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = intro,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
            Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
        });

        var groups = OpenSourceLicenses.Load(null);
        // An empty result adds a single note and returns early, so no section headings or empty
        // cards are rendered.
        if (groups.Count == 0)
        {
            Body.Children.Add(SettingsUi.Note("The license list is not included in this copy of Velroria.", "LicensesMissing"));
            return;
        }

        foreach (var group in groups)
        {
            // The heading carries the item count, so a group named "Runtime" with 3 items reads
            // "Runtime (3)".
            Body.Children.Add(SettingsUi.Section($"{group.Name} ({group.Items.Count})", null));
            // The intro note is added only for a nonempty string, and Length is read directly, so
            // Intro must not be null.
            if (group.Intro.Length > 0) Body.Children.Add(SettingsUi.Note(group.Intro, null));

            var list = new StackPanel { Spacing = 1 };
            foreach (var item in group.Items) list.Children.Add(Entry(item));
            Body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Child = list,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
                Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
            });
        }
    }

    /// <summary>One package: a collapsed row that reveals its license text on demand.</summary>
    private static Expander Entry(LicenseEntry item)
    {
        var head = new Grid
        {
            ColumnSpacing = 12,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        // The star column holds the name and the Auto column the license chip, so a long name is
        // trimmed with an ellipsis while the chip keeps its size up to its 260 MaxWidth.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        name.Children.Add(new TextBlock
        {
            Text = item.Name,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        });
        // Version is optional; an empty string adds no second text block, and a long one is
        // trimmed at 180 pixels.
        if (item.Version.Length > 0)
        {
            name.Children.Add(new TextBlock
            {
                Text = item.Version,
                Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
                MaxWidth = 180,
            });
        }
        head.Children.Add(name);

        var chip = new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 3),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(0x26, 0xEB, 0x47, 0x55)),
            Child = new TextBlock
            {
                Text = item.License,
                FontSize = 11,
                Foreground = SettingsUi.Res("BrandBrush"),
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
                MaxWidth = 260,
            },
        };
        Grid.SetColumn(chip, 1);
        head.Children.Add(chip);

        var expander = new Expander
        {
            Header = head,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0),
        };
        // The id joins a fixed prefix with the package name, so two items with the same name get
        // the same id.
        SettingsUi.Id(expander, "License_" + item.Name);
        // The header is a composite grid, so the accessible name is set explicitly to the package
        // name.
        expander.SetValue(Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, item.Name);

        // filled is captured by the Expanding handler and shared across all its calls: the first
        // expansion builds the content, and later ones return at once without rebuilding it.
        var filled = false;
        expander.Expanding += (_, _) =>
        {
            if (filled) return;
            filled = true;

            var content = new StackPanel { Spacing = 8 };
            // The link row appears only when Url is nonempty and parses as absolute; a relative
            // path such as "docs/license" fails TryCreate, leaving just the text.
            if (item.Url.Length > 0 && Uri.TryCreate(item.Url, UriKind.Absolute, out var link))
            {
                content.Children.Add(new HyperlinkButton { Content = item.Url, NavigateUri = link, Padding = new Microsoft.UI.Xaml.Thickness(0) });
            }
            content.Children.Add(new TextBlock
            {
                Text = item.Text,
                IsTextSelectionEnabled = true,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                FontSize = 12,
            });
            // Content is assigned inside Expanding so it is present by the time the expander
            // opens.
            expander.Content = content;
        };

        return expander;
    }
}
