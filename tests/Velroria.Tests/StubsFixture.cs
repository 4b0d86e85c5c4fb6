using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Velroria.Client;
using Velroria.Stubs;

namespace Velroria.Tests;

/// <summary>The stand-ins, started in-process on a free loopback port, once for every test that uses them.</summary>
public sealed class StubsFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public StubWorld World => App.Services.GetRequiredService<StubWorld>();

    public async Task InitializeAsync()
    {
        // Port 0 takes a free port. The real one can be read only after StartAsync.
        App = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public HttpClient Http() => new() { BaseAddress = new Uri(Url + "/") };

    /// <summary>The client as AppServices.Create joins it, against the stand-in, in a scratch home.</summary>
    public AppServices Services(IProcessRunner? runner = null, UsbMuxClient? usb = null, string? lockdownDir = null,
        IAppleUsbProbe? usbProbe = null, IDeviceDevTools? devTools = null)
    {
        // A fresh home per call, so config and tokens are never shared between tests.
        var home = Scratch.Folder();
        return AppServices.Create(new ConfigStore(home, new PlainProtector()), apiHttp: Http(), runner: runner,
            downloadDir: Path.Combine(home, "builds"), usb: usb, lockdownDir: lockdownDir, usbProbe: usbProbe,
            devTools: devTools ?? new NoDevTools());
    }

    /// <summary>A new account, confirmed with its emailed code and signed in; approved and paid when asked.</summary>
    public async Task<AppServices> SignedInAsync(bool approved = false, bool paid = false, AppServices? app = null)
    {
        app ??= Services();
        // A unique email per call, since every test in the collection shares one world.
        var email = $"dev{Guid.NewGuid():N}@example.com";
        await app.Api.RegisterAsync(email, "Secret#123", "Dev", acceptedTerms: true);
        // The code is read straight from the world instead of from an email.
        var signedIn = await app.Api.VerifyEmailAsync(email, World.Accounts[email].Code!);
        // The token goes both to config and to the live client.
        app.Config.SaveToken(signedIn.ApiToken);
        app.Api.SetToken(signedIn.ApiToken);
        using var http = Http();
        if (approved) (await http.PostAsync($"stub/accounts/{email}/approve", null)).EnsureSuccessStatusCode();
        if (paid) (await http.PostAsync($"stub/accounts/{email}/paid", null)).EnsureSuccessStatusCode();
        return app;
    }
}

/// <summary>
/// Binds the name "stubs" to one shared StubsFixture.
/// </summary>
[CollectionDefinition("stubs")]
public sealed class StubsCollection : ICollectionFixture<StubsFixture>;

/// <summary>Tokens at rest in tests: stored as given (DPAPI is Windows-only).</summary>
public sealed class PlainProtector : ITokenProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}

/// <summary>No go-ios in tests that do not launch an app.</summary>
public sealed class NoDevTools : IDeviceDevTools
{
    public Task<DevToolResult> LaunchAsync(string udid, string bundleId, bool killExisting, CancellationToken ct = default) =>
        Task.FromResult(new DevToolResult(false, "No dev tools in this test."));
}

public static class Scratch
{
    public static string Folder()
    {
        // A new GUID folder per call. Nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "velroria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
