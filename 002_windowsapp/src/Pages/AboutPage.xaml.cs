/*
 * Builds the about screen in code rather than in XAML. The constructor loads the XAML, makes its
 * text selectable, then calls Render. Render fills the Body panel with a header, a centred
 * identity card, and Legal and Help sections, all made through SettingsUi helpers. The card shows
 * the static Version property, which reads the assembly's version attributes.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Velroria;

/// <summary>About page: name, version, legal links and a support contact.</summary>
public sealed partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
        AppHost.MakeSelectableOnLoad(this);   // allow select + copy
        // Render must run after InitializeComponent, because Body is created by the generated XAML
        // code that call sets up.
        Render();
    }

    /// <summary>
    /// The app's version, from the assembly's informational version (or its
    /// assembly version), without any <c>+</c> build metadata.
    /// </summary>
    public static string Version
    {
        get
        {
            var attr = typeof(AboutPage).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault();
            // Fallback chain: the informational version first, then the numeric assembly version,
            // and finally an empty string, so IndexOf below never sees null.
            string v = attr?.InformationalVersion
                ?? typeof(AboutPage).Assembly.GetName().Version?.ToString()
                ?? "";
            // For "1.4.2+abc123", plus is 5 and the result is "1.4.2". With no '+' (plus is -1) or
            // a leading '+' (plus is 0), the string is returned unchanged.
            int plus = v.IndexOf('+');
            return plus > 0 ? v[..plus] : v;
        }
    }

    private void Render()
    {
        // Body is handed to SettingsUi.Reset before anything is added to it.
        SettingsUi.Reset(Body);

        Body.Children.Add(SettingsUi.Header("About Velroria", null,
            () => AppHost.GoBack(Frame), "AboutTitle"));

        var card = new StackPanel { Spacing = 6, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Stretch };
        string iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png");
        // The icon is added only when the file exists on disk, so a missing asset leaves the card
        // without an image.
        if (System.IO.File.Exists(iconPath))
        {
            // DecodePixelWidth is 144, twice the 72-pixel display width.
            card.Children.Add(new Microsoft.UI.Xaml.Controls.Image
            {
                Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center,
                Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(iconPath)) { DecodePixelWidth = 144 },
            });
        }

        var name = new TextBlock
        {
            Text = "Velroria", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
            Foreground = SettingsUi.Res("BrandBrush"), HorizontalAlignment = HorizontalAlignment.Center,
        };
        SettingsUi.Id(name, "AboutName");
        card.Children.Add(name);

        card.Children.Add(new TextBlock
        {
            Text = "Build iOS apps from Windows.",
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var version = new TextBlock
        {
            Text = "Version " + Version,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        SettingsUi.Id(version, "AboutVersion");
        card.Children.Add(version);

        Body.Children.Add(new Border
        {
            Child = card, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
            Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
        });

        Body.Children.Add(SettingsUi.Section("Legal", "LegalSection"));
        // The first two rows pass a web link to SettingsUi.Open. The third navigates within this
        // page's Frame to LicensesPage.
        Body.Children.Add(SettingsUi.Card(
            SettingsUi.NavRow("\uE943", "Terms of Service", "product-site.example/terms-of-service", null,
                () => SettingsUi.Open("https://product-site.example/terms-of-service"), "OpenTerms"),
            SettingsUi.NavRow("\uE943", "Privacy Policy", "product-site.example/privacy-policy", null,
                () => SettingsUi.Open("https://product-site.example/privacy-policy"), "OpenPrivacy"),
            SettingsUi.NavRow("\uE943", "Open Source Licenses", "The software Velroria is built on", null,
                () => AppHost.Forward(Frame, typeof(LicensesPage)), "OpenLicenses")));

        Body.Children.Add(SettingsUi.Section("Help", "HelpSection"));
        // The row passes a mailto link to SettingsUi.Open.
        Body.Children.Add(SettingsUi.Card(
            SettingsUi.NavRow("\uE715", "Contact Support", "info@support-desk.example", null,
                () => SettingsUi.Open("mailto:info@support-desk.example"), "ContactSupport")));
    }
}
