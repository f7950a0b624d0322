/*
 * End-to-end tests of the installer and launcher, each run inside its own temp root that holds a
 * copy of the stub engine folder and an XDG_DATA_HOME redirected there, so the install pointer
 * file lands inside the root. Fake packages are zip files from MakePkg, fed either straight to
 * InstallerWorker.DoFullInstall or to the launcher exe started under mono. Cancellation is driven
 * by a flag file in the shared temp directory, deleted before and after each test so that one
 * test's flag cannot cancel the next. Emulator starts are checked by polling the log file in the
 * installed Engine folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Launcher;
using Xunit;

namespace Launcher.Tests;

public class InstallTests : IDisposable
{
    /// <summary>
    /// Climbs five levels up from the test binary folder to reach stubs/Engine, so moving the build
    /// output folder breaks every test.
    /// </summary>
    private static readonly string StubEngine = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Engine"));
    /// <summary>
    /// A fixed temp path shared by every test and by child launcher processes; this only works
    /// because the assembly disables parallel test runs.
    /// </summary>
    private static readonly string CancelFlagPath = Path.Combine(Path.GetTempPath(), "catherine_cancel.flag");

    private readonly string root = Path.Combine(Path.GetTempPath(), "catherine-test-" + Guid.NewGuid().ToString("N"));
    private string SourceDir => Path.Combine(root, "source");
    /// <summary>
    /// The target name contains a space, so the argument strings built below must keep their
    /// quotes.
    /// </summary>
    private string TargetDir => Path.Combine(root, "Catherine Full Body");
    private string EmulatorLog => Path.Combine(TargetDir, "Engine", "shadps4.log");

    public InstallTests()
    {
        // Process-wide, and it must be set before any install, because the pointer checked in the
        // first test is expected under root/share.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "share"));
        File.Delete(CancelFlagPath);
        Directory.CreateDirectory(SourceDir);
        // Copies with the external cp tool, so a Unix-like host is needed; the exit code is not
        // checked, only that the copy finished.
        Process.Start("cp", $"-r \"{StubEngine}\" \"{Path.Combine(SourceDir, "Engine")}\"")!.WaitForExit();
    }

    public void Dispose()
    {
        File.Delete(CancelFlagPath);
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// Builds a zip at root/name whose entries each hold their own name as text. Create mode opens
    /// the file as new, so a name can be used only once per test; with no entries it yields an
    /// empty zip, which the caller may overwrite.
    /// </summary>
    private string MakePkg(string name, params string[] entries)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            // Disposing the writer closes the entry stream before the next CreateEntry, since
            // Create mode allows only one open entry at a time.
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return path;
    }

    /// <summary>
    /// Installs one base package plus a dlc folder holding one package; the status callback may
    /// stay null.
    /// </summary>
    private void Install(Action<string>? status = null)
    {
        string basePkg = MakePkg("base.pkg", "CUSA14836/eboot.bin");
        MakePkg(Path.Combine("dlc", "dlc1.pkg"), "CUSA14836-DLC1/dlc.bin");
        InstallerWorker.DoFullInstall(SourceDir, TargetDir, basePkg, "", Path.Combine(root, "dlc"), status!);
    }

    /// <summary>
    /// Starts the exe through mono without the shell, so mono must be on PATH.
    /// </summary>
    private Process RunLauncher(string exe, string args)
    {
        return Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false })!;
    }

    /// <summary>
    /// Polls for up to 100 × 100 ms ≈ 10 s; if the log never appears, ReadAllText throws and fails
    /// the test.
    /// </summary>
    private string ReadEmulatorLog()
    {
        for (int i = 0; i < 100 && !File.Exists(EmulatorLog); i++) Thread.Sleep(100);
        return File.ReadAllText(EmulatorLog).Trim();
    }

    [Fact]
    public void InstallExtractsGameAndDlcAndWritesConfigAndPointer()
    {
        Install();

        string dataPath = Path.Combine(TargetDir, "Data");
        Assert.True(File.Exists(Path.Combine(dataPath, "CUSA14836", "eboot.bin")));
        Assert.True(File.Exists(Path.Combine(dataPath, "DLC", "CUSA14836-DLC1", "dlc.bin")));
        Assert.True(File.Exists(Path.Combine(TargetDir, "Catherine.exe")));

        var general = JsonNode.Parse(File.ReadAllText(Path.Combine(TargetDir, "Engine", "User", "config.json")))!["General"]!;
        // The config stores forward-slash paths, so the expected values swap out backslashes.
        Assert.Equal(dataPath.Replace("\\", "/"), (string)general["install_dirs"]![0]!["path"]!);
        Assert.Equal(Path.Combine(dataPath, "DLC").Replace("\\", "/"), (string)general["addon_install_dir"]!);
        Assert.Equal(TargetDir, File.ReadAllText(Path.Combine(root, "share", "CatherineFullBody", "install_path.txt")));

        // GetMethod without binding flags finds only public members, so ResolveBaseDirectory must
        // stay public and static.
        var resolve = typeof(MainForm).Assembly.GetType("Launcher.Program")!.GetMethod("ResolveBaseDirectory")!;
        Assert.Equal(TargetDir, resolve.Invoke(null, null));
    }

    [Fact]
    public void BadPkgsFailTheInstall()
    {
        string noGamePkg = MakePkg("nogame.pkg", "README.txt");
        var error = Assert.Throws<Exception>(() => InstallerWorker.DoFullInstall(SourceDir, TargetDir, noGamePkg, "", "", null!));
        Assert.StartsWith("Base game extraction failed", error.Message);

        string basePkg = MakePkg("base.pkg", "CUSA14836/eboot.bin");
        // The DLC package is overwritten with plain text so that the base step passes and the DLC
        // step is the one that fails.
        File.WriteAllText(MakePkg(Path.Combine("dlc", "dlc1.pkg")), "not a pkg");
        error = Assert.Throws<Exception>(() => InstallerWorker.DoFullInstall(SourceDir, TargetDir, basePkg, "", Path.Combine(root, "dlc"), null!));
        Assert.StartsWith("pkg_extractor.exe failed", error.Message);
    }

    [Fact]
    public void CancelStopsTheInstallAndRemovesPartialFolders()
    {
        Assert.Throws<OperationCanceledException>(() => Install(status =>
        {
            // The flag is raised once the DLC step starts, after base extraction, and the asserts
            // show that the already extracted base folder is removed as well.
            if (status == "Unpacking DLC PKGs...") File.WriteAllText(CancelFlagPath, "cancel");
        }));

        Assert.False(Directory.Exists(Path.Combine(TargetDir, "Data", "CUSA14836")));
        Assert.False(Directory.Exists(Path.Combine(TargetDir, "Data", "DLC")));
    }

    [Fact]
    public void ElevatedWorkerExitCodes()
    {
        string exe = typeof(MainForm).Assembly.Location;
        string basePkg = MakePkg("base.pkg", "CUSA14836/eboot.bin");
        string args = $"--elevated-install \"{SourceDir}\" \"{TargetDir}\" \"{basePkg}\"";

        var good = RunLauncher(exe, args);
        good.WaitForExit();
        // The worker signals through exit codes: 0 on success, 2 when cancelled, 1 on failure.
        Assert.Equal(0, good.ExitCode);
        Assert.True(File.Exists(Path.Combine(TargetDir, "Data", "CUSA14836", "eboot.bin")));

        // The flag exists before the worker starts, and the cancelled run removes the whole target
        // folder.
        File.WriteAllText(CancelFlagPath, "cancel");
        var cancelled = RunLauncher(exe, args);
        cancelled.WaitForExit();
        Assert.Equal(2, cancelled.ExitCode);
        Assert.False(Directory.Exists(TargetDir));
        File.Delete(CancelFlagPath);

        File.WriteAllText(basePkg, "not a pkg");
        var failed = RunLauncher(exe, args);
        failed.WaitForExit();
        Assert.Equal(1, failed.ExitCode);
    }

    [Fact]
    public void PlayStartsTheEmulatorWithTheTitleIdAndCloses()
    {
        Install();
        using var form = new MainForm(TargetDir);
        form.Show();
        // Play starts the emulator and disposes the form; the stub logs the arguments it was
        // given.
        LauncherFormTests.Field<Button>(form, "btnPlay").PerformClick();

        Assert.True(form.IsDisposed);
        Assert.Equal("-g CUSA14836", ReadEmulatorLog());
    }

    [Fact]
    public void DirectLaunchStartsTheGameWithoutWindowUnlessConfig()
    {
        Install();
        File.WriteAllText(Path.Combine(TargetDir, "Engine", "User", "launcher_settings.json"), "{\"SkipLauncher\":true}");
        string exe = Path.Combine(TargetDir, "Catherine.exe");

        var withWindow = RunLauncher(exe, "-config");
        // With -config the window stays open even though SkipLauncher is set, so the process is
        // still alive after 5 s and has started no emulator.
        Assert.False(withWindow.WaitForExit(5000));
        withWindow.Kill();
        Assert.False(File.Exists(EmulatorLog));

        // Without arguments the saved setting makes it start the game and exit 0.
        var direct = RunLauncher(exe, "");
        Assert.True(direct.WaitForExit(30000));
        Assert.Equal(0, direct.ExitCode);
        Assert.Equal("-g CUSA14836", ReadEmulatorLog());
    }
}
