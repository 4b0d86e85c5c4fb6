using System.Security.Cryptography;
using Velroria.Client;
using Velroria.Contracts;

namespace Velroria.Tests;

/// <summary>Issue 3: account, membership, billing and API key, each job through the client core
/// against the stand-in Velroria server.</summary>
[Collection("stubs")]
public class AccountTests(StubsFixture stubs)
{
    /// <summary>
    /// Every account here starts with this password; the strength theory below lists it as strong,
    /// so registration and login accept it unchanged.
    /// </summary>
    private const string Password = "Secret#123";

    /// <summary>
    /// A new DashboardModel on each call, so every snapshot is read from the server after whatever
    /// the test has just done.
    /// </summary>
    private static Task<DashboardSnapshot> DashboardAsync(AppServices app) => new DashboardModel(app).LoadAsync();

    /// <summary>
    /// The null-forgiving operator assumes a signed-in app, which every caller here has.
    /// </summary>
    private static async Task<string> EmailAsync(AppServices app) => (await app.Api.GetSubscriptionAsync()).Email!;

    /// <summary>A stand-in-only route, as the review or the payment provider would act.</summary>
    private async Task StubAsync(string email, string path)
    {
        // The step is appended to stub/accounts/{email}/, so "approve", "status/Suspended" or
        // "credits?pack=..." each become a POST with no body; EnsureSuccessStatusCode turns any
        // non-2xx answer into a failed test.
        using var http = stubs.Http();
        (await http.PostAsync($"stub/accounts/{email}/{path}", null)).EnsureSuccessStatusCode();
    }

    private string Mailed(string email) => stubs.World.Accounts[email].Code!;

    [Fact]
    public async Task Create_account_confirms_the_emailed_code_and_keeps_the_token()
    {
        var app = stubs.Services();
        var email = $"new{Guid.NewGuid():N}@example.com";
        await app.Api.RegisterAsync(email, Password, "Ann", acceptedTerms: true);
        // A code that cannot match the mailed one; it must fail with InvalidCode and leave the
        // account unconfirmed, so the real code still works on the next line.
        var wrong = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.VerifyEmailAsync(email, "000000x"));
        Assert.Equal(ErrorCodes.InvalidCode, wrong.Code);

        var signedIn = await app.Api.VerifyEmailAsync(email, Mailed(email));
        app.Config.SaveToken(signedIn.ApiToken);

