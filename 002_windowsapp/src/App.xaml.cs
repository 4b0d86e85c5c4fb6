/*
 * Starts the app by creating and activating the main window and keeping a static reference to it.
 * The constructor hooks the XAML, AppDomain and unobserved-task exception events so that each
 * failure is appended to a crash log. The log lives in a folder taken from an environment
 * variable, or under local application data when that variable is unset.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace Velroria;

public partial class App : Application
{
    private Window? _window;

    /// <summary>
    /// Null until OnLaunched runs; the page code uses it to get the owner window handle for file
    /// pickers.
    /// </summary>
    internal static Window? MainWindowRef { get; private set; }

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => WriteCrashLog(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrashLog(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => WriteCrashLog(e.Exception);
    }

    /// <summary>
    /// Recomputed on every read, so a change to VELRORIA_HOME takes effect at the next crash; an
    /// unset or empty value falls back to LocalApplicationData\Velroria\crash.log.
    /// </summary>
    internal static string CrashLogPath
    {
        get
        {
            string? root = Environment.GetEnvironmentVariable("VELRORIA_HOME");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velroria");
            return Path.Combine(root, "crash.log");
        }
    }

    private static void WriteCrashLog(Exception? ex)
    {
        try
        {
            // AppendAllText does not create missing folders, so the directory is ensured first;
            // any failure here is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            File.AppendAllText(CrashLogPath, $"[{DateTimeOffset.Now:u}]\n{ex}\n\n");
        }
        catch { /* logging must never itself crash */ }
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        MainWindowRef = _window;
        _window.Activate();
    }
}
