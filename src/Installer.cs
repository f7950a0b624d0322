/*
 * Installs a game into a target folder: it lays down an engine, copies the running executable, and
 * unpacks a base package, an optional patch and optional DLC packages with an external extractor.
 * It then rewrites the engine config, widens folder permissions, records the install path and adds
 * a desktop shortcut. Control enters either directly through DoFullInstall or through
 * ExecuteFromArgs, which turns the outcome into a process exit code. Cancellation is shared
 * through a flag file in the temp folder: RunProcess polls it while each child runs, and
 * CheckCancel checks it between stages, both throwing OperationCanceledException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Diagnostics;

namespace Launcher
{
    public static class InstallerWorker
    {
        /// <summary>
        /// This class only reads the flag file. Its presence at any check point aborts the install,
        /// so whatever creates the file controls cancellation across processes.
        /// </summary>
        private static readonly string CancelFlagPath = Path.Combine(Path.GetTempPath(), "catherine_cancel.flag");

        /// <summary>
        /// Persists the game install directory so later launches can locate it reliably.
        /// </summary>
        public static void SaveInstallPathPointer(string targetDir)
        {
            // Failures are swallowed, so a missing pointer only means ResolveBaseDirectory falls
            // back to the executable's own folder on later launches.
            try
            {
                string pointerFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CatherineFullBody");
                Directory.CreateDirectory(pointerFolder);
                File.WriteAllText(Path.Combine(pointerFolder, "install_path.txt"), targetDir);
            }
            catch { }
        }

        /// <summary>
        /// Expects args[1] as source, args[2] as target, args[3] as base package, and optionally
        /// args[4] as patch and args[5] as DLC folder. With fewer than four arguments it returns
        /// without exiting. Exit code 0 means success, 2 means cancellation (after deleting the
        /// whole target folder), and 1 means any other failure.
        /// </summary>
        public static void ExecuteFromArgs(string[] args)
        {
            if (args.Length < 4) return;

            // Trailing separators are stripped, so "C:\Games\" becomes "C:\Games" before it is
            // used as source or target.
            string selectedBase = args[1].TrimEnd('\\', '/');
            string selectedTarget = args[2].TrimEnd('\\', '/');
            string basePkg = args[3];
            // Missing optional arguments become empty strings, which DoFullInstall treats as "skip
            // this stage".
            string patchPkg = args.Length > 4 ? args[4] : "";
            string dlcFolder = args.Length > 5 ? args[5] : "";

            try
            {
                // A null callback means no status messages are produced in this mode.
                DoFullInstall(selectedBase, selectedTarget, basePkg, patchPkg, dlcFolder, null);
                Environment.Exit(0);
            }
            catch (OperationCanceledException)
            {
                try { if (Directory.Exists(selectedTarget)) Directory.Delete(selectedTarget, true); } catch { }
                Environment.Exit(2);
            }
            catch (Exception)
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The stages run in a fixed order because each depends on earlier output: the extractor
        /// lives inside the extracted engine, the patch merges into the folder the base extraction
        /// produced, and config injection needs the engine's config file. A failing child process
        /// throws out of this method and leaves partial files behind, while cancellation between
        /// stages deletes the game and DLC folders.
        /// </summary>
        public static void DoFullInstall(string sourceDir, string targetDir, string basePkg, string patchPkg, string dlcFolder, Action<string> statusCallback)
        {
            Directory.CreateDirectory(targetDir);

            string enginePath = Path.Combine(targetDir, "Engine");
            string dataPath = Path.Combine(targetDir, "Data");
            string dlcPath = Path.Combine(dataPath, "DLC");
            string launcherExePath = Path.Combine(targetDir, "Catherine.exe");

            Directory.CreateDirectory(dataPath);
            Directory.CreateDirectory(dlcPath);

            // 1. Extract engine (embedded zip, or fall back to a copy for development runs)
            if (statusCallback != null) statusCallback("Extracting internal engine...");
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string embeddedEngine = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("Engine.zip"));

            // Any resource name ending in Engine.zip matches, and the first one wins. If there is
            // no such resource and no source Engine folder, nothing is extracted, and starting the
            // extractor later fails.
            if (embeddedEngine != null)
            {
                using var stream = assembly.GetManifestResourceStream(embeddedEngine);
                if (stream != null)
                {
                    using var archive = new ZipArchive(stream);
                    // Overwrite is on, so running again over an existing install replaces the
                    // engine files.
                    archive.ExtractToDirectory(enginePath, true);
                }
            }
            else if (Directory.Exists(Path.Combine(sourceDir, "Engine")))
            {
                CopyDirectory(Path.Combine(sourceDir, "Engine"), enginePath);
            }

            // 2. The launcher copies its OWN executable into the game folder.
            string runningExe = Environment.ProcessPath ?? Path.Combine(sourceDir, "Catherine.exe");
            // The copy happens unless the target already exists and is the running executable
            // itself (a case-insensitive path compare), which avoids copying the running file onto
            // itself.
            if (!File.Exists(launcherExePath) || !string.Equals(runningExe, launcherExePath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(runningExe, launcherExePath, true);
            }

            // 3. Extract Base Game
            string extractorPath = Path.Combine(enginePath, "pkg_extractor.exe");
            if (statusCallback != null) statusCallback("Unpacking Base Game PKG...");
            // Both paths are quoted so that spaces survive. The extractor receives the package
            // path followed by the output folder.
            RunProcess(extractorPath, $"\"{basePkg}\" \"{dataPath}\"");

            // The game folder is found by searching the data folder rather than being assumed;
            // null means the base extraction produced no recognisable game folder.
            string targetGameFolder = MainForm.FindInstalledGameFolder(dataPath);
            if (targetGameFolder == null)
            {
                throw new Exception("Base game extraction failed (eboot.bin was not created). Please verify your PKG file is a valid PS4 dump.");
            }

            // This is the first cancel point; already-extracted game and DLC folders are deleted
            // before the exception is thrown.
            CheckCancel(targetGameFolder, dlcPath);

            // 4. Extract Patch
            if (!string.IsNullOrEmpty(patchPkg) && File.Exists(patchPkg))
            {
                if (statusCallback != null) statusCallback("Unpacking Update Patch PKG...");
                RunProcess(extractorPath, $"\"{patchPkg}\" \"{dataPath}\"");

                // Every data subfolder ending in "-patch" is merged and then deleted, including
                // any left over from earlier runs.
                string[] patchFolders = Directory.GetDirectories(dataPath, "*-patch");
                foreach (var folder in patchFolders)
                {
                    if (statusCallback != null) statusCallback("Merging patch into game...");
                    // The xcopy switches /s /e copy all subfolders including empty ones, /y
                    // overwrites without prompting, and /q is quiet. The trailing backslash marks
                    // the destination as a folder, and patch files replace base files.
                    RunProcess("xcopy.exe", $"\"{folder}\\*\" \"{targetGameFolder}\\\" /s /e /y /q");
                    Directory.Delete(folder, true);
                }
            }

            CheckCancel(targetGameFolder, dlcPath);

            // 5. Extract DLC
            if (!string.IsNullOrEmpty(dlcFolder) && Directory.Exists(dlcFolder))
            {
                if (statusCallback != null) statusCallback("Unpacking DLC PKGs...");
                // Only top-level .pkg files are taken. Cancellation is checked before each one, so
                // a long list can stop between packages.
                var dlcPkgs = Directory.GetFiles(dlcFolder, "*.pkg");
                foreach (var pkg in dlcPkgs)
                {
                    CheckCancel(targetGameFolder, dlcPath);
                    RunProcess(extractorPath, $"\"{pkg}\" \"{dlcPath}\"");
                }
            }

            // 6. Update configuration paths
            InjectConfigPaths(enginePath, dataPath);

            // Grant Users folder modify permissions so normal users can run/write configs later
            try
            {
                // The Users group is given modify rights, inherited by files (OI) and subfolders
                // (CI), applied recursively (/T) and quietly (/Q). A failure is ignored because
                // the files are already in place.
                RunProcess("icacls.exe", $"\"{targetDir}\" /grant Users:(OI)(CI)M /T /Q");
            }
            catch { }

            SaveInstallPathPointer(targetDir);

            // 7. Create Desktop shortcut near completion
            CreateDesktopShortcut(launcherExePath, "Catherine - Full Body");
        }

        /// <summary>
        /// Only the game and DLC folders are removed here, not the engine or the copied executable;
        /// ExecuteFromArgs removes the whole target on cancellation.
        /// </summary>
        private static void CheckCancel(string targetGame, string targetDlc)
        {
            if (File.Exists(CancelFlagPath))
            {
                try { if (Directory.Exists(targetGame)) Directory.Delete(targetGame, true); } catch { }
                try { if (Directory.Exists(targetDlc)) Directory.Delete(targetDlc, true); } catch { }
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Creates a shortcut (.lnk) on the user's Desktop pointing at the game executable.
        /// </summary>
        public static void CreateDesktopShortcut(string exePath, string shortcutName)
        {
            try
            {
                // Use Environment.SpecialFolder.DesktopDirectory to get the real desktop path (respects OneDrive or custom redirects)
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopPath, shortcutName + ".lnk");
                string workingDirectory = Path.GetDirectoryName(exePath) ?? "";

                // Use IWshRuntimeLibrary equivalent via dynamic typing to avoid requiring an extra COM interop reference
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                // If the ProgID is not registered, no shortcut is made and no error is raised.
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = exePath;
                    shortcut.WorkingDirectory = workingDirectory;
                    shortcut.IconLocation = exePath;
                    shortcut.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Recurses depth-first and overwrites existing files. Files already in the target that are
        /// absent from the source are left in place.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Runs the child hidden and without the shell, then blocks by polling every 100 ms rather
        /// than waiting. On cancellation Kill(true) ends the whole process tree. If Process.Start
        /// returns null, the method returns as though the child succeeded.
        /// </summary>
        private static void RunProcess(string fileName, string args)
        {
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false
            });

            if (proc == null) return;

            // Polling wait loop monitoring cancel flag
            while (!proc.HasExited)
            {
                if (File.Exists(CancelFlagPath))
                {
                    try { proc.Kill(true); } catch { }
                    throw new OperationCanceledException();
                }
                System.Threading.Thread.Sleep(100);
            }

            // Checked once more after exit, so a flag that appears during the last poll interval
            // still cancels even when the child succeeded.
            if (File.Exists(CancelFlagPath))
            {
                throw new OperationCanceledException();
            }

            // A nonzero exit raises an exception naming only the executable, for example
            // "xcopy.exe failed with exit code 4."
            if (proc.ExitCode != 0)
            {
                throw new Exception($"{Path.GetFileName(fileName)} failed with exit code {proc.ExitCode}.");
            }
        }

        /// <summary>
        /// Does nothing if the config file is missing. Only when "General" is an object are
        /// install_dirs replaced with a single enabled entry and the addon folder set, with
        /// backslashes turned to slashes (C:\Games\Data becomes C:/Games/Data). Parse or write
        /// errors are swallowed.
        /// </summary>
        private static void InjectConfigPaths(string enginePath, string dataPath)
        {
            string configPath = Path.Combine(enginePath, "User", "config.json");
            if (!File.Exists(configPath)) return;

            try
            {
                string json = File.ReadAllText(configPath);
                JsonNode? configNode = JsonNode.Parse(json);

                JsonObject? generalConfig = configNode?["General"] as JsonObject;
                if (generalConfig != null)
                {
                    generalConfig["install_dirs"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["enabled"] = true,
                            ["path"] = dataPath.Replace("\\", "/")
                        }
                    };

                    generalConfig["addon_install_dir"] = Path.Combine(dataPath, "DLC").Replace("\\", "/");
                }

                // The file is rewritten indented even when "General" is absent, which reformats it
                // without changing its values.
                File.WriteAllText(configPath, configNode?.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
