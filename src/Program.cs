/*
 * Chooses among three paths at startup: with "--elevated-install" as the first argument it runs
 * the install worker; otherwise it resolves the install folder, reads a SkipLauncher setting, and
 * either launches the game directly or shows the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Launcher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.SetHighDpiMode(HighDpiMode.DpiUnawareGdiScaled);
            ApplicationConfiguration.Initialize();

            // Elevated install worker (the launcher relaunched through runas)
            if (args.Length > 0 && args[0] == "--elevated-install")
            {
                // ExecuteFromArgs exits the process when it finishes, so this return is reached
                // only when it gets fewer than four arguments.
                InstallerWorker.ExecuteFromArgs(args);
                return;
            }

            // Installed environment detection (Desktop launches fall back to the per-user install pointer)
            string baseDir = ResolveBaseDirectory();

            string settingsFile = Path.Combine(baseDir, "Engine", "User", "launcher_settings.json");
            bool skipLauncher = false;

            if (File.Exists(settingsFile))
            {
                try
                {
                    string json = File.ReadAllText(settingsFile);
                    JsonNode? root = JsonNode.Parse(json);
                    // A missing key, a non-boolean value or unreadable JSON leaves skipLauncher
                    // false, so the window is shown.
                    skipLauncher = root?["SkipLauncher"]?.GetValue<bool>() ?? false;
                }
                catch { }
            }

            // Hold SHIFT down during launch to bypass skipping and show the custom launcher UI
            bool isShiftHeld = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;

            // If LaunchGame returns false, execution falls through and the main window opens
            // instead.
            if (skipLauncher && !isShiftHeld && !args.Contains("-config"))
            {
                if (MainForm.LaunchGame(baseDir))
                {
                    return;
                }
            }

            Application.Run(new MainForm(baseDir));
        }

        /// <summary>
        /// Prefers the executable's own folder when its Data subfolder holds an installed game.
        /// Otherwise it uses the path saved by SaveInstallPathPointer if that path still holds one,
        /// and failing both it returns the executable's folder anyway.
        /// </summary>
        public static string ResolveBaseDirectory()
        {
            string processPath = Environment.ProcessPath ?? AppContext.BaseDirectory;
            string appDir = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;

            if (MainForm.FindInstalledGameFolder(Path.Combine(appDir, "Data")) != null)
                return appDir;

            try
            {
                string pointerFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CatherineFullBody", "install_path.txt");
                if (File.Exists(pointerFile))
                {
                    string stored = File.ReadAllText(pointerFile).Trim();
                    if (Directory.Exists(stored) && MainForm.FindInstalledGameFolder(Path.Combine(stored, "Data")) != null)
                        return stored;
                }
            }
            catch { }

            return appDir;
        }
    }
}
