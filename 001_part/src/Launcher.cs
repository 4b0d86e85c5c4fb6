/*
 * Starts app\Velroria.exe from beside this launcher in its own folder, or shows a message and
 * stops if that file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static void Main()
    {
        // Resolving from the launcher's folder, not the current directory, keeps shortcuts from
        // other folders working.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string appDir = Path.Combine(baseDir, "app");
        string exePath = Path.Combine(appDir, "Velroria.exe");

        if (!File.Exists(exePath))
        {
            MessageBox.Show(
                "Velroria could not find its files. Keep the \"app\" folder next to Velroria.exe.",
                "Velroria");
            return;
        }

        ProcessStartInfo psi = new ProcessStartInfo(exePath);
        // Relative paths in the started program resolve against app.
        psi.WorkingDirectory = appDir;
        psi.UseShellExecute = false;
        // Main ends without waiting for it.
        Process.Start(psi);
    }
}
