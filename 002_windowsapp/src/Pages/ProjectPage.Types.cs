using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Pivot = Microsoft.UI.Xaml.Controls.Pivot;
using PivotItem = Microsoft.UI.Xaml.Controls.PivotItem;
using Windows.Graphics;
using Windows.System;
using Velroria.Client;
using Velroria.Contracts;

namespace Velroria;

/// <summary>A project: setup gate, readiness toggles, destination Pivot, Build/Archive, build history.</summary>
public sealed partial class ProjectPage : Page
{
    /// <summary>One destination's pane: its button trio, its own prepare/build state so simulator and
    /// archive can run at the same time without changing either button's meaning, its own history,
    /// and the exact list control it owns. <see cref="IsArchive"/> is the only place the two differ;
    /// every handler picks its tab through it rather than read the hidden "current" tab, so each
    /// button always refers to the pane it was drawn in.</summary>
    sealed class Tab(BuildDestination destination)
    {
        public BuildDestination Destination { get; } = destination;
        public bool IsArchive => Destination == BuildDestination.Store;
        public required Button Run, Cancel, ClearHistory, GitConnect, GitCheck;
        public required ComboBox Xcode;
        public required Grid Toolbar;
        public required HyperlinkButton GitAccess;
        public required TextBlock RunTime, BuildTime, UsagePercent, Allowance, NoBuilds,
            GitTitle, GitText, BranchText;
        public required ProgressBar Usage;
        public required ProgressRing GitRing;
        public required FontIcon GitIcon;
        public required Border GitPanel;
        public required ListView List;
        public bool Building, Preparing;
        public CancellationTokenSource? Prepare;
        public BuildRow? NotStarted;
        public BuildDto? Live;
        public string? LocalPhase;
        public DateTimeOffset? RunStart, RunEnd;
        public Guid? LastRunJobId;
        public string HistorySignature = "";
        /// <summary>When this pane's history was last reset, or <c>null</c> for none.</summary>
        public DateTimeOffset? ClearedAt(ProjectEntry p) => IsArchive
            ? p.ArchiveHistoryClearedAt : p.HistoryClearedAt;
    }

    /// <summary>One message box's worth of UI: a title, a text, an action button,
    /// a status check button and a busy ring.</summary>
    sealed class Banner
    {
        public Border Root { get; }
        public TextBlock Title { get; }
        public TextBlock Text { get; }
        public Button Action { get; }
        public Button Check { get; }
        public ProgressRing Ring { get; }
        public Banner(RoutedEventHandler action, RoutedEventHandler check)
        {
            Title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Action = new Button();
            Check = new Button { Content = "Check Status" };
            Ring = new ProgressRing { IsActive = false, Width = 24, Height = 24 };
            Title.Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"];
            Text.Foreground = AppHost.ThemedBrush("TextFillColorSecondaryBrush");
            Action.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            Title.SetValue(AutomationProperties.AutomationIdProperty, "GateTitle");
            Text.SetValue(AutomationProperties.AutomationIdProperty, "GateText");
            Action.SetValue(AutomationProperties.AutomationIdProperty, "GateActionButton");
            Check.SetValue(AutomationProperties.AutomationIdProperty, "CheckStatusButton");
            Action.Click += action;
            Check.Click += check;
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
            buttons.Children.Add(Action);
            buttons.Children.Add(Check);
            buttons.Children.Add(Ring);
            StackPanel content = new() { Spacing = 10 };
            content.Children.Add(Title);
            content.Children.Add(Text);
            content.Children.Add(buttons);
            Root = new Border
            {
                Background = AppHost.ThemedBrush("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = AppHost.ThemedBrush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(BodyLine),
                Child = content,
            };
        }
    }
    internal static TextBlock WrappingText(string s, bool secondary = false) => new()
    {
        Text = s, TextWrapping = TextWrapping.Wrap,
        Foreground = secondary ? Secondary : AppHost.ThemedBrush("TextFillColorPrimaryBrush"),
    };
    /// <summary>A wrapping paragraph for a dialog; <paramref name="soft"/> greys it as a footnote.</summary>
    private static TextBlock Prose(string text, bool soft = false) => WrappingText(text, soft);

    async Task Checkout()
    {
        SubscribeResponse response = await _app.Api.SubscribeAsync();
        if (response.CheckoutUrl is { } url)
        {
            await Launcher.LaunchUriAsync(new Uri(url));
            ShowMessage("Complete your payment details in the browser. This page updates when you are done.");
        }
        await RefreshAsync(); AppHost.NotifyAccountChanged();
    }
}
