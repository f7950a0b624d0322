/*
 * Runs a launcher window that installs a game from PKG files, starts an engine executable with the
 * installed title, and edits keyboard bindings stored in .ini files. The window has three panels:
 * installer, launch screen and keyboard editor. The constructor builds all three and shows one,
 * depending on whether a game folder containing eboot.bin exists, then lays an intro video over
 * the window that wipes away to a snapshot of the chosen panel. All path fields derive from one
 * root folder, and UpdateDirectoryPaths rebuilds them after an install so that later file reads
 * and writes follow the new location. The keybinds dictionary is the state shared by the editor
 * buttons, ProcessCmdKey and the load and save routines, and it must hold defaults before the
 * editor is built. Installs run either on a thread-pool thread or, for protected folders, in an
 * elevated copy of the executable, and a cancel flag file in the temp folder is written on Cancel
 * and deleted before and after each attempt.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Launcher;

public class MainForm : Form
{
    /// <summary>
    /// Native call that sets one window attribute. The value is passed by reference as a 4-byte
    /// int, so attrSize must match sizeof(int). PreserveSig returns the HRESULT as a plain int
    /// instead of turning failures into exceptions.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    // Cancel flag file: drop this file in %TEMP% to interrupt an in-progress extraction
    private static readonly string CancelFlagPath = Path.Combine(Path.GetTempPath(), "catherine_cancel.flag");

    // Paths are dynamically updated on install/reinstall
    private string baseDir = "";
    /// <summary>
    /// Each path field here is derived from baseDir and assigned only in UpdateDirectoryPaths. The
    /// constructor replaces the empty starting values before the UI or any file routine reads them.
    /// </summary>
    private string engineDir = "";
    private string dataDir = "";
    private string patchXmlPath = "";
    private string configJsonPath = "";
    private string launcherSettingsPath = "";
    private string inputConfigDir = "";

    // UI & Panels
    private Panel pnlUI = null!;
    /// <summary>
    /// The left-side art box, which also supplies the left 500 pixels of the snapshot that the
    /// intro wipe reveals.
    /// </summary>
    private PictureBox pbArt = null!;
    private Panel pnlLauncher = null!;
    private Panel pnlInstaller = null!;
    private Panel pnlKeybinds = null!;

    // Main Launcher Controls
    private Button btnPlay = null!;
    private CheckBox chkSkipIntro = null!;
    private CheckBox chkSkipLauncher = null!;
    private Button btnOpenKeybinds = null!;
    private Button btnCreateShortcut = null!;
    private Button btnShowInstall = null!;

    // Installer Panel Controls
    private TextBox txtInstallDir = null!;
    private TextBox txtBasePkg = null!;
    private TextBox txtPatchPkg = null!;
    private TextBox txtDlcFolder = null!;
    private Button btnStartInstall = null!;
    private Button btnCancelInstall = null!;
    private Label lblInstallStatus = null!;
    private ProgressBar progressBar = null!;

    // Installation cancel support
    private CancellationTokenSource? extractionCts;  // tracks in-progress install so Cancel can interrupt it

    // Keybind Editor Controls
    private readonly Dictionary<string, string> keybinds = new();
    /// <summary>
    /// Maps each action id shown in the editor to its button and is filled by CreateRebindButton.
    /// Ids such as l3, r3 and the right-stick axes have no button and keep their values only
    /// through the defaults and the files.
    /// </summary>
    private readonly Dictionary<string, Button> keybindButtons = new();
    /// <summary>
    /// Action id that is waiting for a key press, or null when no capture is active. A rebind
    /// button click sets it; ProcessCmdKey, Done and Reset Defaults clear it.
    /// </summary>
    private string? activeRebindAction = null;

    /// <summary>
    /// Call order matters here. Paths must exist before any file is read. Defaults must fill
    /// keybinds before InitializeModernLayout, because each rebind button indexes its id on
    /// creation and a missing key would throw. RefreshViewState needs the panels and checkboxes to
    /// be built already. Bindings from disk then overwrite the defaults, and the intro overlay
    /// comes last so it sits above the finished UI.
    /// </summary>
    public MainForm(string resolvedBaseDir)
    {
        baseDir = resolvedBaseDir;
        UpdateDirectoryPaths(baseDir);

        // Set up default keybinds dictionary in memory first
        ResetDefaultKeybindsInMemory();

        // Build UI layout
        InitializeModernLayout();
        // Reading Handle inside ApplyDarkTitleBar forces the native window to be created here,
        // before the form is first shown.
        ApplyDarkTitleBar();
        RefreshViewState();

        // Load past keymaps if they exist, and update Button Labels text
        LoadKeybindsFromDisk();

        // When no intro resource exists this returns at once, and the panel picked by
        // RefreshViewState is simply visible.
        PlaySplashIntro();
    }

    // Update all engine paths safely (supports relocation and ReInstall)
    private void UpdateDirectoryPaths(string rootDir)
    {
        // Example: rootDir D:\Games\X gives engineDir D:\Games\X\Engine and launcherSettingsPath
        // D:\Games\X\Engine\User\launcher_settings.json. After a successful install, callers pass
        // the new folder so that settings and keybind files follow it.
        baseDir = rootDir;
        engineDir = Path.Combine(baseDir, "Engine");
        dataDir = Path.Combine(baseDir, "Data");
        patchXmlPath = Path.Combine(engineDir, "User", "patches", "shadPS4", "Catherine_FullBody.xml");
        configJsonPath = Path.Combine(engineDir, "User", "config.json");
        launcherSettingsPath = Path.Combine(engineDir, "User", "launcher_settings.json");
        inputConfigDir = Path.Combine(engineDir, "User", "input_config");
    }

    /// <summary>
    /// Scans only the direct subfolders of dataFolder. It returns the first one whose name does not
    /// end in -patch, is not DLC (case-insensitive) and contains eboot.bin. That folder's name also
    /// serves as the game id in LaunchGame. Returns null when the folder is missing, nothing
    /// matches or enumeration throws. With several candidates, the result follows the order
    /// Directory.GetDirectories returns.
    /// </summary>
    public static string? FindInstalledGameFolder(string dataFolder)
    {
        if (!Directory.Exists(dataFolder)) return null;
        try
        {
            foreach (var dir in Directory.GetDirectories(dataFolder))
            {
                string name = Path.GetFileName(dir);
                // Patch folders are skipped even if they hold their own eboot.bin, so a folder
                // named ABC-patch never counts as the installed game.
                if (name.EndsWith("-patch", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, "DLC", StringComparison.OrdinalIgnoreCase)) continue;
                if (File.Exists(Path.Combine(dir, "eboot.bin"))) return dir;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Any failure of the native call, including a missing DLL, is caught so that opening the form
    /// does not depend on it. The returned HRESULT is ignored.
    /// </summary>
    private void ApplyDarkTitleBar()
    {
        try
        {
            int trueValue = 1;
            DwmSetWindowAttribute(this.Handle, 20, ref trueValue, 4);
        }
        catch { }
    }

    /// <summary>
    /// While a rebind is active, this captures every key before controls process it. Modifiers are
    /// masked off, Escape cancels without changing the binding, and any other key is mapped and
    /// saved to disk at once. Returning true marks the key as handled, so Enter or Space does not
    /// also click the focused button. Example: Shift+K arrives as K|Shift, is masked to K and is
    /// stored as k.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (activeRebindAction != null)
        {
            Keys key = keyData & Keys.KeyCode;

            if (key != Keys.Escape)
            {
                string? mapped = MapKeyToShadPs4(key);
                if (!string.IsNullOrEmpty(mapped))
                {
                    keybinds[activeRebindAction] = mapped;
                    SaveKeybindsToDisk(); // Persist keyboard mappings immediately to disk!
                }
            }

            // The id is copied before activeRebindAction is cleared so its button can still be
            // found and restored to the normal color. After Escape the label shows the unchanged
            // old key.
            string rebindKey = activeRebindAction;
            activeRebindAction = null;

            if (keybindButtons.TryGetValue(rebindKey, out var btn))
            {
                btn.Text = FormatKeyForDisplay(keybinds[rebindKey]);
                btn.BackColor = Color.FromArgb(40, 40, 48);
            }
            return true;
        }

        // Outside a capture, keys follow the normal WinForms path.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Builds the fixed 887x500 layout: a 500-pixel art box on the left and a 387-pixel container
    /// on the right. The container holds three docked, initially hidden panels, and ShowPanel makes
    /// one of them visible. Auto-scaling is off, so the hard-coded pixel positions are used as
    /// given.
    /// </summary>
    private void InitializeModernLayout()
    {
        this.Text = "Catherine: Full Body";
        this.DoubleBuffered = true;
        this.AutoScaleMode = AutoScaleMode.None; // Prevent runtime layout drift
        this.ClientSize = new Size(887, 500);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.BackColor = Color.FromArgb(18, 18, 21);
        this.ForeColor = Color.White;

        // Load background art
        pbArt = new PictureBox
        {
            Location = new Point(0, 0),
            Size = new Size(500, 500),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(18, 18, 21)
        };

        // Load background art from the embedded resources
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The art is found by a suffix match on embedded resource names, so the namespace prefix
        // the build adds does not matter. When no name ends in bg.jpg, the box stays a plain dark
        // area.
        string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("bg.jpg"));

        if (resourceName != null)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var image = Image.FromStream(stream))
                    {
                        // A 500x500 copy is made because an image from Image.FromStream needs its
                        // stream kept open. The copy lets both the stream and the source image be
                        // disposed when the using blocks end.
                        pbArt.Image = new Bitmap(image, new Size(500, 500));
                    }
                }
            }
        }

        this.Controls.Add(pbArt);

        pnlUI = new Panel
        {
            Location = new Point(500, 0),
            Size = new Size(387, 500),
            BackColor = Color.FromArgb(18, 18, 21)
        };
        this.Controls.Add(pnlUI);

        // =========================
        // A. INSTALLER PANEL
        // =========================
        pnlInstaller = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent };
        var lblInstallHeading = new Label
        {
            Text = "SETUP & INSTALLATION",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Color.FromArgb(241, 42, 161),
            Location = new Point(18, 20),
            AutoSize = true
        };

        var lblInstallSub = new Label
        {
            Text = "Select your dumped PS4 files to prepare the PC edition.",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(156, 163, 175),
            Location = new Point(20, 48),
            AutoSize = true
        };

        var cardInstall = CreateCardPanel(18, 78, 350, 240);

        var lblTarget = new Label { Text = "Install Destination Folder:", Location = new Point(14, 12), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(229, 231, 235) };
        txtInstallDir = CreateStyledTextBox("C:\\Games\\Catherine Full Body", 14, 32, 236);
        var btnBrowseTarget = CreateSecondaryButton("Browse...", 258, 31, 78, 28);
        // Walks up from the typed path to its nearest existing ancestor so the dialog opens on a
        // real folder. For example, a typed path under C:\Games where only C:\Games exists starts
        // the dialog at C:\Games. A path with no existing ancestor ends as an empty string and
        // falls back to C:\.
        btnBrowseTarget.Click += (s, e) =>
        {
            string currentPath = txtInstallDir.Text.Trim();
            while (!string.IsNullOrEmpty(currentPath) && !Directory.Exists(currentPath))
            {
                currentPath = Path.GetDirectoryName(currentPath) ?? "";
            }

            using (var folderDialog = new FolderBrowserDialog())
            {
                folderDialog.SelectedPath = string.IsNullOrEmpty(currentPath) ? "C:\\" : currentPath;
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    // The fixed install folder name is appended unless the selection already ends
                    // with it. So D:\Games gains that name as a child folder, while a selection
                    // already ending in it is kept as chosen.
                    string chosen = folderDialog.SelectedPath.TrimEnd('\\', '/');
                    if (!chosen.EndsWith("Catherine Full Body", StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = Path.Combine(chosen, "Catherine Full Body");
                    }
                    txtInstallDir.Text = chosen;
                }
            }
        };

        var lblBasePkg = new Label { Text = "Base Game PKG (*.pkg) [Required]:", Location = new Point(14, 68), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(229, 231, 235) };
        txtBasePkg = CreateStyledTextBox("", 14, 88, 236);
        var btnBrowseBasePkg = CreateSecondaryButton("Browse...", 258, 87, 78, 28);
        btnBrowseBasePkg.Click += (s, e) =>
        {
            using (var dialog = new OpenFileDialog { Filter = "PS4 PKG Files (*.pkg)|*.pkg" })
            {
                if (dialog.ShowDialog() == DialogResult.OK) txtBasePkg.Text = dialog.FileName;
            }
        };

        var lblPatchPkg = new Label { Text = "Update / Patch PKG (*.pkg) [Optional]:", Location = new Point(14, 124), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Regular), ForeColor = Color.FromArgb(156, 163, 175) };
        txtPatchPkg = CreateStyledTextBox("", 14, 144, 236);
        var btnBrowsePatchPkg = CreateSecondaryButton("Browse...", 258, 143, 78, 28);
        btnBrowsePatchPkg.Click += (s, e) =>
        {
            using (var dialog = new OpenFileDialog { Filter = "PS4 PKG Files (*.pkg)|*.pkg" })
            {
                if (dialog.ShowDialog() == DialogResult.OK) txtPatchPkg.Text = dialog.FileName;
            }
        };

        var lblDlcFolder = new Label { Text = "DLC Folder containing *.pkg files [Optional]:", Location = new Point(14, 180), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Regular), ForeColor = Color.FromArgb(156, 163, 175) };
        txtDlcFolder = CreateStyledTextBox("", 14, 200, 236);
        var btnBrowseDlc = CreateSecondaryButton("Browse...", 258, 199, 78, 28);
        btnBrowseDlc.Click += (s, e) =>
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == DialogResult.OK) txtDlcFolder.Text = folderDialog.SelectedPath;
            }
        };

        cardInstall.Controls.AddRange(new Control[] {
            lblTarget, txtInstallDir, btnBrowseTarget,
            lblBasePkg, txtBasePkg, btnBrowseBasePkg,
            lblPatchPkg, txtPatchPkg, btnBrowsePatchPkg,
            lblDlcFolder, txtDlcFolder, btnBrowseDlc
        });

        // Start is 350 pixels wide at rest. During an install it shrinks to 240 so it ends at x
        // 258, leaving a 10-pixel gap before the 100-pixel Cancel button at x 268.
        btnStartInstall = CreatePrimaryButton("START INSTALLATION", 18, 335, 350, 48);
        btnStartInstall.Click += async (s, e) => await StartInstallationProcessAsync();

        btnCancelInstall = CreateSecondaryButton("Cancel", 268, 335, 100, 48);
        btnCancelInstall.Visible = false;
        // Confirmation comes first. Choosing No leaves the running attempt untouched, and failing
        // to write the flag file is ignored.
        btnCancelInstall.Click += (s, e) =>
        {
            var result = MessageBox.Show(
                "Are you sure you want to cancel the installation?",
                "Cancel", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                // Write the cancel flag file — the background task and the elevated admin process
                // both poll this file and exit cleanly, cleaning up any partial files.
                try { File.WriteAllText(CancelFlagPath, "cancel"); } catch { }
                // Also cancel our own CancellationToken (used for the non-admin path)
                extractionCts?.Cancel();
                // The status text and the disabled button are the only feedback until the running
                // attempt finishes and its finally block resets the controls.
                lblInstallStatus.Text = "Cancelling and cleaning up...";
                btnCancelInstall.Enabled = false;
            }
        };

        lblInstallStatus = new Label { Text = "Ready to install.", Font = new Font("Segoe UI", 9, FontStyle.Regular), ForeColor = Color.FromArgb(156, 163, 175), Location = new Point(20, 395), Size = new Size(350, 25) };
        // Marquee style shows only that work is going on; no percentage is ever reported to it.
        progressBar = new ProgressBar { Location = new Point(18, 425), Size = new Size(350, 16), Style = ProgressBarStyle.Marquee, Visible = false };

        pnlInstaller.Controls.AddRange(new Control[] {
            lblInstallHeading, lblInstallSub, cardInstall, btnStartInstall, btnCancelInstall, lblInstallStatus, progressBar
        });


        // =========================
        // B. MAIN LAUNCHER PANEL
        // =========================
        pnlLauncher = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent };

        var lblLogo = new Label
        {
            Text = "CATHERINE",
            Font = new Font("Segoe UI Black", 26, FontStyle.Bold),
            ForeColor = Color.FromArgb(241, 42, 161),
            Location = new Point(15, 18),
            AutoSize = true
        };

        var lblSubtitle = new Label
        {
            Text = "FULL BODY  •  PC EDITION",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 140, 190),
            Location = new Point(22, 62),
            AutoSize = true
        };

        // --- Play Game Button ---
        btnPlay = CreatePrimaryButton("▶   PLAY GAME", 18, 95, 350, 60);
        btnPlay.Font = new Font("Segoe UI", 16, FontStyle.Bold);
        // The skip-launcher choice is written first, then the engine is started from the current
        // baseDir and the launcher closes.
        btnPlay.Click += (s, e) =>
        {
            SaveLauncherSetting();
            LaunchGame(baseDir);
            this.Close();
        };

        // --- Cutscene Options ---
        var cardLaunchOptions = CreateCardPanel(18, 172, 350, 90);

        chkSkipIntro = new CheckBox
        {
            Text = "Skip Intro Logos (Direct to Title)",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(243, 244, 246),
            Location = new Point(16, 18),
            AutoSize = true
        };
        // Each toggle renames the patch file at once. Assignments to Checked in
        // LoadCurrentSettings also raise this event whenever they change the value.
        chkSkipIntro.CheckedChanged += (s, e) => SavePatchSetting();

        chkSkipLauncher = new CheckBox
        {
            Text = "Launch directly next time (Hold Shift)",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(156, 163, 175),
            Location = new Point(16, 52),
            AutoSize = true
        };
        // Each toggle rewrites the launcher settings JSON immediately.
        chkSkipLauncher.CheckedChanged += (s, e) => SaveLauncherSetting();

        cardLaunchOptions.Controls.Add(chkSkipIntro);
        cardLaunchOptions.Controls.Add(chkSkipLauncher);

        // --- Action Buttons Row ---
        btnOpenKeybinds = CreateSecondaryButton("⌨  Customize Keyboard Controls", 18, 276, 350, 40);
        // The editor reloads from disk before it is shown, so the buttons reflect the current .ini
        // contents and lose any leftover Press... label.
        btnOpenKeybinds.Click += (s, e) =>
        {
            LoadKeybindsFromDisk();
            ShowPanel(pnlKeybinds);
        };

        btnCreateShortcut = CreateSecondaryButton("📌  Desktop Shortcut", 18, 326, 170, 40);
        btnCreateShortcut.Click += (s, e) =>
        {
            // The shortcut points at the launcher executable inside the current baseDir. The
            // success message is shown straight after the call.
            InstallerWorker.CreateDesktopShortcut(Path.Combine(baseDir, "Catherine.exe"), "Catherine - Full Body");
            MessageBox.Show("Desktop shortcut created successfully!", "Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        btnShowInstall = CreateSecondaryButton("⚙  Reinstall / DLC", 198, 326, 170, 40);
        btnShowInstall.Click += (s, e) => ShowPanel(pnlInstaller);

        var lblDeviceStatus = new Label
        {
            Text = "Controller Plug & Play Active • Alt+F4 to Exit",
            Font = new Font("Segoe UI", 8, FontStyle.Regular),
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(18, 460),
            AutoSize = true
        };

        pnlLauncher.Controls.AddRange(new Control[] {
            lblLogo, lblSubtitle, btnPlay, cardLaunchOptions,
            btnOpenKeybinds, btnCreateShortcut, btnShowInstall, lblDeviceStatus
        });


        // =========================
        // C. KEYBINDINGS EDITOR PANEL
        // =========================
        pnlKeybinds = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent };
        var lblKeysHeading = new Label
        {
            Text = "KEYBOARD CONTROLS",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Color.FromArgb(241, 42, 161),
            Location = new Point(18, 18),
            AutoSize = true
        };

        var lblKeysSub = new Label
        {
            Text = "Click any slot (Main or Numpad), then press a key.",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(156, 163, 175),
            Location = new Point(20, 45),
            AutoSize = true
        };

        var cardKeybinds = CreateCardPanel(18, 72, 350, 350);
        cardKeybinds.AutoScroll = true;

        // Each tuple holds an action id, an optional alt id and a label. Only the four face
        // buttons have an alt id and get a main slot and an alt slot; every other action gets one
        // wide button. Every id listed must already be a key in keybinds, because
        // CreateRebindButton indexes it directly.
        var bindControls = new (string, string?, string)[]
        {
            ("cross", "cross_alt", "Confirm / Climb (✕)"),
            ("circle", "circle_alt", "Cancel / Back (○)"),
            ("square", "square_alt", "Grab / Push (□)"),
            ("triangle", "triangle_alt", "Item / Phone (△)"),
            ("l1", null, "Undo / Rewind (L1)"),
            ("r1", null, "Camera / Auto (R1)"),
            ("l2", null, "Rotate Left (L2)"),
            ("r2", null, "Rotate Right (R2)"),
            ("axis_left_y_minus", null, "Move Up (Stick)"),
            ("axis_left_y_plus", null, "Move Down (Stick)"),
            ("axis_left_x_minus", null, "Move Left (Stick)"),
            ("axis_left_x_plus", null, "Move Right (Stick)"),
            ("pad_up", null, "D-Pad Up"),
            ("pad_down", null, "D-Pad Down"),
            ("pad_left", null, "D-Pad Left"),
            ("pad_right", null, "D-Pad Right"),
            ("options", null, "Pause / Skip (Start)"),
            ("touchpad_center", null, "Touchpad Click")
        };

        // Rows advance 36 pixels from y 12, so the 18 rows reach y 12 + 17 × 36 = 624. That is
        // well past the 350-pixel card, and the card's AutoScroll supplies the scrollbar.
        int rowY = 12;
        foreach (var bind in bindControls)
        {
            string capturedId = bind.Item1;
            string? capturedAltId = bind.Item2;
            string capturedLabel = bind.Item3;

            var lblAction = new Label
            {
                Text = capturedLabel,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(229, 231, 235),
                Location = new Point(10, rowY + 5),
                AutoSize = true
            };
            cardKeybinds.Controls.Add(lblAction);

            if (capturedAltId != null)
            {
                // Main slot button (Width: 72)
                var btnMain = CreateRebindButton(capturedId, 170, rowY, 72);

                // Alt slot button (Width: 72)
                var btnAlt = CreateRebindButton(capturedAltId, 248, rowY, 72);

                cardKeybinds.Controls.Add(btnMain);
                cardKeybinds.Controls.Add(btnAlt);
            }
            else
            {
                // Single wide button for actions without an alt slot (Width: 150)
                var btnSingle = CreateRebindButton(capturedId, 170, rowY, 150);
                cardKeybinds.Controls.Add(btnSingle);
            }

            rowY += 36;
        }

        var btnDoneKeys = CreatePrimaryButton("←  DONE", 18, 435, 220, 42);
        // Clears any pending capture before saving, so a half-started rebind keeps its old key.
        // That button's label is reset the next time the editor opens, because opening reloads and
        // relabels every button.
        btnDoneKeys.Click += (s, e) =>
        {
            activeRebindAction = null;
            SaveKeybindsToDisk();
            ShowPanel(pnlLauncher);
        };

        var btnResetKeys = CreateSecondaryButton("Reset Defaults", 248, 435, 120, 42);
        // Restores every default, including ids without a button, writes all files, and relabels
        // every button. Relabeling also clears a button left in the capture color.
        btnResetKeys.Click += (s, e) =>
        {
            activeRebindAction = null;
            ResetDefaultKeybindsInMemory();
            SaveKeybindsToDisk();
            RefreshKeybindButtonLabels();
        };

        pnlKeybinds.Controls.AddRange(new Control[] {
            lblKeysHeading, lblKeysSub, cardKeybinds, btnDoneKeys, btnResetKeys
        });


        // Add Panels to equal-size container
        pnlUI.Controls.Add(pnlInstaller);
        // All three panels fill the same container, so visibility alone decides which one shows.
        pnlUI.Controls.Add(pnlLauncher);
        pnlUI.Controls.Add(pnlKeybinds);
    }

    /// <summary>
    /// Creates one slot button labeled with the current binding and registers it in keybindButtons
    /// under its id, replacing any earlier button with that id. A click starts a capture. If
    /// another slot was already waiting, that slot is first restored to its key and normal color,
    /// so only one slot shows Press... at a time.
    /// </summary>
    private Button CreateRebindButton(string capturedId, int x, int y, int width)
    {
        var btn = new Button
        {
            Text = FormatKeyForDisplay(keybinds[capturedId]),
            Location = new Point(x, y),
            Size = new Size(width, 28),
            BackColor = Color.FromArgb(40, 40, 48),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.BorderColor = Color.FromArgb(63, 63, 70);
        btn.Click += (s, e) =>
        {
            if (activeRebindAction != null && keybindButtons.TryGetValue(activeRebindAction, out var oldBtn))
            {
                oldBtn.Text = FormatKeyForDisplay(keybinds[activeRebindAction]);
                oldBtn.BackColor = Color.FromArgb(40, 40, 48);
            }
            activeRebindAction = capturedId;
            btn.Text = "Press...";
            btn.BackColor = Color.FromArgb(241, 42, 161);
        };

        keybindButtons[capturedId] = btn;
        return btn;
    }

    // Complete Dual-Key Defaults (Main + Alt Numpad keys, plus complete controller joysticks bindings)
    private void ResetDefaultKeybindsInMemory()
    {
        // Sets every id that SaveKeybindsToDisk reads, including l3, r3 and the right stick, which
        // have no editor button. If one were missing, the save would throw on the missing key, the
        // catch would swallow it and no file would be written. Face buttons take letter keys in
        // the main slot and numpad keys in the alt slot.
        keybinds["triangle"] = "c";
        keybinds["circle"] = "b";
        keybinds["cross"] = "n";
        keybinds["square"] = "v";

        keybinds["triangle_alt"] = "kp8";
        keybinds["circle_alt"] = "kp6";
        keybinds["cross_alt"] = "kp2";
        keybinds["square_alt"] = "kp4";

        keybinds["l1"] = "q";
        keybinds["r1"] = "u";
        keybinds["l2"] = "e";
        keybinds["r2"] = "o";
        keybinds["l3"] = "x";
        keybinds["r3"] = "m";

        keybinds["options"] = "enter";
        keybinds["touchpad_center"] = "space";

        keybinds["pad_up"] = "up";
        keybinds["pad_down"] = "down";
        keybinds["pad_left"] = "left";
        keybinds["pad_right"] = "right";

        keybinds["axis_left_x_minus"] = "a";
        keybinds["axis_left_x_plus"] = "d";
        keybinds["axis_left_y_minus"] = "w";
        keybinds["axis_left_y_plus"] = "s";

        keybinds["axis_right_x_minus"] = "j";
        keybinds["axis_right_x_plus"] = "l";
        keybinds["axis_right_y_minus"] = "i";
        keybinds["axis_right_y_plus"] = "k";
    }

    /// <summary>
    /// Relabels only ids that have both a button and a value, and resets their color, which also
    /// clears any leftover capture highlight.
    /// </summary>
    private void RefreshKeybindButtonLabels()
    {
        foreach (var kvp in keybindButtons)
        {
            if (keybinds.TryGetValue(kvp.Key, out var val))
            {
                kvp.Value.Text = FormatKeyForDisplay(val);
                kvp.Value.BackColor = Color.FromArgb(40, 40, 48);
            }
        }
    }

    // Load keyboard mappings from disk and update display buttons
    private void LoadKeybindsFromDisk()
    {
        try
        {
            // Reads default.ini, or global.ini if that is missing. When neither exists, the
            // in-memory bindings stay as they are.
            string configFile = Path.Combine(inputConfigDir, "default.ini");
            if (!File.Exists(configFile)) configFile = Path.Combine(inputConfigDir, "global.ini");
            if (!File.Exists(configFile)) return;

            var seenFaceButtons = new HashSet<string>();
            foreach (var raw in File.ReadAllLines(configFile))
            {
                string line = raw.Trim();
                // Parsing stops at the controller section, whose lines such as triangle = triangle
                // would otherwise overwrite the keyboard keys.
                if (line.StartsWith("# Controller bindings", StringComparison.OrdinalIgnoreCase)) break;
                if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                int eq = line.IndexOf('=');
                // Lines with no = sign, or with = as the first character after trimming, are
                // skipped.
                if (eq <= 0) continue;

                string left = line.Substring(0, eq).Trim();
                string right = line.Substring(eq + 1).Trim();

                // Each face button appears twice in the saved file, the alt line first. The first
                // occurrence goes to the _alt id and any later one to the main id. Example: cross
                // = kp2 then cross = n gives cross_alt = kp2 and cross = n, matching the write
                // order in SaveKeybindsToDisk.
                bool isFaceButton = left == "triangle" || left == "circle" || left == "cross" || left == "square";
                if (isFaceButton)
                {
                    if (seenFaceButtons.Add(left))
                    {
                        keybinds[left + "_alt"] = right;
                    }
                    else
                    {
                        keybinds[left] = right;
                    }
                }
                else if (keybinds.ContainsKey(left))
                {
                    keybinds[left] = right;
                }
            }
            // Buttons are relabeled only after a complete read. An exception partway through
            // leaves the dictionary partly updated and the labels unchanged.
            RefreshKeybindButtonLabels();
        }
        catch { }
    }

    // Persist keybindings to both global.ini and default.ini files
    private void SaveKeybindsToDisk()
    {
        try
        {
            // The directory is created first so a fresh install folder can receive the files. Any
            // failure, including a key missing from keybinds, is swallowed, and files not yet
            // written stay as they were.
            Directory.CreateDirectory(inputConfigDir);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("#Feeling lost? Check out the Help section!");
            sb.AppendLine();
            sb.AppendLine("# Keyboard bindings");
            sb.AppendLine();

            // Face buttons are written twice: the alt (numpad) line first, then the main line.
            // LoadKeybindsFromDisk relies on this order to tell them apart.
            sb.AppendLine($"triangle = {keybinds["triangle_alt"]}");
            sb.AppendLine($"circle = {keybinds["circle_alt"]}");
            sb.AppendLine($"cross = {keybinds["cross_alt"]}");
            sb.AppendLine($"square = {keybinds["square_alt"]}");

            sb.AppendLine("# Alternatives for users without a keypad");
            sb.AppendLine($"triangle = {keybinds["triangle"]}");
            sb.AppendLine($"circle = {keybinds["circle"]}");
            sb.AppendLine($"cross = {keybinds["cross"]}");
            sb.AppendLine($"square = {keybinds["square"]}");

            sb.AppendLine();
            sb.AppendLine($"l1 = {keybinds["l1"]}");
            sb.AppendLine($"r1 = {keybinds["r1"]}");
            sb.AppendLine($"l2 = {keybinds["l2"]}");
            sb.AppendLine($"r2 = {keybinds["r2"]}");
            sb.AppendLine($"l3 = {keybinds["l3"]}");
            sb.AppendLine($"r3 = {keybinds["r3"]}");
            sb.AppendLine();
            sb.AppendLine($"options = {keybinds["options"]}");
            sb.AppendLine($"touchpad_center = {keybinds["touchpad_center"]}");
            sb.AppendLine();
            sb.AppendLine($"pad_up = {keybinds["pad_up"]}");
            sb.AppendLine($"pad_down = {keybinds["pad_down"]}");
            sb.AppendLine($"pad_left = {keybinds["pad_left"]}");
            sb.AppendLine($"pad_right = {keybinds["pad_right"]}");
            sb.AppendLine();
            sb.AppendLine($"axis_left_x_minus = {keybinds["axis_left_x_minus"]}");
            sb.AppendLine($"axis_left_x_plus = {keybinds["axis_left_x_plus"]}");
            sb.AppendLine($"axis_left_y_minus = {keybinds["axis_left_y_minus"]}");
            sb.AppendLine($"axis_left_y_plus = {keybinds["axis_left_y_plus"]}");
            sb.AppendLine();
            sb.AppendLine($"axis_right_x_minus = {keybinds["axis_right_x_minus"]}");
            sb.AppendLine($"axis_right_x_plus = {keybinds["axis_right_x_plus"]}");
            sb.AppendLine($"axis_right_y_minus = {keybinds["axis_right_y_minus"]}");
            sb.AppendLine($"axis_right_y_plus = {keybinds["axis_right_y_plus"]}");

            sb.AppendLine();
            // Everything from this header on is fixed text that maps controller inputs to
            // themselves. The loader stops reading at this header.
            sb.AppendLine("# Controller bindings");
            sb.AppendLine();
            sb.AppendLine("triangle = triangle");
            sb.AppendLine("cross = cross");
            sb.AppendLine("square = square");
            sb.AppendLine("circle = circle");
            sb.AppendLine();
            sb.AppendLine("l1 = l1");
            sb.AppendLine("l2 = l2");
            sb.AppendLine("l3 = l3");
            sb.AppendLine("r1 = r1");
            sb.AppendLine("r2 = r2");
            sb.AppendLine("r3 = r3");
            sb.AppendLine();
            sb.AppendLine("options = options");
            sb.AppendLine("touchpad_center = back");
            sb.AppendLine();
            sb.AppendLine("pad_up = pad_up");
            sb.AppendLine("pad_down = pad_down");
            sb.AppendLine("pad_left = pad_left");
            sb.AppendLine("pad_right = pad_right");
            sb.AppendLine();
            sb.AppendLine("axis_left_x = axis_left_x");
            sb.AppendLine("axis_left_y = axis_left_y");
            sb.AppendLine("axis_right_x = axis_right_x");
            sb.AppendLine("axis_right_y = axis_right_y");
            sb.AppendLine();
            sb.AppendLine("# Range of deadzones: 1 (almost none) to 127 (max)");
            sb.AppendLine("analog_deadzone = leftjoystick, 5, 127");
            sb.AppendLine("analog_deadzone = rightjoystick, 5, 127");
            sb.AppendLine();
            sb.AppendLine("override_controller_color = false, 0, 0, 255");

            // The same text goes to four files: default.ini and global.ini, which the loader
            // reads, and two per-title files with fixed names.
            string content = sb.ToString();
            // Update default.ini and global.ini
            File.WriteAllText(Path.Combine(inputConfigDir, "default.ini"), content);
            File.WriteAllText(Path.Combine(inputConfigDir, "global.ini"), content);
            // Also write the per-game configs
            File.WriteAllText(Path.Combine(inputConfigDir, "CUSA14836.ini"), content);
            File.WriteAllText(Path.Combine(inputConfigDir, "CUSA15036.ini"), content);
        }
        catch { }
    }

    /// <summary>
    /// Turns a stored key name into button text. kpN becomes NUM N (kp2 gives NUM 2), a few
    /// modifier names and backspace get short labels, and anything else is upper-cased (enter gives
    /// ENTER). Null or empty input gives an empty label. The switch compares the trimmed lower-case
    /// copy, but the fallback upper-cases the raw string.
    /// </summary>
    private static string FormatKeyForDisplay(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string k = raw.Trim().ToLowerInvariant();

        if (k.StartsWith("kp") && k.Length == 3 && char.IsDigit(k[2]))
        {
            return "NUM " + k[2];
        }

        return k switch
        {
            "lshift" => "L-SHIFT",
            "rshift" => "R-SHIFT",
            "lctrl" => "L-CTRL",
            "rctrl" => "R-CTRL",
            "lalt" => "L-ALT",
            "ralt" => "R-ALT",
            "backspace" => "BACK",
            _ => raw.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Converts a WinForms key code to the lowercase names written to the .ini files. Letters map
    /// to themselves (Keys.K gives k), top-row digits to 0-9 and numpad digits to kp0-kp9. A fixed
    /// set of other keys is listed by name, and anything else falls back to the lower-cased enum
    /// name, so Keys.F5 gives f5.
    /// </summary>
    private static string? MapKeyToShadPs4(Keys key)
    {
        if (key >= Keys.A && key <= Keys.Z) return key.ToString().ToLowerInvariant();
        // Enum subtraction yields the digit, e.g. Keys.D7 - Keys.D0 is 7.
        if (key >= Keys.D0 && key <= Keys.D9) return ((int)(key - Keys.D0)).ToString();
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "kp" + (int)(key - Keys.NumPad0);

        return key switch
        {
            Keys.Enter => "enter",
            Keys.Space => "space",
            Keys.Back => "backspace",
            Keys.Tab => "tab",
            Keys.Up => "up",
            Keys.Down => "down",
            Keys.Left => "left",
            Keys.Right => "right",
            Keys.ShiftKey or Keys.LShiftKey => "lshift",
            Keys.RShiftKey => "rshift",
            Keys.ControlKey or Keys.LControlKey => "lctrl",
            Keys.RControlKey => "rctrl",
            Keys.Menu or Keys.LMenu => "lalt",
            Keys.RMenu => "ralt",
            _ => key.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Forces native handles for a visible control and all its visible descendants by reading
    /// Handle. An invisible control is skipped together with its whole subtree, so hidden panels
    /// stay uncreated. The wipe calls this before DrawToBitmap, so every visible control has a
    /// native handle when it is drawn.
    /// </summary>
    private static void EnsureHandlesCreated(Control parent)
    {
        if (!parent.Visible) return;
        _ = parent.Handle;
        foreach (Control child in parent.Controls)
        {
            EnsureHandlesCreated(child);
        }
    }

    // Intro video, ending in a magenta chevron (V-shape) wipe to the launcher
    private void PlaySplashIntro()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The video is an embedded resource found by name suffix. Without it the method returns
        // and no overlay is added.
        string? introRes = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("intro.mp4"));
        if (introRes == null) return;

        try
        {
            // The resource is copied to a fixed temp file because the media element below is given
            // a file URI. FileMode.Create overwrites a copy left from an earlier run.
            string tempVideoPath = Path.Combine(Path.GetTempPath(), "catherine_intro.mp4");
            using (var stream = assembly.GetManifestResourceStream(introRes))
            {
                if (stream == null) return;
                using (var fileStream = new FileStream(tempVideoPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream.CopyTo(fileStream);
                }
            }

            PlayIntroVideo(tempVideoPath);
        }
        catch
        {
            // If copying or setting up playback throws, the view state is recomputed so the panel
            // matching the install state is shown.
            RefreshViewState();
        }
    }

    /// <summary>
    /// Plays the intro over the whole client area inside a WPF host, then wipes it away to reveal a
    /// still image of the launcher. The grid stacks its layers in add order: the snapshot image at
    /// the bottom, the video above it and the chevron border on top. Near the end, a timer clips
    /// the video with a moving V-shaped notch so the snapshot shows through. When the wipe
    /// completes, the host is removed, leaving the live WinForms UI that the snapshot copied.
    /// </summary>
    private void PlayIntroVideo(string tempVideoPath)
    {
        var wpfUiImage = new System.Windows.Controls.Image
        {
            Width = 887,
            Height = 500,
            Stretch = System.Windows.Media.Stretch.Fill,
            Visibility = System.Windows.Visibility.Hidden
        };

        var host = new System.Windows.Forms.Integration.ElementHost
        {
            Location = new Point(0, 0),
            Size = new Size(887, 500),
            BackColor = Color.Black
        };

        var grid = new System.Windows.Controls.Grid
        {
            Width = 887,
            Height = 500,
            Background = System.Windows.Media.Brushes.Black
        };

        var mediaPlayer = new System.Windows.Controls.MediaElement
        {
            Width = 887,
            Height = 500,
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            UnloadedBehavior = System.Windows.Controls.MediaState.Manual,
            Stretch = System.Windows.Media.Stretch.Fill,
            Source = new Uri(tempVideoPath, UriKind.Absolute)
        };

        // Outer V/Chevron magenta border path (WPF Polyline natively supports sharp outer miter corners)
        var veeBorder = new System.Windows.Shapes.Polyline
        {
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 42, 161)),
            StrokeThickness = 14,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Miter,
            Visibility = System.Windows.Visibility.Collapsed
        };

        grid.Children.Add(wpfUiImage);
        grid.Children.Add(mediaPlayer);
        grid.Children.Add(veeBorder);
        host.Child = grid;
        this.Controls.Add(host);
        // BringToFront puts the host above pbArt and pnlUI so the video covers the whole form.
        host.BringToFront();

        // Shared flags for the closures below. isWiping keeps the wipe from starting twice, since
        // the position timer and MediaEnded can both trigger it. isFinished makes teardown run
        // once, since the wipe end, a media failure and a click can all call it.
        bool isWiping = false;
        bool isFinished = false;
        var wipeTimer = new System.Windows.Forms.Timer { Interval = 15 };
        double wipeProgress = 0.0;

        // Teardown hides the video first: the timer stops, the host is removed and the form
        // repaints. Playback is then stopped and closed inside separate try blocks, so a player
        // error cannot prevent the host from being disposed.
        Action finishIntro = () =>
        {
            if (isFinished) return;
            isFinished = true;
            wipeTimer.Stop();
            wipeTimer.Dispose();

            this.Controls.Remove(host);
            this.Refresh();

            try { mediaPlayer.Stop(); } catch { }
            try { mediaPlayer.Close(); } catch { }
            host.Dispose();
        };

        // Captures the launcher as one 887x500 bitmap so the wipe can reveal it inside the WPF
        // layer. The WinForms controls behind the host cannot show through that layer.
        Action startVeeWipe = () =>
        {
            if (isWiping || isFinished) return;
            isWiping = true;

            // Ensure native windows are created to prevent blank empty white spaces in DrawToBitmap
            EnsureHandlesCreated(pbArt);
            EnsureHandlesCreated(pnlUI);

            // 1. Snapshot launcher frame (887x500 complete menu UI)
            using (var bmp = new Bitmap(887, 500))
            {
                // The two parts are drawn side by side at their form positions: the art into x
                // 0-499 and the right panel into x 500-886.
                pbArt.DrawToBitmap(bmp, new Rectangle(0, 0, 500, 500));
                pnlUI.DrawToBitmap(bmp, new Rectangle(500, 0, 387, 500));

                // The bitmap passes through PNG in memory to become a WPF image. OnLoad caching
                // reads the whole stream during EndInit, so disposing the stream afterwards is
                // fine, and Freeze makes the image read-only.
                using (var memStream = new MemoryStream())
                {
                    bmp.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                    memStream.Position = 0;
                    var bitImg = new System.Windows.Media.Imaging.BitmapImage();
                    bitImg.BeginInit();
                    bitImg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitImg.StreamSource = memStream;
                    bitImg.EndInit();
                    bitImg.Freeze();
                    wpfUiImage.Source = bitImg;
                }
            }

            wpfUiImage.Visibility = System.Windows.Visibility.Visible;
            veeBorder.Visibility = System.Windows.Visibility.Visible;
            wipeTimer.Start();
        };

        wipeTimer.Tick += (s, e) =>
        {
            // Each 15 ms tick adds 0.032, so progress first reaches 1.0 on the 32nd tick (1.024).
            // That is about 0.48 s at the nominal timer rate, which fits inside the 550 ms lead
            // the position timer uses.
            wipeProgress += 0.032;
            if (wipeProgress >= 1.0)
            {
                finishIntro();
                return;
            }

            // The apex moves from x 0 to 1227 and the base trails 340 pixels behind it. At the end
            // the base reaches 1227 - 340 = 887, the right edge, so no video remains. At progress
            // 0.5 the apex is at 613.5 and the base at 273.5.
            double apexX = wipeProgress * 1227.0;
            double baseX = apexX - 340.0;

            // 1. Create clipping polygon: full inverted rectangle with sharp V-shape pointing right
            var pathFig = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(baseX, 0), IsClosed = true };
            pathFig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(887, 0), false));
            pathFig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(887, 500), false));
            pathFig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(baseX, 500), false));
            pathFig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(apexX, 250), false));

            var pathGeo = new System.Windows.Media.PathGeometry();
            pathGeo.Figures.Add(pathFig);
            mediaPlayer.Clip = pathGeo;

            // 2. Draw native sharp protruding V/Chevron outer border
            veeBorder.Points = new System.Windows.Media.PointCollection
            {
                new System.Windows.Point(baseX, -10),   // Top outer wing sharp miter corner
                new System.Windows.Point(apexX, 250),   // Outer protruding apex sharp miter corner
                new System.Windows.Point(baseX, 510)    // Bottom outer wing sharp miter corner
            };
        };

        // Polls playback every 50 ms and starts the wipe once 550 ms or less remain, so the
        // transition overlaps the final frames instead of waiting for MediaEnded. NaturalDuration
        // has no time span until the media is opened, so early ticks do nothing. The timer
        // disposes itself once a wipe or teardown has begun.
        var checkPositionTimer = new System.Windows.Forms.Timer { Interval = 50 };
        checkPositionTimer.Tick += (s, e) =>
        {
            if (isWiping || isFinished)
            {
                checkPositionTimer.Stop();
                checkPositionTimer.Dispose();
                return;
            }
            if (mediaPlayer.NaturalDuration.HasTimeSpan)
            {
                double remainingMs = (mediaPlayer.NaturalDuration.TimeSpan - mediaPlayer.Position).TotalMilliseconds;
                if (remainingMs <= 550)
                {
                    checkPositionTimer.Stop();
                    checkPositionTimer.Dispose();
                    startVeeWipe();
                }
            }
        };
        checkPositionTimer.Start();

        // MediaEnded starts the wipe if polling missed the window, while a failure or a click
        // skips the wipe entirely. BeginInvoke queues the work on the form's message loop instead
        // of running it inside the media event.
        mediaPlayer.MediaEnded += (s, e) => this.BeginInvoke(new Action(startVeeWipe));
        mediaPlayer.MediaFailed += (s, e) => this.BeginInvoke(new Action(finishIntro));
        mediaPlayer.MouseDown += (s, e) => this.BeginInvoke(new Action(finishIntro));

        // With Manual LoadedBehavior, playback starts only through this call.
        mediaPlayer.Play();
    }

    // --- Helper UI Factory Methods ---

    private Panel CreateCardPanel(int x, int y, int width, int height)
    {
        // Plain dark panel for grouping controls; child positions are relative to its top-left
        // corner.
        return new Panel
        {
            Location = new Point(x, y),
            Size = new Size(width, height),
            BackColor = Color.FromArgb(28, 28, 34),
            BorderStyle = BorderStyle.None
        };
    }

    private TextBox CreateStyledTextBox(string text, int x, int y, int width)
    {
        return new TextBox
        {
            Text = text,
            Location = new Point(x, y),
            Width = width,
            BackColor = Color.FromArgb(40, 40, 48),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f)
        };
    }

    /// <summary>
    /// Accent-colored button with no border. Hover is a plain color swap on MouseEnter and
    /// MouseLeave.
    /// </summary>
    private Button CreatePrimaryButton(string text, int x, int y, int width, int height)
    {
        var btn = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, height),
            BackColor = Color.FromArgb(241, 42, 161),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;

        btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(255, 75, 185);
        btn.MouseLeave += (s, e) => btn.BackColor = Color.FromArgb(241, 42, 161);

        return btn;
    }

    /// <summary>
    /// Muted button with the same hover mechanism as the primary style, in grey tones.
    /// </summary>
    private Button CreateSecondaryButton(string text, int x, int y, int width, int height)
    {
        var btn = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, height),
            BackColor = Color.FromArgb(39, 39, 48),
            ForeColor = Color.FromArgb(229, 231, 235),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9, FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;

        btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(55, 55, 66);
        btn.MouseLeave += (s, e) => btn.BackColor = Color.FromArgb(39, 39, 48);

        return btn;
    }

    /// <summary>
    /// Shows the launcher panel when the data folder holds an installed game and the installer
    /// otherwise, then syncs both checkboxes from disk. It runs at startup, after a successful
    /// install and when the intro cannot be set up.
    /// </summary>
    private void RefreshViewState()
    {
        bool installed = FindInstalledGameFolder(dataDir) != null;
        ShowPanel(installed ? pnlLauncher : pnlInstaller);
        LoadCurrentSettings();
    }

    /// <summary>
    /// Leaves exactly one of the three panels visible. Passing any other panel hides all three.
    /// </summary>
    private void ShowPanel(Panel target)
    {
        pnlInstaller.Visible = (target == pnlInstaller);
        pnlLauncher.Visible = (target == pnlLauncher);
        pnlKeybinds.Visible = (target == pnlKeybinds);
    }

    /// <summary>
    /// Before starting, only the base PKG is checked. The target, patch and DLC fields are passed
    /// on as typed, including empty strings. A protected target without admin rights goes to a
    /// second, elevated copy of this executable; otherwise InstallerWorker runs on a thread-pool
    /// thread. Both branches restore the buttons and progress bar and delete the cancel flag in
    /// their finally blocks, whatever the outcome.
    /// </summary>
    private async Task StartInstallationProcessAsync()
    {
        string targetDir = txtInstallDir.Text.Trim();
        string basePkg = txtBasePkg.Text.Trim();
        string patchPkg = txtPatchPkg.Text.Trim();
        string dlcFolder = txtDlcFolder.Text.Trim();

        if (string.IsNullOrEmpty(basePkg) || !File.Exists(basePkg))
        {
            MessageBox.Show("Please select a valid Base Game PKG file!", "Missing File", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Clear stale cancel flag from any previous failed attempt
        try { File.Delete(CancelFlagPath); } catch { }

        // Elevation is needed only when the target lies under a Program Files folder and the user
        // is not an administrator. An administrator installing there takes the in-process path.
        bool requiresAdmin = IsPathProtected(targetDir) && !IsUserAdmin();

        // Show Cancel button and disable Install button during the process
        btnStartInstall.Enabled = false;
        btnStartInstall.Width = 240;
        btnCancelInstall.Visible = true;
        btnCancelInstall.Enabled = true;
        progressBar.Visible = true;

        // Fresh CancellationToken for this attempt
        extractionCts = new CancellationTokenSource();

        if (requiresAdmin)
        {
            lblInstallStatus.Text = "Extracting files to Program Files (Please wait 3–5 minutes)...";
            // Environment.ProcessPath gives the running executable. The fallback builds the
            // launcher's file name under baseDir.
            string exePath = Environment.ProcessPath ?? Path.Combine(baseDir, "Catherine.exe");
            // Trailing separators are stripped because, under Windows command-line parsing, a
            // backslash right before the closing quote would turn that quote into a literal
            // character.
            string srcDir = baseDir.TrimEnd('\\', '/');
            string cleanTargetDir = targetDir.TrimEnd('\\', '/');

            // The runas verb with UseShellExecute requests elevation. After --elevated-install,
            // the child receives five quoted arguments: the source folder, target, base PKG, patch
            // PKG and DLC folder.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = $"--elevated-install \"{srcDir}\" \"{cleanTargetDir}\" \"{basePkg}\" \"{patchPkg}\" \"{dlcFolder}\"",
                Verb = "runas",
                UseShellExecute = true
            };
            try
            {
                var proc = Process.Start(startInfo);
                // A null process gives no message; the finally block just resets the controls.
                if (proc != null)
                {
                    await proc.WaitForExitAsync();
                    // Exit code 0 means success, 2 means cancelled and anything else means
                    // failure. Paths and the view switch to the new folder only on success.
                    if (proc.ExitCode == 0)
                    {
                        InstallerWorker.SaveInstallPathPointer(cleanTargetDir);
                        UpdateDirectoryPaths(cleanTargetDir);

                        MessageBox.Show("Installation Complete!\nA desktop shortcut has been created.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        RefreshViewState();
                        // Returning inside try still runs the finally block, so the controls are
                        // reset on this path too.
                        return;
                    }
                    else if (proc.ExitCode == 2)
                    {
                        MessageBox.Show("Installation was cancelled. Cleaned up partial files.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    else
                    {
                        MessageBox.Show("Installation failed! Please make sure your PKG is a valid PS4 dump and you have sufficient free disk space.", "Aborted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch
            {
                // Process.Start throws when the elevation prompt is declined, which is the case
                // this message reports. Any other exception inside the try ends here with the same
                // message.
                MessageBox.Show("Administrator permission was denied.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnStartInstall.Width = 350;
                btnStartInstall.Enabled = true;
                btnCancelInstall.Visible = false;
                progressBar.Visible = false;
                try { File.Delete(CancelFlagPath); } catch { }
            }
        }
        else
        {
            lblInstallStatus.Text = "Unpacking files directly...";
            try
            {
                await Task.Run(() =>
                {
                    InstallerWorker.DoFullInstall(baseDir, targetDir, basePkg, patchPkg, dlcFolder, status =>
                    {
                        // Invoke marshals each status string to the UI thread and blocks the
                        // worker until the label is set.
                        this.Invoke(() => lblInstallStatus.Text = status);
                    });
                }, extractionCts.Token);

                // The install pointer and paths are updated only after DoFullInstall returns
                // without throwing.
                InstallerWorker.SaveInstallPathPointer(targetDir);
                UpdateDirectoryPaths(targetDir);

                MessageBox.Show("Installation Complete!\nThe game is ready to play.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshViewState();
            }
            catch (OperationCanceledException)
            {
                // Cancellation arrives as OperationCanceledException, which TaskCanceledException
                // derives from. Any other exception from the worker shows its message in the next
                // handler.
                MessageBox.Show("Installation was cancelled.", "Aborted", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Installation error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnStartInstall.Width = 350;
                btnStartInstall.Enabled = true;
                btnCancelInstall.Visible = false;
                progressBar.Visible = false;
                try { File.Delete(CancelFlagPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Case-insensitive prefix test against both Program Files folders reported by the environment.
    /// For example, a target inside C:\Program Files matches when that is the reported folder.
    /// </summary>
    private bool IsPathProtected(string path)
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return path.StartsWith(pf, StringComparison.OrdinalIgnoreCase) || path.StartsWith(pf86, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks whether the current process token is in the built-in Administrators role. Under UAC a
    /// non-elevated administrator usually reports false here, which sends the install through the
    /// elevated path.
    /// </summary>
    private bool IsUserAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    // Launch game from specified root folder
    public static bool LaunchGame(string targetDir)
    {
        // Starts the engine from targetDir\Engine, with that folder as the working directory and
        // -g followed by the game folder's name. When no installed folder is found, a fixed id is
        // used. Returns false only if Process.Start throws, for example when the executable is
        // missing.
        string shadPs4 = Path.Combine(targetDir, "Engine", "shadps4.exe");
        string engineDir = Path.Combine(targetDir, "Engine");
        string? gameFolder = FindInstalledGameFolder(Path.Combine(targetDir, "Data"));
        string gameId = gameFolder != null ? Path.GetFileName(gameFolder) : "CUSA14836";

        var startInfo = new ProcessStartInfo
        {
            FileName = shadPs4,
            Arguments = $"-g {gameId}",
            WorkingDirectory = engineDir,
            CreateNoWindow = true,
            UseShellExecute = false
        };

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Skip-intro counts as on only when the patch file exists and its .disabled twin does not. A
    /// missing SkipLauncher key gives false, while a malformed file or a non-bool value leaves the
    /// checkbox as it was, and an absent file changes nothing. Setting Checked raises
    /// CheckedChanged when the value changes, so these assignments also run the save handlers.
    /// </summary>
    private void LoadCurrentSettings()
    {
        // 1. patches
        string disabledPath = patchXmlPath + ".disabled";
        chkSkipIntro.Checked = File.Exists(patchXmlPath) && !File.Exists(disabledPath);

        // 2. launcher independent settings
        if (File.Exists(launcherSettingsPath))
        {
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(launcherSettingsPath));
                chkSkipLauncher.Checked = node?["SkipLauncher"]?.GetValue<bool>() ?? false;
            }
            catch { }
        }
    }

    /// <summary>
    /// The toggle is a rename. Checked moves the .disabled file back to the patch name; unchecked
    /// moves the patch file aside to .disabled. When the expected source is missing nothing
    /// happens. If the destination already exists, File.Move throws and the catch leaves both files
    /// in place.
    /// </summary>
    private void SavePatchSetting()
    {
        try
        {
            string disabledPath = patchXmlPath + ".disabled";
            if (chkSkipIntro.Checked && File.Exists(disabledPath))
            {
                File.Move(disabledPath, patchXmlPath);
            }
            else if (!chkSkipIntro.Checked && File.Exists(patchXmlPath))
            {
                File.Move(patchXmlPath, disabledPath);
            }
        }
        catch { }
    }


    /// <summary>
    /// Writes a one-property JSON object such as {"SkipLauncher":true}, creating the User folder
    /// first. The property name matches what LoadCurrentSettings reads back.
    /// </summary>
    private void SaveLauncherSetting()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(launcherSettingsPath)!);
            var settings = new { SkipLauncher = chkSkipLauncher.Checked };
            File.WriteAllText(launcherSettingsPath, System.Text.Json.JsonSerializer.Serialize(settings));
        }
        catch { }
    }
}
