/*
 * Tests the launcher end to end: Host builds it once with dotnet, starts a private Xvfb display,
 * and gives each test a fresh folder holding a copy of the built launcher, which the test runs
 * with mono on that display. One test compiles a tiny app with mcs into the app folder and checks
 * the directory it ran in. The other leaves the app folder out and dismisses the launcher's window
 * with xdotool. Until polls for results that only appear after some time.
 */
using System.Diagnostics;

namespace Velroria.Tests;

/// <summary>The launcher (001_part), built with dotnet and run with Mono under Xvfb.</summary>
public sealed class LauncherTests(LauncherTests.Host host) : IClassFixture<LauncherTests.Host>
{
    [Fact]
    public async Task It_starts_the_app_with_the_app_folder_as_working_directory()
    {
        // Each test gets its own copy, so the app folder made below never shows up in the other
        // test.
        var dir = host.Install();
        var app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        var started = Path.Combine(dir, "started.txt");
        var source = Path.Combine(dir, "App.cs");
        // The $$ raw string makes {{started}} the interpolation and leaves the app's single braces
        // as C# code; the compiled app writes its current directory into started.txt.
        File.WriteAllText(source, $$"""
            class App { static void Main() { System.IO.File.WriteAllText(@"{{started}}", System.Environment.CurrentDirectory); } }
            """);
        host.Run("mcs", "-out:" + Path.Combine(app, "Velroria.exe"), source);

        using var launcher = host.Launch(dir);

        // The launcher must exit on its own within 60 s. The file is polled afterwards because the
        // app it started may not have written it yet.
        Assert.True(launcher.WaitForExit(60_000));
        await Until(() => File.Exists(started) ? File.ReadAllText(started) : null);
        Assert.Equal(app, File.ReadAllText(started));
    }

    [Fact]
    public async Task Without_the_app_folder_it_shows_the_message_and_starts_nothing()
    {
        var dir = host.Install();

        using var launcher = host.Launch(dir);

        // Try gives null while the search fails, so this waits up to 60 s for a window titled
        // exactly Velroria, and the launcher must still be running at that point.
        var box = await Until(() => host.Try("xdotool", "search", "--name", "^Velroria$"));
        Assert.False(launcher.HasExited);
        // xdotool prints one window id per line. Return goes to the first one, and the launcher
        // must then exit with code 0.
        host.Run("xdotool", "key", "--window", box.Split('\n')[0], "Return");
        Assert.True(launcher.WaitForExit(30_000));
        Assert.Equal(0, launcher.ExitCode);
    }

    private static async Task<string> Until(Func<string?> read)
    {
        // 120 reads with a 500 ms pause after each add up to the 60 s in the message. Null and
        // empty strings both count as nothing yet.
        for (var i = 0; i < 120; i++, await Task.Delay(500))
            if (read() is { Length: > 0 } value) return value;
        throw new TimeoutException("Nothing after 60 s.");
    }

    /// <summary>The launcher built once, and an X display of our own for it.</summary>
    public sealed class Host : IDisposable
    {
        private readonly string _build = Scratch.Folder();
        private readonly Process _xvfb;
        private readonly string _display;

        public Host()
        {
            // Each tool must exist as a file in some PATH directory, so a missing package fails
            // the fixture with one readable message instead of a failed Process.Start.
            foreach (var tool in new[] { "mono", "mcs", "Xvfb", "xdotool" })
                if (!Environment.GetEnvironmentVariable("PATH")!.Split(':').Any(d => File.Exists(Path.Combine(d, tool))))
                    throw new InvalidOperationException($"'{tool}' is missing: the launcher tests need Debian's mono-complete, xvfb and xdotool (bash .ci/run installs them).");
            // With -displayfd 1, Xvfb picks a free display and writes its number to stdout once it
            // is ready. ReadLine therefore waits for the server and yields, for example, 99, which
            // gives DISPLAY :99.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })!;
            _display = ":" + _xvfb.StandardOutput.ReadLine();
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "001_part"))) root = Path.GetDirectoryName(root)!;
            // Built once per Host; Install copies from this folder.
            Run("dotnet", "build", Path.Combine(root, "001_part"), "-o", _build);
        }

        /// <summary>A folder holding the launcher as a person gets it, without the app folder.</summary>
        public string Install()
        {
            var dir = Scratch.Folder();
            foreach (var file in new[] { "Velroria.exe", "Velroria.exe.config" })
                File.Copy(Path.Combine(_build, file), Path.Combine(dir, file));
            return dir;
        }

        public Process Launch(string dir) =>
            Process.Start(new ProcessStartInfo("mono", Path.Combine(dir, "Velroria.exe")) { Environment = { ["DISPLAY"] = _display } })!;

        public string Run(string file, params string[] args) =>
            Try(file, args) ?? throw new InvalidOperationException($"{file} {string.Join(' ', args)} failed.");

        /// <summary>The program's output, or null when it fails.</summary>
        public string? Try(string file, params string[] args)
        {
            // DISPLAY lets xdotool reach the private server. ArgumentList passes each argument as
            // it is, with no quoting.
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = _display } };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // All output is read before WaitForExit, so a full pipe cannot stall the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Exit code 0 decides success, and the output is trimmed so callers never see a
            // trailing newline.
            return process.ExitCode == 0 ? output.Trim() : null;
        }

        public void Dispose()
        {
            // Stops the private X server when the fixture is disposed.
            _xvfb.Kill();
            _xvfb.Dispose();
        }
    }
}
