/*
 * Drives MainForm in-process against a temp base folder, reading private controls through
 * reflection with Field and simulating key presses by invoking ProcessCmdKey. Each opened form is
 * kept and disposed at teardown together with the folder. Several tests open a second form on the
 * same folder to prove that settings persist on disk. The assembly attribute turns off parallel
 * runs for all test classes, which InstallTests' shared flag file and environment variable depend
 * on.
 */
using System.IO;
using System.Reflection;
using Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

public class LauncherFormTests : IDisposable
{
    private readonly string baseDir = Path.Combine(Path.GetTempPath(), "catherine-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each form from OpenForm is tracked here so that Dispose can release it even when an
    /// assertion fails mid-test.
    /// </summary>
    private readonly List<MainForm> forms = new();

    private string UserDir => Path.Combine(baseDir, "Engine", "User");

    public void Dispose()
    {
        foreach (var form in forms) form.Dispose();
        // Delete errors are swallowed, for example when a file is still held open.
        try { Directory.Delete(baseDir, true); } catch { }
    }

    private void InstallGame()
    {
        // Writing just this one file is enough for the form to treat the game as installed.
        Directory.CreateDirectory(Path.Combine(baseDir, "Data", "CUSA14836"));
        File.WriteAllText(Path.Combine(baseDir, "Data", "CUSA14836", "eboot.bin"), "eboot");
    }

    private MainForm OpenForm()
    {
        var form = new MainForm(baseDir);
        forms.Add(form);
        form.Show();
        return form;
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name gives a NullReferenceException and a
    /// wrong type an InvalidCastException. It is internal so that InstallTests can reuse it.
    /// </summary>
    internal static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static void PressKey(MainForm form, Keys key)
    {
        var processCmdKey = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // ProcessCmdKey takes a ref Message and a Keys value; a blank Message is enough here, and
        // the return value is ignored.
        processCmdKey.Invoke(form, new object[] { new Message(), key });
    }

    [Fact]
    public void StartShowsInstallerWithoutGameAndLauncherWithGame()
    {
        // The folder must exist but have no game file, so the installer panel shows.
        Directory.CreateDirectory(baseDir);
        var form = OpenForm();
        Assert.True(Field<Panel>(form, "pnlInstaller").Visible);
        Assert.False(Field<Panel>(form, "pnlLauncher").Visible);

        InstallGame();
        form = OpenForm();
        Assert.True(Field<Panel>(form, "pnlLauncher").Visible);
        Assert.False(Field<Panel>(form, "pnlInstaller").Visible);
    }

    [Fact]
    public void ReinstallShowsTheInstallerPanel()
    {
        InstallGame();
        var form = OpenForm();
        Field<Button>(form, "btnShowInstall").PerformClick();
        Assert.True(Field<Panel>(form, "pnlInstaller").Visible);
        Assert.False(Field<Panel>(form, "pnlLauncher").Visible);
    }

    [Fact]
    public void SkipIntroRenamesThePatchBothWays()
    {
        InstallGame();
        // Whether the patch is on is stored in its file name: the .disabled suffix means off, and
        // the checkbox reads that state when the form opens.
        string patch = Path.Combine(UserDir, "patches", "shadPS4", "Catherine_FullBody.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(patch)!);
        File.WriteAllText(patch, "<Patch/>");

        var box = Field<CheckBox>(OpenForm(), "chkSkipIntro");
        Assert.True(box.Checked);
        box.Checked = false;
        Assert.False(File.Exists(patch));
        Assert.True(File.Exists(patch + ".disabled"));

        // A new form re-reads the state from disk, proving the rename was not kept only in memory.
        box = Field<CheckBox>(OpenForm(), "chkSkipIntro");
        Assert.False(box.Checked);
        box.Checked = true;
        Assert.True(File.Exists(patch));
        Assert.False(File.Exists(patch + ".disabled"));
    }

    [Fact]
    public void LaunchDirectlyIsSavedAndReadBack()
    {
        InstallGame();
        Field<CheckBox>(OpenForm(), "chkSkipLauncher").Checked = true;

        // The JSON text is compared exactly, so any change in serializer formatting fails this
        // test.
        Assert.Equal("{\"SkipLauncher\":true}", File.ReadAllText(Path.Combine(UserDir, "launcher_settings.json")));
        Assert.True(Field<CheckBox>(OpenForm(), "chkSkipLauncher").Checked);
    }

    [Fact]
    public void KeyboardControlsAreRemappedSavedAndReset()
    {
        InstallGame();
        var form = OpenForm();
        Field<Button>(form, "btnOpenKeybinds").PerformClick();
        // The buttons are keyed by action name; "cross" is one such key.
        var cross = Field<Dictionary<string, Button>>(form, "keybindButtons")["cross"];

        cross.PerformClick();
        // A click puts the button into capture mode until the next key press.
        Assert.Equal("Press...", cross.Text);
        PressKey(form, Keys.NumPad7);
        Assert.Equal("NUM 7", cross.Text);
        // The same binding line must be written to each of these four ini files.
        foreach (var ini in new[] { "default.ini", "global.ini", "CUSA14836.ini", "CUSA15036.ini" })
        {
            Assert.Contains("cross = kp7", File.ReadAllLines(Path.Combine(UserDir, "input_config", ini)));
        }

        cross.PerformClick();
        // Escape leaves capture mode and keeps the previous binding.
        PressKey(form, Keys.Escape);
        Assert.Equal("NUM 7", cross.Text);

        var reloaded = OpenForm();
        Assert.Equal("NUM 7", Field<Dictionary<string, Button>>(reloaded, "keybindButtons")["cross"].Text);

        Field<Button>(reloaded, "btnOpenKeybinds").PerformClick();
        // Single requires exactly one button with this text on the keybinds panel.
        var reset = Field<Panel>(reloaded, "pnlKeybinds").Controls.OfType<Button>().Single(b => b.Text == "Reset Defaults");
        reset.PerformClick();
        Assert.Equal("N", Field<Dictionary<string, Button>>(reloaded, "keybindButtons")["cross"].Text);
        Assert.Contains("cross = n", File.ReadAllLines(Path.Combine(UserDir, "input_config", "default.ini")));
    }
}