        // The next start of the app reads the saved token and is signed in.
        var again = AppServices.Create(new ConfigStore(app.Config.HomeDirectory, new PlainProtector()), apiHttp: stubs.Http());
        var snap = await DashboardAsync(again);
        Assert.True(snap.SignedIn);
        // Confirming the email alone leaves the membership at New, since no subscribe step has
        // run.
        Assert.Equal(MemberStatus.New, snap.Status);
        Assert.Equal(email, snap.Email);
    }

    [Fact]
    public async Task Sign_in_sends_an_unconfirmed_account_to_the_code_and_a_stale_token_reads_signed_out()
    {
        var app = stubs.Services();
        var email = $"un{Guid.NewGuid():N}@example.com";
        await app.Api.RegisterAsync(email, Password, null, acceptedTerms: true);

        var unconfirmed = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.LoginAsync(email, Password));
        // An unconfirmed account is told apart from a wrong password by both status and code: 403
        // EmailUnverified here, 401 InvalidCredentials two lines down.
        Assert.Equal((403, ErrorCodes.EmailUnverified), (unconfirmed.Status, unconfirmed.Code));
        await app.Api.VerifyEmailAsync(email, Mailed(email));
        var wrong = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.LoginAsync(email, "Other#123"));
        Assert.Equal((401, ErrorCodes.InvalidCredentials), (wrong.Status, wrong.Code));

        app.Api.SetToken((await app.Api.LoginAsync(email, Password)).ApiToken);
        Assert.True((await DashboardAsync(app)).SignedIn);

        app.Api.SetToken("no-longer-valid");
        var stale = await DashboardAsync(app);
        Assert.False(stale.SignedIn);
        Assert.Equal(AccountStage.SignedOut, SetupFlow.Stage(stale));
        Assert.Contains("no longer valid", stale.Error);
    }

    [Fact]
    public async Task Forgot_password_resets_with_the_code_and_a_strong_password()
    {
        var app = await stubs.SignedInAsync();
        var email = await EmailAsync(app);
        // With the token dropped, the forgot and reset calls below are made signed out.
        app.Api.SetToken(null);

        await app.Api.ForgotPasswordAsync(email);
        // The client's rule rejects "password1" (no capital, no symbol), and the server must
        // refuse it too with WeakPassword; the same mailed code is then read again for the strong
        // reset.
        Assert.False(PasswordRules.IsStrong("password1"));
        var weak = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.ResetPasswordAsync(email, Mailed(email), "password1"));
        Assert.Equal(ErrorCodes.WeakPassword, weak.Code);

        await app.Api.ResetPasswordAsync(email, Mailed(email), "Newer#456");
        Assert.NotEmpty((await app.Api.LoginAsync(email, "Newer#456")).ApiToken);
        // Once reset, the old password must no longer sign in.
        await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.LoginAsync(email, Password));
    }

    [Fact]
    public async Task Change_password_while_signed_in_keeps_the_session()
    {
        var app = await stubs.SignedInAsync();
        var email = await EmailAsync(app);
        // The password is changed through the same forgot and reset routes while the token stays
        // set; the dashboard must still read signed in afterwards.
        await app.Api.ForgotPasswordAsync(email);
        await app.Api.ResetPasswordAsync(email, Mailed(email), "Changed#789");

        Assert.True((await DashboardAsync(app)).SignedIn);
        Assert.NotEmpty((await app.Api.LoginAsync(email, "Changed#789")).ApiToken);
    }

    [Fact]
    public async Task Delete_account_needs_its_password_and_then_reads_signed_out()
    {
        var app = await stubs.SignedInAsync();
        var email = await EmailAsync(app);

        var wrong = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.DeleteAccountAsync("Wrong#123"));
        // A wrong password gives 401 and deletes nothing, which the next line checks.
        Assert.Equal(401, wrong.Status);
        Assert.True((await DashboardAsync(app)).SignedIn);

        await app.Api.DeleteAccountAsync(Password);
        Assert.False((await DashboardAsync(app)).SignedIn);
        var gone = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.LoginAsync(email, Password));
        Assert.Equal(ErrorCodes.InvalidCredentials, gone.Code);
    }

    [Fact]
    public async Task Sign_out_clears_the_token()
    {
        var app = await stubs.SignedInAsync();
        // Signing out takes both steps, the stored token and the API client's; the snapshot must
        // then be signed out with no error, unlike the stale token above, which carries one.
        app.Config.ClearToken();
        app.Api.SetToken(null);

        var snap = await DashboardAsync(app);
        Assert.Equal((false, null), (snap.SignedIn, snap.Error));
        Assert.Null(app.Config.LoadToken());
    }

    /// <summary>Job 7: each membership state, set up as the account, the review and the payments would.</summary>
    [Theory]
    [InlineData("", AccountStage.NeedsMembership, SubscriptionState.NotSubscribed, "Not requested", "Request Membership", "Request Membership")]
    [InlineData("subscribe", AccountStage.AwaitingApproval, SubscriptionState.AwaitingApproval, "Pending", "Membership Request Received", null)]
    [InlineData("subscribe expire", AccountStage.AwaitingApproval, SubscriptionState.NotSubscribed, "Expired", "Request Expired", "Request Membership")]
    [InlineData("subscribe approve", AccountStage.NeedsPayment, SubscriptionState.Subscribed, "Approved", "Add Payment Details", "Add Payment Details")]
    [InlineData("subscribe approve paid", AccountStage.NeedsKey, SubscriptionState.Subscribed, "Approved", "Add Your App Store Connect API Key", "Add API Key")]
    [InlineData("status/Rejected", AccountStage.NotActive, SubscriptionState.NotSubscribed, "Not approved", "Membership Not Approved", "Request Membership Again")]
    [InlineData("approve paid status/Suspended", AccountStage.NotActive, SubscriptionState.Suspended, "Suspended", "Membership Suspended", null)]
    [InlineData("approve paid status/Cancelled", AccountStage.NotActive, SubscriptionState.NotSubscribed, "Cancelled", "Membership Cancelled", "Request Membership Again")]
    public async Task Dashboard_and_account_overview_read_each_membership_state(string steps, AccountStage stage,
        SubscriptionState state, string statusLine, string title, string? action)
    {
        var app = await stubs.SignedInAsync();
        var email = await EmailAsync(app);
        foreach (var step in steps.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (step == "subscribe") await app.Api.SubscribeAsync();
            else await StubAsync(email, step);

        var snap = await DashboardAsync(app);
        var o = await AccountModel.LoadAsync(app, snap);
        Assert.Equal(stage, SetupFlow.Stage(snap));
        Assert.Equal((stage, state, statusLine, title, action), (o.Stage, o.State, o.AccountStatusLine, o.StatusTitle, o.ActionText));
        // Only an active, paid membership builds, and only it shows the usage meter.
        Assert.Equal(steps.EndsWith("paid"), snap.CanBuild);
        Assert.Equal(steps.EndsWith("paid") ? "0% Used" : "", o.UsageText);
    }

    [Fact]
    public async Task Signed_out_and_offline_have_their_own_cards()
    {
        // With no token set the dashboard reads signed out, and its card offers sign-in.
        var signedOut = await DashboardAsync(stubs.Services());
        Assert.Equal("Sign In / Create Account", SetupFlow.Card(signedOut).ActionText);

        // A server that does not answer: a closed port on loopback.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var offline = AppServices.Create(new ConfigStore(Scratch.Folder(), new PlainProtector()),
            apiHttp: new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") });
        // With a token set, the failed connection must read as Offline with a Try Again card, not
        // as signed out, and ShouldPoll keeps polling in that stage.
        offline.Api.SetToken("token");
        var snap = await DashboardAsync(offline);
        Assert.Equal((AccountStage.Offline, "Try Again"), (SetupFlow.Stage(snap), SetupFlow.Card(snap).ActionText));
        Assert.True(SetupFlow.ShouldPoll(SetupFlow.Stage(snap)));
    }

    [Fact]
    public async Task Request_membership_returns_the_checkout_link_and_renews_an_expired_request()
    {
        var app = await stubs.SignedInAsync();
        var email = await EmailAsync(app);
        var request = await app.Api.SubscribeAsync();
        Assert.Equal(MemberStatus.Pending, request.Status);
        Assert.StartsWith(stubs.Url + "/stub/checkout/", request.CheckoutUrl);

        await StubAsync(email, "expire");
        await app.Api.SubscribeAsync();
        var o = await AccountModel.LoadAsync(app, await DashboardAsync(app));
        Assert.Equal("Pending", o.AccountStatusLine);
        Assert.False((await DashboardAsync(app)).CanBuild);
    }

    [Fact]
    public async Task Change_plan_checks_out_when_unpaid_switches_when_paying_and_null_cancels()
    {
        var unpaid = await stubs.SignedInAsync(approved: true);
        // Approved but unpaid: a plan change gives a checkout link for plan-pro and no
        // subscription yet.
        var checkout = await unpaid.Api.ChangePlanAsync("pro");
        Assert.StartsWith(stubs.Url + "/stub/checkout/plan-pro", checkout.RedirectUrl);
        Assert.Null(checkout.Subscription);

        var paying = await stubs.SignedInAsync(approved: true, paid: true);
        // A paying account switches at once: no redirect, key "pro", shown on the account page as
        // "Pro".
        var switched = await paying.Api.ChangePlanAsync("pro");
        Assert.Null(switched.RedirectUrl);
        Assert.Equal("pro", switched.Subscription!.PlanKey);
        Assert.Equal("Pro", (await AccountModel.LoadAsync(paying, await DashboardAsync(paying))).PlanName);

        // Passing null as the plan cancels: status Cancelled and no longer paying.
        var cancelled = await paying.Api.ChangePlanAsync(null);
        Assert.Equal((MemberStatus.Cancelled, false), (cancelled.Subscription!.Status, cancelled.Subscription.IsPaying));
    }

    [Fact]
    public async Task Payment_methods_portal_is_for_payers_and_opens_only_on_stripe()
    {
        var unpaid = await stubs.SignedInAsync(approved: true);
        // An account that has not paid gets 409 from the payment-methods portal.
        Assert.Equal(409, (await Assert.ThrowsAsync<VelroriaApiException>(() => unpaid.Api.ManagePaymentMethodsAsync())).Status);

        var paying = await stubs.SignedInAsync(approved: true, paid: true);
        var portal = await paying.Api.ManagePaymentMethodsAsync();
        Assert.StartsWith(stubs.Url + "/stub/portal", portal.Url);
        // The stand-in's portal is plain http on loopback, so the client will not open it.
        Assert.Null(BillingPortal.SafeUrl(portal.Url));
        // The account page likewise offers no portal link for the loopback URL.
        Assert.Null((await AccountModel.LoadAsync(paying, await DashboardAsync(paying))).PortalUrl);
    }

    [Fact]
    public async Task Buy_a_credit_pack_from_the_catalog()
    {
        var fresh = await stubs.SignedInAsync();
        var packs = await fresh.Api.GetCreditPacksAsync();
        // The packs from their own call must equal the catalog's list; with no paid membership the
        // credit checkout answers 409.
        Assert.Equal(packs, (await fresh.Api.GetCatalogAsync()).CreditPacks);
        Assert.Equal(409, (await Assert.ThrowsAsync<VelroriaApiException>(() => fresh.Api.StartCreditCheckoutAsync(packs[0].PackId))).Status);

        var app = await stubs.SignedInAsync(approved: true, paid: true);
        var o = await AccountModel.LoadAsync(app, await DashboardAsync(app));
        // A paid account with no credit reads "No credit", and the page lists packs in the API's
        // order, first pack first.
        Assert.Equal(("No credit", packs[0].PackId), (o.CreditBalance, o.Credits[0].PackId));
        var checkout = await app.Api.StartCreditCheckoutAsync(o.Credits[0].PackId);
        Assert.StartsWith(stubs.Url + "/stub/checkout/credits-", checkout.CheckoutUrl);

        await StubAsync(await EmailAsync(app), "credits?pack=" + packs[0].PackId);
        var snap = await DashboardAsync(app);
        Assert.Equal(packs[0].BuildMinutes, snap.CreditMinutes);
        Assert.Equal($"{packs[0].BuildMinutes:0.##} build minutes", (await AccountModel.LoadAsync(app, snap)).CreditBalance);
    }

    [Fact]
    public async Task Api_key_from_a_file_is_submitted_and_the_account_is_ready()
    {
        var app = await stubs.SignedInAsync(approved: true, paid: true);
        // Named AuthKey_<KeyId>.p8 with the form's own Key ID, so loading it records the file name
        // and finds no mismatch, unlike the ZZZZZ99999 file further down.
        var file = Path.Combine(Scratch.Folder(), "AuthKey_2X9R4HXF34.p8");
        File.WriteAllText(file, Pem(ECCurve.NamedCurves.nistP256));
        var form = new ApiKeyForm { IssuerId = Guid.NewGuid().ToString(), KeyId = "2X9R4HXF34" };
        await form.LoadFileAsync(file);
        Assert.Equal((null, null, "AuthKey_2X9R4HXF34.p8"), (form.ValidateIds(), form.ValidateKey(), form.ImportedFileName));

        await form.SubmitAsync(app.Api);
        var snap = await DashboardAsync(app);
        Assert.True(snap.HasApiKey);
        // Active, paid and with a key: the last setup stage.
        Assert.Equal(AccountStage.Ready, SetupFlow.Stage(snap));
        // Ready: no status card and no action button on the account page.
        var o = await AccountModel.LoadAsync(app, snap);
        Assert.Equal(("", null), (o.StatusTitle, o.ActionText));
    }

    // ----- the rules the jobs rest on ------------------------------------

    [Theory]
    [InlineData(60, 0, 0, 0, UsageLevel.Normal)]
    [InlineData(60, 50, 0, 83.33, UsageLevel.Normal)]
    [InlineData(60, 51, 0, 85, UsageLevel.Warning)]
    [InlineData(60, 59.94, 0, 99.9, UsageLevel.Warning)]
    [InlineData(60, 50, 10, 100, UsageLevel.Full)]
    [InlineData(60, 70, 0, 100, UsageLevel.Full)]
    [InlineData(0, 10, 0, 0, UsageLevel.Normal)]
    public void Usage_meter_fills_with_used_and_live_minutes_and_warns_from_85_percent(
        double total, double used, double live, double percent, UsageLevel level)
    {
        // The rows fix the meter as (used + live) / total × 100, capped at 100: 50 of 60 is 83.33
        // and Normal, 51 is exactly 85 and the first Warning, 50 used plus 10 live is Full, 70
        // over 60 caps at 100, and a total of 0 gives 0 rather than dividing by zero; 99.9 shows
        // "99% Used" because the text floors.
        var pct = RunMeter.SessionPercent((decimal)total, (decimal)used, live);
        Assert.Equal(percent, pct, 2);
        Assert.Equal(level, RunMeter.Level(pct));
        Assert.Equal($"{Math.Floor(percent):0}% Used", RunMeter.PercentText(pct)); // never rounds up to 100
    }

    /// <summary>
    /// Only https links on stripe.com or its billing subdomain pass; plain http, a host that merely
    /// starts with billing.stripe.com, another domain ending in stripe.com, a user name and
    /// password in the URL, a script scheme, a relative path and null all give null.
    /// </summary>
    [Theory]
    [InlineData("https://billing.stripe.com/p/session/abc", true)]
    [InlineData("https://stripe.com/portal", true)]
    [InlineData("http://billing.stripe.com/p/session/abc", false)]
    [InlineData("https://billing.stripe.com.evil.example/p", false)]
    [InlineData("https://notstripe.com/p", false)]
    [InlineData("https://user:pw@billing.stripe.com/p", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/p/session", false)]
    [InlineData(null, false)]
    public void Billing_portal_opens_only_https_stripe_links(string? url, bool opens) =>
        Assert.Equal(opens, BillingPortal.SafeUrl(url) is not null);

    /// <summary>
    /// The rows need at least eight characters (Ab1!efgh passes, Ab1!efg fails) and each of a
    /// lowercase letter, a capital, a digit and a symbol.
    /// </summary>
    [Theory]
    [InlineData("Secret#123", true)]
    [InlineData("Ab1!efgh", true)]
    [InlineData("Ab1!efg", false)]
    [InlineData("secret#123", false)]
    [InlineData("SECRET#123", false)]
    [InlineData("Secret#abc", false)]
    [InlineData("Secret1234", false)]
    public void Password_needs_length_both_cases_a_digit_and_a_symbol(string password, bool strong) =>
        Assert.Equal(strong, PasswordRules.IsStrong(password));

    [Fact]
    public void Pending_code_lapses_after_ten_minutes_and_clears()
    {
        var home = Scratch.Folder();
        var store = new PendingCodeStore(home);
        // A fixed instant, so the expiry checks do not depend on the clock.
        var sent = new DateTimeOffset(2025, 1, 2, 10, 0, 0, TimeSpan.Zero);
        Assert.Null(store.Current(sent));

        store.Remember("reset", "ann@example.com", sent);
        // A second store over the same folder reads the code, so Remember keeps it on disk; 9.9
        // minutes after sending it is current, at exactly 10 it has lapsed.
        Assert.Equal(new PendingCode("reset", "ann@example.com", sent), new PendingCodeStore(home).Current(sent.AddMinutes(9.9)));
        Assert.Null(store.Current(sent.AddMinutes(10)));
        store.Clear();
        Assert.Null(store.Current(sent));

        // A corrupt file reads as no code instead of throwing.
        File.WriteAllText(Path.Combine(home, "pending-code.json"), "{not json");
        Assert.Null(store.Current(sent));
    }

    /// <summary>
    /// An empty issuer is blamed on the Issuer ID and a nine-character key on the Key ID; ten
    /// characters with a trailing space pass, so the space does not count against it.
    /// </summary>
    [Theory]
    [InlineData("", "2X9R4HXF34", "Issuer ID")]
    [InlineData("57246542-96fe-1a63-e053-0824d011072a", "2X9R4HXF3", "Key ID")]
    [InlineData("57246542-96fe-1a63-e053-0824d011072a", "2X9R4HXF34 ", null)]
    public void Api_key_ids_need_apples_shapes(string issuer, string keyId, string? complaint)
    {
        var error = new ApiKeyForm { IssuerId = issuer, KeyId = keyId }.ValidateIds();
        if (complaint is null) Assert.Null(error);
        else Assert.Contains(complaint, error);
    }

    [Fact]
    public async Task Api_key_text_must_be_a_p256_private_key_and_the_file_name_is_compared()
    {
        var form = new ApiKeyForm { KeyId = "2X9R4HXF34" };
        // Empty text, text that is no key, a P-384 key and an RSA key must each draw a complaint;
        // only a P-256 key passes.
        foreach (var bad in new[] { "", "not a key", Pem(ECCurve.NamedCurves.nistP384), RSA.Create(2048).ExportPkcs8PrivateKeyPem() })
        {
            form.PrivateKeyText = bad;
            Assert.NotNull(form.ValidateKey());
        }

        var file = Path.Combine(Scratch.Folder(), "AuthKey_ZZZZZ99999.p8");
        File.WriteAllText(file, Pem(ECCurve.NamedCurves.nistP256));
        await form.LoadFileAsync(file);
        // The file's key id differs from the form's KeyId: the mismatch names the file's id, yet
        // the key itself is still valid.
        Assert.Equal(("ZZZZZ99999", null), (form.KeyIdFileNameMismatch, form.ValidateKey()));
        // Pasting over the file's text makes it a pasted key, with no file name to compare.
        form.PrivateKeyText = Pem(ECCurve.NamedCurves.nistP256);
        Assert.Equal((null, null, null), (form.ImportedFileName, form.KeyIdFileNameMismatch, form.ValidateKey()));
    }

    /// <summary>
    /// A new EC key on the given curve as PKCS#8 PEM text; the key is disposed once exported.
    /// </summary>
    private static string Pem(ECCurve curve)
    {
        using var key = ECDsa.Create(curve);
        return key.ExportPkcs8PrivateKeyPem();
    }
}
