using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velroria.Client;
using Velroria.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Velroria;

/// <summary>
/// Shared services and the helpers used by every page: navigation, theme, account and dialogs.
/// <para>The logic lives in <c>Velroria.Client</c>; this class keeps the WinUI types those
/// services do not know about, and turns the framework-neutral account answer into a
/// sign-in dialog.</para>
/// </summary>
internal static class AppHost
{
    /// <summary>
    /// Services must stay declared above CurrentTheme. Static initializers run in textual order,
    /// and CurrentTheme's initializer loads the settings through Services, which would still be
    /// null if the two were swapped.
    /// </summary>
    public static AppServices Services { get; } =
        AppServices.Create(new ConfigStore(ConfigStore.DefaultDirectory, new DpapiTokenProtector()));

    /// <summary>
    /// The one user-facing sentence for "we could not reach Velroria", so the sign-in dialog and
    /// the account menu word it identically.
    /// </summary>
    internal const string UnreachableMessage =
        "Could not reach Velroria. Check your internet connection and try again.";

    /// <summary>
    /// What happens when the person picks an account item.
    /// </summary>
    public static async Task RunAccountActionAsync(AccountStage stage, XamlRoot root, Frame frame)
    {
        switch (stage)
        {
            case AccountStage.SignedOut:
                await ShowSignInDialogAsync(root);
                break;
            case AccountStage.Offline:
                // There is nothing to open for Offline. Raising AccountChanged lets listeners ask
                // for the account again.
                NotifyAccountChanged();
                break;
            case AccountStage.NeedsKey:
                Forward(frame, typeof(ApiKeyPage));
                break;
            // Requesting membership (again, or after an expired request) and adding payment
            // details are the one checkout; a ready account has nothing to do.
            case AccountStage.NeedsMembership:
            case AccountStage.NotActive:
            case AccountStage.AwaitingApproval:
            case AccountStage.NeedsPayment:
                await SubscribeNowAsync();
                break;
        }
    }

    /// <summary>
    /// Opens the subscription checkout in the browser, then tells listeners that the account
    /// may have changed.
    /// </summary>
    public static async Task SubscribeNowAsync()
    {
        var checkout = await Services.Api.SubscribeAsync();
        // When no checkout address comes back, nothing is opened, but listeners are still told.
        // Errors from SubscribeAsync reach the caller.
        if (checkout.CheckoutUrl is { } url) await Launcher.LaunchUriAsync(new Uri(url));
        NotifyAccountChanged();
    }

    /// <summary>
    /// Moves into a deeper page. Slides from the right, there and back, which is the direction
    /// change the person makes.
    /// </summary>
    public static void Forward(Frame frame, Type page, object? parameter = null) =>
        frame.Navigate(page, parameter, new SlideNavigationTransitionInfo
        {
            Effect = SlideNavigationTransitionEffect.FromRight,
        });

    /// <summary>
    /// Like <see cref="Forward"/> but slides in from the left.
    /// </summary>
    public static void Back(Frame frame, Type page) =>
        frame.Navigate(page, null, new SlideNavigationTransitionInfo
        {
            Effect = SlideNavigationTransitionEffect.FromLeft,
        });

    /// <summary>
    /// The back button, with a transition explicitly in the opposite direction to <see cref="Forward"/>.
    /// </summary>
    public static void GoBack(Frame frame) =>
        frame.GoBack(new SlideNavigationTransitionInfo
        {
            Effect = SlideNavigationTransitionEffect.FromLeft,
        });

    /// <summary>
    /// Switches between pages without a slide.
    /// </summary>
    public static void Swap(Frame frame, Type page) =>
        frame.Navigate(page, null, new SuppressNavigationTransitionInfo());

    /// <summary>
    /// Lets the person choose a new name for the project.
    /// </summary>
    /// <returns>
    /// The project with its new name, or null when they cancelled or the name is not usable,
    /// in which case the message above the box says what was wrong with it.
    /// </returns>
    public static async Task<ProjectEntry?> ShowRenameProjectAsync(XamlRoot root, ProjectEntry project)
    {
        var box = new TextBox
        {
            Header = "Project Name",
            Text = project.Name,
            MaxLength = 60,
        };
        box.SetValue(AutomationProperties.AutomationIdProperty, "RenameBox");
        var error = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false,
            IsClosable = false,
        };

        ProjectEntry? renamed = null;
        var hint = new TextBlock
        {
            Text = "This only changes the name shown in Velroria. Your folder and repository keep their names.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemedBrush("TextFillColorSecondaryBrush"),
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Rename Project",
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, MinWidth = 420, Children = { error, box, hint } },
        };
        // Rename reports an unusable name by throwing InvalidOperationException. Cancelling keeps
        // the dialog open with the message shown. If the person then presses Cancel, renamed stays
        // null. Other exceptions are not caught here.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try { renamed = Services.Projects.Rename(project.Id, box.Text); }
            catch (InvalidOperationException ex) { error.Message = ex.Message; error.IsOpen = true; args.Cancel = true; }
        };
        // Focus and selection wait for Opened, because the box is not on screen before then.
        dialog.Opened += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        MakeSelectableOnOpen(dialog);
        await dialog.ShowAsync();
        return renamed;
    }

    /// <summary>
    /// Fires after the theme changes, so open pages can rebuild with the new brushes.
    /// </summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// The theme in use: loaded from the settings at start and updated by <see cref="SetTheme"/>.
    /// </summary>
    public static string CurrentTheme { get; private set; } = Services.Config.Load().ThemeOrDefault;

    /// <summary>
    /// Looks up a brush under the theme the window is using, falling back to the resource as
    /// it resolves normally.
    /// </summary>
    public static Brush ThemedBrush(string key)
    {
        // Dark brushes are looked up under "Default", the key theme dictionaries use for the dark
        // set. The fallback cast fails if the value is not a Brush.
        var theme = IsLight ? "Light" : "Default";
        return FindThemed(Application.Current.Resources, theme, key) is Brush brush
            ? brush
            : (Brush)Application.Current.Resources[key];
    }

    /// <summary>
    /// Finds a key's value under the given theme, in this dictionary or any merged one.
    /// </summary>
    private static object? FindThemed(ResourceDictionary d, string theme, string key)
    {
        // The dictionary's own theme set is checked before its merged dictionaries. The search is
        // depth-first, and the first match wins.
        if (d.ThemeDictionaries.TryGetValue(theme, out var themed) &&
            themed is ResourceDictionary dictionary &&
            dictionary.TryGetValue(key, out var value))
        {
            return value;
        }

        foreach (var merged in d.MergedDictionaries)
        {
            if (FindThemed(merged, theme, key) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Fires when the signed-in account changes.
    /// </summary>
    public static event Action? AccountChanged;

    /// <summary>
    /// Raises <see cref="AccountChanged"/>.
    /// </summary>
    public static void NotifyAccountChanged() => AccountChanged?.Invoke();

    /// <summary>
    /// Maps a flag to Visible or Collapsed.
    /// </summary>
    public static Visibility Show(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Maps a settings value to the element theme it stands for.
    ///
    /// <para>Anything other than Light or Dark follows the system.</para>
    /// </summary>
    public static ElementTheme ThemeOf(string name) => name switch
    {
        "Light" => ElementTheme.Light,
        "Dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>
    /// Whether the window is using a light theme.
    ///
    /// <para>Follows the saved choice, and the application's theme when that choice is System.</para>
    /// </summary>
    public static bool IsLight => CurrentTheme == "Light"
        || (CurrentTheme == "System" && Application.Current.RequestedTheme == ApplicationTheme.Light);

    /// <summary>
    /// Puts the current theme on an element.
    /// </summary>
    public static void ApplyTheme(FrameworkElement root) => root.RequestedTheme = ThemeOf(CurrentTheme);

    /// <summary>
    /// Saves the chosen theme and applies it at once to the window, then tells open pages.
    /// </summary>
    public static void SetTheme(string name)
    {
        // Loading before saving keeps every other setting. If saving throws, CurrentTheme and the
        // window stay as they were.
        Services.Config.Save(Services.Config.Load() with { Theme = name });
        CurrentTheme = name;

        // Before the main window has content, the choice is only saved and announced.
        if (App.MainWindowRef?.Content is FrameworkElement root)
        {
            ApplyTheme(root);
        }

        // This is raised last, after CurrentTheme and the window's theme are updated, so handlers
        // calling ThemedBrush get the new brushes.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Sets an automation id on a control, so tests can find it.
    /// </summary>
    internal static void SetAutomationId(DependencyObject o, string id) =>
        o.SetValue(AutomationProperties.AutomationIdProperty, id);

    /// <summary>
    /// Makes every text block under an element selectable, so headings, descriptions and body
    /// text can be copied with Ctrl+C.
    /// <para>Text inside a control the person operates is left alone.</para>
    /// </summary>
    public static void MakeSelectable(DependencyObject root)
    {
        // This only reaches elements already realized in the visual tree, which is why it runs on
        // Loaded or Opened.
        if (root is TextBlock text && !InsideInteractive(text))
            text.IsTextSelectionEnabled = true;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            MakeSelectable(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Whether a text block sits inside a control the person operates, where a drag must not
    /// start a selection.
    /// </summary>
    private static bool InsideInteractive(DependencyObject o)
    {
        for (var parent = VisualTreeHelper.GetParent(o); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            // A new kind of operable control must be added here, or dragging across its text will
            // start a selection.
            if (parent is ButtonBase or Expander or ListViewItem or PivotHeaderItem or ComboBox or ComboBoxItem
                || parent is NavigationViewItem or MenuFlyoutPresenter or RadioButtons or TextBox or PasswordBox)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Loaded can fire each time the page enters the tree. Running again only sets the same flag
    /// again.
    /// </summary>
    public static void MakeSelectableOnLoad(FrameworkElement page) =>
        page.Loaded += (_, _) => MakeSelectable(page);

    /// <summary>
    /// Makes a dialog's text selectable and puts your theme on it.
    ///
    /// <para>The theme is set on the dialog itself, and the text is made selectable each time
    /// the dialog opens.</para>
    /// </summary>
    public static void MakeSelectableOnOpen(ContentDialog dialog)
    {
        // The theme is read once, when the dialog is set up, so a theme change while it is open
        // does not reach it.
        dialog.RequestedTheme = ThemeOf(CurrentTheme);
        dialog.Opened += (d, _) => MakeSelectable(d);
    }

    /// <summary>
    /// Gives a notice a way to copy what it says.
    ///
    /// <para>An InfoBar's message cannot be selected, so a Copy button puts it on the clipboard.</para>
    /// </summary>
    public static void MakeCopyable(InfoBar bar)
    {
        var button = new HyperlinkButton { Content = "Copy" };
        button.SetValue(AutomationProperties.AutomationIdProperty, "CopyMessage");
        button.Click += (_, _) =>
        {
            var data = new DataPackage();
            // A null message copies as empty text.
            data.SetText(bar.Message ?? "");
            Clipboard.SetContent(data);
        };
        // This replaces any action button the bar already had.
        bar.ActionButton = button;
    }

    /// <summary>
    /// This returns true only when a token was verified by loading the dashboard. AccountChanged is
    /// raised at most once, after the dialog closes.
    /// </summary>
    public static async Task<bool> ShowSignInDialogAsync(XamlRoot root)
    {
        var app = Services;
        // The pending code lives under the home directory, so it outlives this dialog and is
        // restored the next time it opens.
        var pendingStore = new PendingCodeStore(app.Config.HomeDirectory);

        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var email = new TextBox { Header = "Email", PlaceholderText = "you@example.com" };
        var name = new TextBox { Header = "Your Name (optional)" };
        var password = new PasswordBox { Header = "Password" };
        var confirm = new PasswordBox { Header = "Confirm Password" };
        // MaxLength counts every character, not just digits, so a separator typed between digits
        // uses up one of the six places.
        var code = new TextBox { Header = "Six-Digit Code", PlaceholderText = "123456", MaxLength = 6 };
        var forgot = new HyperlinkButton { Content = "Forgot password?", Padding = new Thickness(0) };
        var haveCode = new HyperlinkButton { Content = "I already have a code", Padding = new Thickness(0) };
        var differentEmail = new HyperlinkButton { Content = "Use a different email", Padding = new Thickness(0) };
        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Use at least 8 characters, with uppercase and lowercase letters, a number and a special character.",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = ThemedBrush("TextFillColorSecondaryBrush"),
        };
        var accept = new CheckBox { Content = AgreementText() };

        var error = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false,
            IsClosable = false,
        };
        var note = new InfoBar
        {
            Severity = InfoBarSeverity.Success,
            IsOpen = false,
            IsClosable = false,
        };

        // Every control and line that can be on screen, named for the page, so a test reaches
        // any page's controls the same way.
        SetAutomationId(email, "EmailBox");
        SetAutomationId(name, "NameBox");
        SetAutomationId(password, "PasswordBox");
        SetAutomationId(confirm, "ConfirmPasswordBox");
        SetAutomationId(code, "CodeBox");
        SetAutomationId(accept, "AcceptTermsBox");
        SetAutomationId(forgot, "ForgotPasswordLink");
        SetAutomationId(haveCode, "HaveCodeLink");
        SetAutomationId(differentEmail, "DifferentEmailLink");
        SetAutomationId(intro, "DialogIntro");
        SetAutomationId(note, "DialogNote");
        SetAutomationId(error, "DialogError");

        // The primary button text and the title are left to Configure, which runs before the
        // dialog is shown.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 400,
                Children = { error, note, intro, email, name, code, password, confirm, hint, accept, forgot, haveCode, differentEmail },
            },
        };
        SetAutomationId(dialog, "SignInDialog");

        var mode = SignInMode.SignIn;
        bool signedIn = false;

        // A code that was sent and has not been used yet goes back onto the screen where it
        // belongs, so closing the dialog while waiting for the email does not lose it. The
        // message when the dialog opens is what was sent and when; it is not refreshed as the
        // time passes.
        if (pendingStore.Current(DateTimeOffset.Now) is { } pending)
        {
            email.Text = pending.Email;
            // A purpose of "reset" reopens the reset sheet; any other purpose reopens email
            // confirmation.
            mode = pending.Purpose == "reset" ? SignInMode.ForgotReset : SignInMode.Confirm;
            note.Message = $"A code was emailed to {pending.Email} at {pending.SentAt.ToLocalTime():h:mm tt}. It stays valid for 10 minutes.";
            note.IsOpen = true;
        }

        void Configure()
        {
            // Each change of sheet clears a stale error. The note is left alone: the click
            // handlers close it themselves, and Stay reopens it when it carries a message.
            error.IsOpen = false;

            // The last arm covers ForgotReset. The Confirm and ForgotReset descriptions embed the
            // email as it stands when Configure runs.
            var (title, primary, secondary, description) = mode switch
            {
                SignInMode.SignIn => ("Sign In", "Sign In", "Create Account", "Sign in with your email address and password."),
                SignInMode.Create => ("Create Account", "Create Account", "Back to Sign In", "Create your Velroria account. We email a six-digit code to confirm your address."),
                SignInMode.Confirm => ("Confirm Your Email", "Confirm", "Send a New Code", $"Your email address needs to be confirmed once. We emailed a six-digit code to {email.Text.Trim()}. Enter it to finish signing in."),
                SignInMode.ForgotEmail => ("Reset Password", "Send Code", "Back to Sign In", "Enter your email address and we will email you a six-digit code to reset your password."),
                _ => ("Reset Password", "Reset Password", "Send a New Code", $"If an account exists for {email.Text.Trim()}, we emailed it a six-digit code. Enter the code and choose a new password."),
            };
            dialog.Title = title;
            dialog.PrimaryButtonText = primary;
            dialog.SecondaryButtonText = secondary;
            intro.Text = description;

            // On the code sheets the email box is hidden, but its text is still what gets sent.
            // The only way to change the address is "Use a different email", which goes back to
            // SignIn.
            email.Visibility = Show(mode is SignInMode.SignIn or SignInMode.Create or SignInMode.ForgotEmail);
            name.Visibility = Show(mode == SignInMode.Create);
            password.Visibility = Show(mode is SignInMode.SignIn or SignInMode.Create or SignInMode.ForgotReset);
            password.Header = mode == SignInMode.ForgotReset ? "New Password" : "Password";
            confirm.Visibility = Show(mode is SignInMode.Create or SignInMode.ForgotReset);
            confirm.Header = mode == SignInMode.ForgotReset ? "Confirm New Password" : "Confirm Password";
            code.Visibility = Show(mode is SignInMode.Confirm or SignInMode.ForgotReset);
            hint.Visibility = Show(mode is SignInMode.Create or SignInMode.ForgotReset);
            accept.Visibility = Show(mode == SignInMode.Create);
            forgot.Visibility = Show(mode == SignInMode.SignIn);
            haveCode.Visibility = Show(mode is SignInMode.SignIn or SignInMode.Create or SignInMode.ForgotEmail);
            differentEmail.Visibility = Show(mode is SignInMode.Confirm or SignInMode.ForgotReset);

            if (mode is SignInMode.Confirm or SignInMode.ForgotReset)
            {
                code.Focus(FocusState.Programmatic);
            }
        }

        forgot.Click += (_, _) => { note.IsOpen = false; mode = SignInMode.ForgotEmail; Configure(); };
        haveCode.Click += (_, _) =>
        {
            note.IsOpen = false;
            if (!email.Text.Trim().Contains('@') || email.Text.Trim().Length < 5)
            {
                error.Message = "Enter your email address first.";
                error.IsOpen = true;
                return;
            }
            // From ForgotEmail this goes to ForgotReset; from SignIn or Create it goes to Confirm.
            // No request is sent and nothing is remembered. The person is trusted to already hold
            // a code for this address.
            mode = mode == SignInMode.ForgotEmail ? SignInMode.ForgotReset : SignInMode.Confirm;
            Configure();
        };
        // The passwords and the code are cleared so they do not carry over to another address. The
        // email text is kept so it can be edited.
        differentEmail.Click += (_, _) =>
        {
            note.IsOpen = false;
            mode = SignInMode.SignIn;
            password.Password = "";
            confirm.Password = "";
            code.Text = "";
            Configure();
        };

        static bool RequireEmail(
            TextBox email,
            InfoBar error,
            ContentDialogButtonClickEventArgs a)
        {
            if (email.Text.Trim().Contains('@') && email.Text.Trim().Length >= 5) return true;
            Fail(error, a, "Enter your email address.");
            return false;
        }

        static bool ChoosePassword(
            PasswordBox password,
            PasswordBox confirm,
            InfoBar error,
            ContentDialogButtonClickEventArgs a)
        {
            // Strength is checked before the match, so a weak password reports the strength rule
            // even when the two entries differ.
            if (!PasswordRules.IsStrong(password.Password))
            {
                Fail(error, a, "Use at least 8 characters, with uppercase and lowercase letters, a number and a special character.");
                return false;
            }
            if (password.Password != confirm.Password)
            {
                Fail(error, a, "The two passwords do not match.");
                return false;
            }
            return true;
        }

        dialog.PrimaryButtonClick += async (_, a) =>
        {
            // The deferral holds the dialog open until the awaited calls finish. That is why
            // a.Cancel, set after an await by Fail or Stay, still decides whether it closes. The
            // finally block completes it on every path.
            var deferral = a.GetDeferral();
            try
            {
                note.IsOpen = false;
                switch (mode)
                {
                    case SignInMode.SignIn:
                    {
                        if (!RequireEmail(email, error, a)) break;
                        if (password.Password.Length == 0)
                        {
                            Fail(error, a, "Enter your password.");
                            break;
                        }
                        try
                        {
                            var login = await app.Api.LoginAsync(email.Text.Trim(), password.Password);
                            signedIn = await TrySignInAsync(app, login.ApiToken, error, a);
                            // The pending code is cleared only once the token has been verified. A
                            // failed sign-in keeps it for the next try.
                            if (signedIn) pendingStore.Clear();
                        }
                        catch (VelroriaApiException ex) when (ex.Code == ErrorCodes.EmailUnverified)
                        {
                            // The address was never confirmed: go straight to entering the code.
                            pendingStore.Remember("confirm", email.Text.Trim(), DateTimeOffset.Now);
                            Stay(a, SignInMode.Confirm, "Your email address has not been confirmed yet. Enter the code we emailed you to finish signing in.");
                        }
                        break;
                    }
                    case SignInMode.Create:
                    {
                        if (!RequireEmail(email, error, a)) break;
                        if (!ChoosePassword(password, confirm, error, a)) break;

                        // IsChecked is a nullable bool, so anything but true, including null,
                        // counts as not accepted. The check comes before any request is sent.
                        if (accept.IsChecked != true)
                        {
                            Fail(error, a, "To create an account, confirm that you are 18 or older and agree to the Terms of Service and the Privacy Policy.");
                            break;
                        }

                        try
                        {
                            // A blank name is sent as null. The last argument is always true here,
                            // because of the check above.
                            await app.Api.RegisterAsync(email.Text.Trim(), password.Password, string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(), accept.IsChecked == true);
                        }
                        catch (VelroriaApiException ex) when (ex.Status == 409)
                        {
                            // The address is already taken: back to signing in, with the reason shown.
                            Stay(a, SignInMode.SignIn);
                            // The error is written after Stay on purpose. Stay calls Configure,
                            // which closes the error bar, so setting the message first would hide
                            // it again at once.
                            error.Message = ex.Message;
                            error.IsOpen = true;
                            break;
                        }

                        // The pending code is recorded only after registration succeeds, so a
                        // reopened dialog returns to confirmation.
                        pendingStore.Remember("confirm", email.Text.Trim(), DateTimeOffset.Now);
                        Stay(a, SignInMode.Confirm);
                        break;
                    }
                    case SignInMode.Confirm:
                    {
                        // Only the digits are counted and sent. With MaxLength at 6, passing means
                        // the box holds exactly six digits.
                        if (code.Text.Count(char.IsDigit) != 6)
                        {
                            Fail(error, a, "Enter the six-digit code from the email.");
                            break;
                        }

                        var result = await app.Api.VerifyEmailAsync(email.Text.Trim(),
                            new string(code.Text.Where(char.IsDigit).ToArray()));
                        signedIn = await TrySignInAsync(app, result.ApiToken, error, a);
                        if (signedIn) pendingStore.Clear();
                        break;
                    }
                    case SignInMode.ForgotEmail:
                    {
                        if (!RequireEmail(email, error, a)) break;
                        // The flow moves on whether or not the address has an account, which
                        // matches the "If an account exists" wording on the next sheet.
                        await app.Api.ForgotPasswordAsync(email.Text.Trim());
                        pendingStore.Remember("reset", email.Text.Trim(), DateTimeOffset.Now);
                        // Values left from an earlier sheet are cleared so they cannot be
                        // submitted as the reset code or the new password.
                        password.Password = "";
                        confirm.Password = "";
                        code.Text = "";
                        Stay(a, SignInMode.ForgotReset);
                        break;
                    }
                    case SignInMode.ForgotReset:
                    {
                        if (code.Text.Count(char.IsDigit) != 6)
                        {
                            Fail(error, a, "Enter the six-digit code from the email.");
                            break;
                        }
                        if (!ChoosePassword(password, confirm, error, a)) break;

                        await app.Api.ResetPasswordAsync(email.Text.Trim(),
                            new string(code.Text.Where(char.IsDigit).ToArray()), password.Password);
                        // Once the password has changed, no code is pending. The passwords are
                        // cleared before returning to the sign-in sheet.
                        pendingStore.Clear();
                        password.Password = "";
                        confirm.Password = "";
                        code.Text = "";
                        Stay(a, SignInMode.SignIn, "Your password was changed. Sign in with the new password.");
                        break;
                    }
                }
            }
            catch (VelroriaApiException ex) { Fail(error, a, ex.Message); }
            catch (HttpRequestException) { Fail(error, a, UnreachableMessage); }
            finally { deferral.Complete(); }
        };

        dialog.SecondaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            try
            {
                // Cancel is set first, so the secondary button never closes the dialog, whichever
                // branch runs and whether or not the request fails.
                a.Cancel = true;
                note.IsOpen = false;

                switch (mode)
                {
                    case SignInMode.SignIn:
                        Stay(a, SignInMode.Create);
                        break;
                    case SignInMode.Create:
                    case SignInMode.ForgotEmail:
                        Stay(a, SignInMode.SignIn);
                        break;
                    case SignInMode.Confirm:
                    {
                        await app.Api.ResendVerificationAsync(email.Text.Trim());
                        pendingStore.Remember("confirm", email.Text.Trim(), DateTimeOffset.Now);
                        // Configure is not called on a resend, so an earlier error is closed here
                        // by hand.
                        error.IsOpen = false;
                        note.Message = $"A new code is on its way to {email.Text.Trim()}.";
                        note.IsOpen = true;
                        break;
                    }
                    case SignInMode.ForgotReset:
                    {
                        await app.Api.ForgotPasswordAsync(email.Text.Trim());
                        pendingStore.Remember("reset", email.Text.Trim(), DateTimeOffset.Now);
                        error.IsOpen = false;
                        note.Message = $"A new code is on its way to {email.Text.Trim()}.";
                        note.IsOpen = true;
                        break;
                    }
                }
            }
            catch (VelroriaApiException ex) { error.Message = ex.Message; error.IsOpen = true; }
            catch (HttpRequestException) { error.Message = UnreachableMessage; error.IsOpen = true; }
            finally { deferral.Complete(); }
        };

        // The order matters. The dialog is kept open, the mode is switched, and Configure rebuilds
        // the sheet and closes the error bar. Only then is the note opened, so a message passed
        // here survives. Callers that want an error shown must set it after calling this.
        void Stay(ContentDialogButtonClickEventArgs a, SignInMode next, string? message = null)
        {
            a.Cancel = true;
            mode = next;
            Configure();
            if (message is not null)
            {
                note.Message = message;
                note.IsOpen = true;
            }
        }

        // This must run before ShowAsync, so the first sheet, possibly one restored from a pending
        // code, has its title, buttons and visible fields.
        Configure();
        // This is called after all controls are in place. Opened walks whatever is in the tree at
        // that moment.
        MakeSelectableOnOpen(dialog);
        await dialog.ShowAsync();
        // Tell listeners only when the account has actually changed, and do so once here.
        if (signedIn) NotifyAccountChanged();
        return signedIn;
    }

    /// <summary>
    /// Saves the token and checks it by loading the dashboard; when that fails the token is
    /// dropped again and the reason is shown.
    /// </summary>
    private static async Task<bool> TrySignInAsync(AppServices app, string token, InfoBar error, ContentDialogButtonClickEventArgs a)
    {
        // The token is stored and handed to the client before it is checked, because the dashboard
        // load needs it. When the check fails, both are undone.
        app.Config.SaveToken(token);
        app.Api.SetToken(token);
        var verified = await new DashboardModel(app).LoadAsync();
        if (verified.SignedIn) return true;

        app.Config.ClearToken();
        app.Api.SetToken(null);
        // This fallback text is shown when the dashboard result carries no error of its own.
        Fail(error, a, verified.Error ?? "Signing in did not complete. Please try again.");
        return false;
    }

    /// <summary>
    /// The agreement line, with links to the Terms of Service and the Privacy Policy.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock AgreementText()
    {
        static Hyperlink Link(string text, string url)
        {
            // The Uri constructor throws on a malformed address, and that would stop the dialog
            // from being built.
            var link = new Hyperlink { NavigateUri = new Uri(url) };
            link.Inlines.Add(new Run { Text = text });
            return link;
        }

        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        line.Inlines.Add(new Run { Text = "I am 18 or older and I agree to the " });
        line.Inlines.Add(Link("Terms of Service", "https://velroria.example/terms-of-service"));
        line.Inlines.Add(new Run { Text = " and the " });
        line.Inlines.Add(Link("Privacy Policy", "https://velroria.example/privacy-policy"));
        line.Inlines.Add(new Run { Text = "." });
        return line;
    }

    /// <summary>
    /// Shows the problem in the error bar and keeps the dialog open.
    /// </summary>
    private static void Fail(InfoBar bar, ContentDialogButtonClickEventArgs a, string message)
    {
        bar.Message = message;
        bar.IsOpen = true;
        a.Cancel = true;
    }

    public static void SignOut()
    {
        // The stored token and the client's token are both cleared before listeners are told.
        Services.Config.ClearToken();
        Services.Api.SetToken(null);
        NotifyAccountChanged();
    }

    /// <summary>
    /// The sheets the sign-in dialog can show, in the order they appear while using it.
    /// </summary>
    private enum SignInMode
    {
        /// <summary>Email and password.</summary>
        SignIn,
        /// <summary>The new account's email, optional name and both passwords.</summary>
        Create,
        /// <summary>The six-digit code sent at registration.</summary>
        Confirm,
        /// <summary>An email address only, to send a reset code to.</summary>
        ForgotEmail,
        /// <summary>The code from that message and a new password.</summary>
        ForgotReset,
    }
}
