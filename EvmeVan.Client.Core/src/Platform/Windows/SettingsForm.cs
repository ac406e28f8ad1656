/*
 * Builds a dark-themed WinForms settings dialog over a ClientConfig and writes the edited values
 * back to the config file on disk. The form has two tabs. "General" holds the hub URLs, mode,
 * codes and software actions. "Media" holds per-station file paths, theme files and app overrides.
 * Every edit re-runs ValidateLive, which merges the config's own validation with file-existence
 * checks and turns the Save button on or off. Save copies the fields into the shared ClientConfig,
 * validates, persists and closes with OK. The Software section can pull, stage and apply the hub's
 * latest build or a chosen older one, then restart the process into it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using EvmeVan.Client.Core.Configuration;
using EvmeVan.Client.Core.Services;
using EvmeVan.Core.Enums;

namespace EvmeVan.Client.Core.Platform.Windows;

/// <summary>
/// Settings window for the locally edited settings: hub URLs, mode, room/event code, station
/// name, fullscreen and the per-station media/theme/app overrides. Saving rewrites the
/// configuration file. The "Software" section checks for, installs or rolls back client builds.
/// </summary>
public sealed class SettingsForm : Form
{
    // Brand palette.
    private static readonly Color Background = Color.FromArgb(26, 26, 46);
    /// <summary>
    /// Surface fills input fields, list boxes and the active tab, so they stand out against
    /// Background.
    /// </summary>
    private static readonly Color Surface = Color.FromArgb(37, 37, 58);
    private static readonly Color SurfaceBorder = Color.FromArgb(58, 58, 82);
    private static readonly Color TextPrimary = Color.FromArgb(228, 228, 240);
    private static readonly Color TextMuted = Color.FromArgb(150, 150, 170);
    private static readonly Color Accent = Color.FromArgb(121, 110, 255);
    private static readonly Color Warning = Color.FromArgb(255, 183, 77);
    private static readonly Color Error = Color.FromArgb(239, 120, 120);
    /// <summary>
    /// Standard width for single inputs; rows that add a side button subtract from it, e.g. 460 -
    /// 44 = 416 for path boxes with a browse button.
    /// </summary>
    private const int FieldWidth = 460;
    // App categories offered in the settings form. Order here is display order.
    private static readonly (string Key, string Label)[] LaunchAppCategories =
    [
        ("powerpoint", "PowerPoint (.ppt .pptx .pptm .odp)"),
        ("pdf", "PDF (.pdf)"),
        ("video", "Video (.mp4 .mov .m4v)"),
        ("keynote", "Keynote (.key)"),
    ];
    /// <summary>
    /// Used by the browse dialogs of the media-defaults grid; the trailing "All files" entry still
    /// allows any extension.
    /// </summary>
    private const string MediaFileFilter = "Media files|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.svg;*.mp4;*.pdf;*.pptx|All files|*.*";
    private const string ExeFileFilter = "Programs|*.exe|All files|*.*";

    /// <summary>
    /// The caller's config instance; OnSave and the auto-update checkbox write into it directly
    /// rather than into a copy.
    /// </summary>
    private readonly ClientConfig _config;
    private readonly string _configPath;

    private readonly TextBox _localUrl;
    private readonly TextBox _onlineUrl;
    private readonly ComboBox _mode;
    private readonly ComboBox _previewStart;
    private readonly TextBox _roomCode;
    private readonly TextBox _eventCode;
    private readonly TextBox _stationName;
    private readonly CheckBox _fullscreen;
    private readonly Label _errors;
    private readonly Button _save;
    private readonly Button _checkUpdates;
    private readonly Button _rollback;
    private readonly Button _generalTab;
    private readonly Button _mediaTab;
    private readonly Panel _tabHost;
    /// <summary>
    /// Assigned in the constructor before SelectTab first runs; SelectTab reads it, so that order
    /// must be kept.
    /// </summary>
    private FlowLayoutPanel _generalContent = null!;
    private FlowLayoutPanel _mediaContent = null!;
    private readonly Label _updateStatus;
    private readonly CheckBox _autoUpdate;
    /// <summary>
    /// Set from AddRow's return value so UpdateModeFields can hide a label together with its field.
    /// </summary>
    private Label _roomCodeLabel = null!;
    private Label _stationNameLabel = null!;
    private Label _previewStartLabel = null!;
    /// <summary>
    /// One path box per media slot, theme target or app category, filled while the Media tab grids
    /// are built and read back by validation and OnSave.
    /// </summary>
    private readonly Dictionary<StationMediaSlot, TextBox> _mediaPaths = new();
    private readonly Dictionary<string, TextBox> _themePaths = new();
    private readonly Dictionary<string, TextBox> _launchAppPaths = new();

    /// <summary>
    /// Windows DWM entry point, used only by TryUseDarkTitleBar; on systems without this DLL the
    /// call throws and is caught there.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>The currently selected tab: "General" or "Media".</summary>
    public string SelectedTab { get; private set; } = "General";

    /// <summary>
    /// User-facing label for one cached-media slot.
    /// </summary>
    private static string SlotLabel(StationMediaSlot slot)
    {
        // Any slot value not listed falls back to its enum name, so a newly added slot still gets
        // a visible label.
        return slot switch
        {
            StationMediaSlot.PreviewBackground => "Preview background",
            StationMediaSlot.PreviewLogo => "Preview logo",
            StationMediaSlot.RoomBackground => "Room background",
            StationMediaSlot.RoomLogo => "Room logo",
            StationMediaSlot.RoomWait1 => "Room wait file 1 (F11)",
            StationMediaSlot.RoomWait2 => "Room wait file 2 (F12)",
            StationMediaSlot.SignageBackground => "Signage background",
            StationMediaSlot.SignageLogo => "Signage logo",
            StationMediaSlot.SignageWait1 => "Signage wait file 1 (F11)",
            StationMediaSlot.SignageWait2 => "Signage wait file 2 (F12)",
            _ => slot.ToString(),
        };
    }

    /// <summary>
    /// Mirrors the Save button state, which ValidateLive keeps in sync with the current field
    /// contents.
    /// </summary>
    public bool CanSave => _save.Enabled;

    /// <summary>
    /// Builds every control, wires events, then runs UpdateModeFields so the mode-dependent
    /// visibility and the Save button's enabled state are correct before the form is first shown.
    /// </summary>
    public SettingsForm(ClientConfig config, string configPath)
    {
        _config = config;
        _configPath = configPath;

        Text = "EvmeVan — Settings";
        BackColor = Background;
        ForeColor = TextPrimary;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(16);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        // Matches the brand title bar on Windows (DWM immersive dark mode) — ignored elsewhere.
        HandleCreated += (_, _) => TryUseDarkTitleBar();
        // The icon is optional; when AppIcon.Get returns null the form keeps the default WinForms
        // icon.
        var icon = AppIcon.Get();
        if (icon is not null)
        {
            Icon = icon;
        }

        // Top-docked strip holding the two tab buttons; AutoSize lets it shrink to the buttons'
        // height.
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Padding = new Padding(0, 0, 0, 10),
        };

        var generalTab = new Button
        {
            Text = "General",
            FlatStyle = FlatStyle.Flat,
            AutoSize = false,
            Width = 115,
            Height = 36,
            Font = new Font("Segoe UI Semibold", 8.5f),
            Margin = new Padding(0),
        };
        generalTab.FlatAppearance.BorderSize = 0;
        StyleTabButton(generalTab, active: true);

        var mediaTab = new Button
        {
            Text = "Media",
            FlatStyle = FlatStyle.Flat,
            AutoSize = false,
            Width = 115,
            Height = 36,
            Font = new Font("Segoe UI Semibold", 8.5f),
            Margin = new Padding(0),
        };
        mediaTab.FlatAppearance.BorderSize = 0;
        StyleTabButton(mediaTab, active: false);

        var tabHost = new Panel
        {
            AutoScroll = true,
            BackColor = Background,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        // The scrolling tab host is where overflow appears when FitToScreen clamps the window
        // height, so its scrollbars get the dark style too.
        Win32.UseDarkScrollbars(tabHost);

        _generalTab = generalTab;
        _mediaTab = mediaTab;
        _tabHost = tabHost;

        _localUrl = new TextBox { Text = config.HubUrl };
        // An unset online hub is shown pre-filled with the default hub, so OnSave will persist
        // that default explicitly unless the user clears the box.
        _onlineUrl = new TextBox { Text = config.OnlineHubUrl ?? UpdateHub.Resolve(null), PlaceholderText = UpdateHub.Resolve(null) };
        _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _mode.Items.AddRange(["room", "preview", "signage"]);
        // If the stored mode is not one of the three items, nothing is selected; BuildCandidate
        // and OnSave then treat the empty selection as "room".
        _mode.SelectedItem = config.Mode;

        _previewStart = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _previewStart.Items.AddRange(["scan", "room"]);
        _previewStart.SelectedItem = config.PreviewStart;

        _roomCode = new TextBox
        {
            Text = config.ResolvedRoomCodes.Count > 0 ? string.Join(", ", config.ResolvedRoomCodes) : config.RoomCode,
            PlaceholderText = "required for room mode",
        };
        _eventCode = new TextBox { Text = config.EventCode, PlaceholderText = "required" };
        _stationName = new TextBox { Text = config.StationName ?? string.Empty, PlaceholderText = "required — e.g. PREPRO-01" };
        _fullscreen = new CheckBox { Checked = config.Fullscreen, AutoSize = true };
        // The label tells the operator whether the checkbox state comes from a value stored on
        // this PC (AutoUpdate is a bool) or from the build default (AutoUpdate is null).
        _autoUpdate = new CheckBox
        {
            Text = config.AutoUpdate is bool
                ? "Automatically update this client (remembered on this PC)"
                : "Automatically update this client (this build's default)",
            Checked = config.ResolvedAutoUpdate,
            AutoSize = true,
        };
        // This handler also fires when code sets Checked, so OnRollback's switch-off is written to
        // disk here before any download starts.
        _autoUpdate.CheckedChanged += (_, _) =>
        {
            // Persist immediately so the check that runs at station boot reflects the choice —
            // no restart needed.
            ClientConfig.PersistAutoUpdate(_configPath, _autoUpdate.Checked);
            _config.AutoUpdate = _autoUpdate.Checked;
        };

        _errors = new Label
        {
            ForeColor = Error,
            AutoSize = true,
            MaximumSize = new Size(FieldWidth, 0),
            Text = string.Empty,
        };

        // DialogResult None keeps the Save click from closing the dialog on its own; OnSave sets
        // OK itself only after validation and the file write succeed.
        _save = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.None };
        _checkUpdates = new Button { Text = "Check for updates now", AutoSize = true };
        _rollback = new Button { Text = "Roll back to an older version...", AutoSize = true };
        _updateStatus = new Label { AutoSize = true };

        // Gives the General-tab inputs the shared colours, border style and FieldWidth; later
        // width tweaks must come after this call or they would be overwritten.
        foreach (var field in new Control[] { _localUrl, _onlineUrl, _mode, _previewStart, _roomCode, _eventCode, _stationName })
        {
            StyleField(field);
        }

        var resetOnlineUrl = new Button { Text = "Default" };
        StyleButton(resetOnlineUrl, primary: false);
        resetOnlineUrl.Padding = new Padding(4, 0, 4, 0);
        resetOnlineUrl.Margin = new Padding(6, 0, 0, 0);
        resetOnlineUrl.Click += (_, _) => ApplyDefaultOnlineHubUrl();
        // Shrinks the online URL box by 80 so the box plus the "Default" button stay roughly as
        // wide as a plain field.
        _onlineUrl.Width -= 80;
        var onlineRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };
        onlineRow.Controls.Add(_onlineUrl);
        onlineRow.Controls.Add(resetOnlineUrl);

        // Both tab panels live in the same scrolling host; only one is visible at a time, and
        // SelectTab toggles them.
        var generalContent = NewTabContent();
        _generalContent = generalContent;
        var mediaContent = NewTabContent();
        _mediaContent = mediaContent;
        // Media starts hidden; the SelectTab call at the end of the constructor sets both panels'
        // visibility again anyway.
        mediaContent.Visible = false;

        _tabHost.Controls.Add(generalContent);
        _tabHost.Controls.Add(mediaContent);

        panel.Controls.Add(generalTab);
        mediaTab.Margin = new Padding(8, 0, 0, 0);
        panel.Controls.Add(mediaTab);

        // Tab switching is done by hand with buttons and panel visibility rather than a
        // TabControl, so the colours can follow the palette.
        generalTab.Click += (_, _) => SelectTab("General");
        mediaTab.Click += (_, _) => SelectTab("Media");

        // Each AddRow call appends a label/control pair as the next row of the two-column grid;
        // row order here is display order.
        var generalGrid = NewGrid();
        AddRow(generalGrid, "Online update hub:", onlineRow);
        AddRow(generalGrid, "Local hub (bootstrap):", _localUrl);
        AddRow(generalGrid, "Mode:", _mode);
        _roomCodeLabel = AddRow(generalGrid, "Room code:", _roomCode);
        AddRow(generalGrid, "Event code:", _eventCode);
        _stationNameLabel = AddRow(generalGrid, "Station name:", _stationName);
        _previewStartLabel = AddRow(generalGrid, "Preview starts on:", _previewStart);
        AddRow(generalGrid, "Fullscreen:", _fullscreen);
        generalContent.Controls.Add(generalGrid);

        // The Software section sits under the General grid in the same top-down flow.
        generalContent.Controls.Add(SectionHeader("Software"));
        generalContent.Controls.Add(BuildSoftwareSection());

        mediaContent.Controls.Add(SectionHeader("Station media defaults"));
        mediaContent.Controls.Add(BuildMediaDefaultsGrid());
        mediaContent.Controls.Add(SectionHeader("Station theme overrides"));
        mediaContent.Controls.Add(BuildThemeGrid());
        mediaContent.Controls.Add(SectionHeader("Station apps"));
        mediaContent.Controls.Add(BuildLaunchAppsGrid());

        // Close carries DialogResult Cancel and is also the CancelButton below, so both the button
        // and Escape close the dialog without saving.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        StyleButton(_save, primary: true);
        StyleButton(close, primary: false);
        var footerButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Anchor = AnchorStyles.Right,
        };
        footerButtons.Controls.Add(_save);
        footerButtons.Controls.Add(close);

        // One-column footer: error text above the right-anchored Save/Close row; the error label's
        // MaximumSize wraps long messages at FieldWidth.
        var footer = new TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 10, 0, 0),
        };
        footer.Controls.Add(_errors, 0, 0);
        footer.Controls.Add(footerButtons, 0, 1);

        // Docked controls are laid out in reverse z-order, so the fill-docked tab host is brought
        // to the front to be laid out last and take only the space the top strip and bottom footer
        // leave.
        Controls.Add(_tabHost);
        Controls.Add(footer);
        Controls.Add(panel);
        _tabHost.BringToFront();
        CancelButton = close;
        Win32.UseDarkScrollbars(this);

        // Sizing waits for Shown so that preferred sizes of the built content and the non-client
        // frame are final.
        Shown += (_, _) => FitToScreen(generalContent, mediaContent, footer);

        _save.Click += OnSave;

        // Every input that feeds BuildCandidate or the path checks re-runs ValidateLive, so the
        // Save button and error text track each keystroke.
        _mode.SelectedIndexChanged += (_, _) => UpdateModeFields();
        _localUrl.TextChanged += (_, _) => ValidateLive();
        _onlineUrl.TextChanged += (_, _) => ValidateLive();
        _roomCode.TextChanged += (_, _) => ValidateLive();
        _eventCode.TextChanged += (_, _) => ValidateLive();
        _stationName.TextChanged += (_, _) => ValidateLive();
        _previewStart.SelectedIndexChanged += (_, _) => ValidateLive();

        // Must run after all AddRow label fields are assigned, since it toggles those labels and
        // calls ValidateLive.
        UpdateModeFields();
        SelectTab("General");
    }

    /// <summary>
    /// Opens the dialog for a configuration that failed validation, listing why.
    /// </summary>
    public SettingsForm(ClientConfig config, string configPath, IEnumerable<string> errors)
        : this(config, configPath)
    {
        // Runs after the base constructor, so these startup errors replace whatever ValidateLive
        // put in the label during construction.
        _errors.Text = string.Join(Environment.NewLine, errors);
    }

    /// <summary>Resets the online hub field to the client's default update hub.</summary>
    public void ApplyDefaultOnlineHubUrl()
    {
        // Writes the resolved default hub into the box, which also fires TextChanged and
        // re-validates.
        _onlineUrl.Text = UpdateHub.Resolve(null);
    }

    /// <summary>
    /// Sizes the client area to fit the larger of the two tabs, so switching tabs never resizes the
    /// window, then clamps it to the current screen and recentres.
    /// </summary>
    private void FitToScreen(Control generalContent, Control mediaContent, Control footer)
    {
        var screen = Screen.FromControl(this).WorkingArea;
        // Frame is the height of the title bar and borders, used to turn a screen-height limit
        // into a client-area limit.
        var frame = Height - ClientSize.Height; // fixed-style chrome, constant across both tabs

        var contentW = Math.Max(generalContent.PreferredSize.Width, mediaContent.PreferredSize.Width);
        var contentH = Math.Max(generalContent.PreferredSize.Height, mediaContent.PreferredSize.Height);

        // Width adds the form padding, a vertical scrollbar's width and a small margin, so content
        // still fits when the host shows a scrollbar; e.g. 600 + 32 + 17 + 10 = 659.
        var wantWidth = contentW + Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 10;
        // Height stacks content, tab strip, footer, padding and fixed margins; e.g. 900 + 36 + 10
        // + 80 + 32 + 48 = 1106 before clamping.
        var wantHeight = contentH
            + _generalTab.PreferredSize.Height
            + 10
            + footer.PreferredSize.Height
            + Padding.Vertical
            + 48;
        // Caps the whole window at 92% of the working area; for a 1040-pixel working area and a
        // 39-pixel frame that is 956 - 39 = 917, so the 1106 above would be clamped and the tab
        // host would scroll.
        var maxClient = (int)(screen.Height * 0.92) - frame;

        // Width is capped at the screen width minus 40 so the window never touches both screen
        // edges.
        ClientSize = new Size(
            Math.Min(wantWidth, screen.Width - 40),
            Math.Min(wantHeight, maxClient));

        CenterToScreen();
    }

    /// <summary>Selects the "General" or "Media" tab, toggling which content panel is visible.</summary>
    public void SelectTab(string name)
    {
        // Any name other than "Media" (case-insensitive) selects General, so SelectedTab always
        // holds one of the two canonical names.
        var media = string.Equals(name, "Media", StringComparison.OrdinalIgnoreCase);
        SelectedTab = media ? "Media" : "General";
        _generalContent.Visible = !media;
        _mediaContent.Visible = media;
        StyleTabButton(_generalTab, active: !media);
        StyleTabButton(_mediaTab, active: media);
        // Resets the shared host's scroll position so the newly shown tab starts at the top rather
        // than at the previous tab's offset.
        _tabHost.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// Active tabs use the Surface colour and primary text, inactive ones blend into the background
    /// with muted text; hover always shows Surface.
    /// </summary>
    private static void StyleTabButton(Button tab, bool active)
    {
        tab.BackColor = active ? Surface : Background;
        tab.ForeColor = active ? TextPrimary : TextMuted;
        tab.FlatAppearance.MouseOverBackColor = Surface;
    }

    /// <summary>
    /// Top-down, non-wrapping flow so sections stack vertically and the panel's preferred size
    /// reports the full content height FitToScreen needs.
    /// </summary>
    private static FlowLayoutPanel NewTabContent() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
    };

    private static TableLayoutPanel NewGrid() => new()
    {
        ColumnCount = 2,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(0, 0, 0, 6),
    };

    /// <summary>
    /// Instance member only so it can be called like the other builders; it reads only static
    /// palette values.
    /// </summary>
    private Label SectionHeader(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Accent,
        Font = new Font("Segoe UI Semibold", 8.5f),
        Margin = new Padding(0, 14, 0, 8),
    };

    /// <summary>
    /// Applies palette colours and the standard width; only text boxes get a single border and only
    /// combo boxes get the flat style.
    /// </summary>
    private static void StyleField(Control field)
    {
        field.BackColor = Surface;
        field.ForeColor = TextPrimary;
        field.Width = FieldWidth;
        if (field is TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
        }
        if (field is ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat;
        }
    }

    /// <summary>
    /// Primary buttons are filled with the accent colour; secondary ones are outlined with
    /// SurfaceBorder on the background colour.
    /// </summary>
    private static void StyleButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Accent : Background;
        button.ForeColor = primary ? Color.White : TextPrimary;
        button.FlatAppearance.BorderColor = primary ? Accent : SurfaceBorder;
        button.AutoSize = true;
        button.Padding = new Padding(14, 6, 14, 6);
        button.Margin = new Padding(8, 0, 0, 0);
    }

    /// <summary>
    /// Asks DWM for an immersive-dark-mode title bar so this window matches the brand frame
    /// rather than Windows' default white chrome. Quietly ignored where unsupported.
    /// </summary>
    private void TryUseDarkTitleBar()
    {
        // The call's return code is ignored, and any exception from a missing DLL or entry point
        // is swallowed, so failure only leaves the default title bar.
        try
        {
            int useDark = 1;
            DwmSetWindowAttribute(Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref useDark, sizeof(int));
        }
        catch
        {
            // No DWM or no dark mode; the native title bar is an acceptable fallback.
        }
    }

    /// <summary>
    /// One row per StationMediaSlot enum value, in enum order: label, path box, browse button.
    /// </summary>
    private TableLayoutPanel BuildMediaDefaultsGrid()
    {
        var grid = new TableLayoutPanel
        {
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };

        // Existing values are looked up under the slot's enum name, the same key form OnSave
        // writes back.
        foreach (var slot in Enum.GetValues<StationMediaSlot>())
        {
            var path = new TextBox { PlaceholderText = "none" };
            StyleField(path);
            // Narrower than FieldWidth to leave room for the browse button in the third column.
            path.Width -= 44;
            if (_config.StationMedia is not null && _config.StationMedia.TryGetValue(slot.ToString(), out var currentPath))
            {
                path.Text = currentPath;
            }

            // Path edits re-validate because MediaPathErrors checks each non-blank path exists on
            // disk.
            path.TextChanged += (_, _) => ValidateLive();
            _mediaPaths[slot] = path;

            var browse = new Button { Text = "…" };
            StyleButton(browse, primary: false);
            browse.Padding = new Padding(4, 0, 4, 0);
            browse.Margin = new Padding(6, 2, 0, 0);
            // The dialog opens at the current path if one is typed; only an OK result overwrites
            // the box, so cancelling keeps the old value.
            browse.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = MediaFileFilter, CheckFileExists = true };
                if (!string.IsNullOrWhiteSpace(path.Text))
                {
                    dialog.FileName = path.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    path.Text = dialog.FileName;
                }
            };

            // Using the current RowCount as the row index and then incrementing it appends each
            // slot as a new row.
            grid.Controls.Add(new Label { Text = SlotLabel(slot), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 12, 0) }, 0, grid.RowCount);
            grid.Controls.Add(path, 1, grid.RowCount);
            grid.Controls.Add(browse, 2, grid.RowCount);
            grid.RowCount++;
        }

        return grid;
    }

    /// <summary>
    /// Same three-column layout as the media grid, for the two fixed theme targets; the targets
    /// "room" and "signage" are the keys in StationThemes.
    /// </summary>
    private TableLayoutPanel BuildThemeGrid()
    {
        var grid = new TableLayoutPanel
        {
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        // The label text here differs from the key; MediaPathErrors builds its messages from the
        // key, e.g. "room view theme: file not found".
        foreach (var (target, label) in new (string, string)[] { ("room", "Room view theme"), ("signage", "Signage view theme") })
        {
            var path = new TextBox { PlaceholderText = "none" };
            StyleField(path);
            path.Width -= 44;
            if (_config.StationThemes is not null && _config.StationThemes.TryGetValue(target, out var currentPath))
            {
                path.Text = currentPath;
            }

            path.TextChanged += (_, _) => ValidateLive();
            _themePaths[target] = path;

            var browse = new Button { Text = "…" };
            StyleButton(browse, primary: false);
            browse.Padding = new Padding(4, 0, 4, 0);
            browse.Margin = new Padding(6, 2, 0, 0);
            browse.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = "Theme JSON|*.json|All files|*.*", CheckFileExists = true };
                if (!string.IsNullOrWhiteSpace(path.Text))
                {
                    dialog.FileName = path.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    path.Text = dialog.FileName;
                }
            };

            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 12, 0) }, 0, grid.RowCount);
            grid.Controls.Add(path, 1, grid.RowCount);
            grid.Controls.Add(browse, 2, grid.RowCount);
            grid.RowCount++;
        }

        return grid;
    }

    /// <summary>
    /// Blank boxes show "system default"; OnSave drops blank entries, so an empty category writes
    /// no override.
    /// </summary>
    private TableLayoutPanel BuildLaunchAppsGrid()
    {
        var grid = new TableLayoutPanel
        {
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        // Rows follow LaunchAppCategories order; each box's key is the category key, not its
        // label.
        foreach (var (key, label) in LaunchAppCategories)
        {
            var path = new TextBox { PlaceholderText = "system default" };
            StyleField(path);
            path.Width -= 44;
            if (_config.LaunchApps is not null && _config.LaunchApps.TryGetValue(key, out var currentPath))
            {
                path.Text = currentPath;
            }

            path.TextChanged += (_, _) => ValidateLive();
            _launchAppPaths[key] = path;

            var browse = new Button { Text = "…" };
            StyleButton(browse, primary: false);
            browse.Padding = new Padding(4, 0, 4, 0);
            browse.Margin = new Padding(6, 2, 0, 0);
            browse.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = ExeFileFilter, CheckFileExists = true };
                if (!string.IsNullOrWhiteSpace(path.Text))
                {
                    dialog.FileName = path.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    path.Text = dialog.FileName;
                }
            };

            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 12, 0) }, 0, grid.RowCount);
            grid.Controls.Add(path, 1, grid.RowCount);
            grid.Controls.Add(browse, 2, grid.RowCount);
            grid.RowCount++;
        }

        return grid;
    }

    /// <summary>
    /// Wires the update and rollback buttons and stacks version text, the auto-update toggle, its
    /// build-default note, the buttons and a shared status label.
    /// </summary>
    private FlowLayoutPanel BuildSoftwareSection()
    {
        StyleButton(_checkUpdates, primary: false);
        _checkUpdates.Margin = new Padding(0, 6, 0, 0);
        _checkUpdates.Click += OnCheckForUpdates;

        StyleButton(_rollback, primary: false);
        _rollback.Margin = new Padding(8, 6, 0, 0);
        _rollback.Click += OnRollback;

        _updateStatus.ForeColor = TextMuted;
        _updateStatus.Margin = new Padding(0, 10, 0, 0);

        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };

        flow.Controls.Add(new Label
        {
            Text = "Version " + ClientVersionInfo.VersionDisplay,
            ForeColor = TextPrimary,
            AutoSize = true,
            Margin = new Padding(2, 0, 0, 0),
        });

        _autoUpdate.Margin = new Padding(2, 10, 0, 0);
        flow.Controls.Add(_autoUpdate);
        // Shows the compiled-in default and channel so the operator can compare it with the
        // checkbox above.
        flow.Controls.Add(new Label
        {
            Text = $"Default for this build: {(ClientVersionInfo.DefaultAutoUpdate ? "on" : "off")} ({ClientVersionInfo.BuildChannel} channel)",
            ForeColor = TextMuted,
            AutoSize = true,
            Margin = new Padding(24, 0, 0, 0),
        });

        var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        buttons.Controls.Add(_checkUpdates);
        buttons.Controls.Add(_rollback);
        flow.Controls.Add(buttons);
        flow.Controls.Add(_updateStatus);
        return flow;
    }

    /// <summary>
    /// Checks the hub for a newer build right now and, on a verified download, offers to
    /// apply it and restart the process.
    /// </summary>
    private async void OnCheckForUpdates(object? sender, EventArgs e)
    {
        // The button stays disabled for the whole async run and is re-enabled in finally, which
        // blocks overlapping checks from repeated clicks.
        _checkUpdates.Enabled = false;
        _updateStatus.Text = "Checking...";
        Console.WriteLine("Manual update check requested from settings...");
        try
        {
            var selfPath = Environment.ProcessPath;
            // Only a process running from an .exe can be replaced; any other process path gets a
            // status message and stops here.
            if (selfPath is null || !selfPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                _updateStatus.Text = "Manual update only works on a published station exe (dev run detected).";
                return;
            }

            // Resolve maps the configured online hub to the URL actually used, and the same URL is
            // used for both the check and the download.
            var updateHubUrl = UpdateHub.Resolve(_config.OnlineHubUrl);
            _updateStatus.Text = $"Checking {updateHubUrl}...";

            // A short 10-second client is used for the check; the download below gets its own
            // client with a 5-minute timeout.
            using var checkClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var updateService = new UpdateService(checkClient, updateHubUrl);
            // The running exe's hash is computed or read from a cache file next to it (exe path +
            // ".hash") and sent so the hub can decide if an update exists.
            var localHash = updateService.ComputeFileHashCached(selfPath, selfPath + ".hash");
            var check = await updateService.CheckForUpdateAsync("win-x64", localHash);
            if (!check.IsUpdateAvailable)
            {
                _updateStatus.Text = $"Up to date — hub version {check.Version}.";
                Console.WriteLine($"Manual update check: up to date ({check.Version}).");
                return;
            }

            _updateStatus.Text = $"Version {check.Version} available — downloading...";
            // A previously staged file matching the hub's hash is reused, so the download only
            // happens when nothing valid is staged yet.
            if (!updateService.HasValidStagedUpdate(selfPath, check.Sha256Hash))
            {
                using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                var staged = await new UpdateService(downloadClient, updateHubUrl)
                    .StageUpdateAsync("win-x64", check.Version, check.Sha256Hash, selfPath);
                // A false result from StageUpdateAsync stops here; nothing is applied.
                if (!staged)
                {
                    _updateStatus.Text = "Download failed hash verification — try again.";
                    Console.WriteLine("Manual update: staged download failed hash verification.");
                    return;
                }
            }

            // Release notes are trimmed to at most 6 lines and 300 characters; when that yields
            // nothing the dialog omits the notes block entirely.
            var notes = ReleaseNoteFormat.CommitMessageExcerpt(check.ReleaseNotes, maxLines: 6, maxChars: 300);
            var notesBlock = notes.Length > 0 ? "\n\nWhat's in this update:\n" + notes : string.Empty;
            var apply = MessageBox.Show(
                this,
                $"Version {check.Version} is downloaded and ready.{notesBlock}\n\nInstall and restart the client now?",
                "EvmeVan Client — Update",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Declining keeps the staged file in place, and the status text tells the operator it
            // is applied at next launch.
            if (apply != DialogResult.Yes)
            {
                _updateStatus.Text = $"Version {check.Version} staged — installs at next launch.";
                Console.WriteLine($"Manual update: {check.Version} staged for next launch.");
                return;
            }

            Console.WriteLine($"Manual update: applying {check.Version} and restarting...");
            _updateStatus.Text = $"Restarting into {check.Version}...";
            // Apply first, then start the new exe with the update handoff argument, then exit this
            // process so the new instance takes over.
            updateService.ApplyStagedUpdate(selfPath);
            Process.Start(new ProcessStartInfo { FileName = selfPath, Arguments = RelaunchHandoff.ForUpdate(), UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(selfPath)! });
            // Exit ends the process here, so the finally block's re-enable only matters on the
            // early-return and error paths.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            _updateStatus.Text = $"Update check failed: {ex.Message}";
            Console.WriteLine($"Manual update check failed: {ex.Message}");
        }
        finally
        {
            _checkUpdates.Enabled = true;
        }
    }

    /// <summary>
    /// Lists every build the hub has published and lets the operator pick one — stages and
    /// applies it like an auto-update, but toward the chosen version instead of the hub's
    /// latest. Auto-update is switched off as part of this, so the pinned version isn't
    /// immediately undone by the next check.
    /// </summary>
    private async void OnRollback(object? sender, EventArgs e)
    {
        // Like the update check, the button stays disabled until finally so a second rollback
        // cannot start meanwhile.
        _rollback.Enabled = false;
        try
        {
            var selfPath = Environment.ProcessPath;
            if (selfPath is null || !selfPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                _updateStatus.Text = "Rollback only works on a published station exe (dev run detected).";
                return;
            }

            var updateHubUrl = UpdateHub.Resolve(_config.OnlineHubUrl);
            _updateStatus.Text = $"Loading versions from {updateHubUrl}...";

            using var listClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var updateService = new UpdateService(listClient, updateHubUrl);
            // An empty list ends the flow with a status message and no picker is shown.
            var versions = await updateService.ListVersionsAsync("win-x64");
            if (versions.Count == 0)
            {
                _updateStatus.Text = "No versions available on the hub.";
                return;
            }

            _updateStatus.Text = $"{versions.Count} versions on the hub.";
            // A null result means the picker was cancelled or closed without a selection; the
            // status line is cleared and nothing else changes.
            var picked = PickVersion(versions);
            if (picked is null)
            {
                _updateStatus.Text = string.Empty;
                return;
            }

            var pickedNotes = ReleaseNoteFormat.CommitMessageExcerpt(picked.ReleaseNotes, maxLines: 6, maxChars: 300);
            var notesBlock = pickedNotes.Length > 0 ? "\n\nThat build:\n" + pickedNotes : string.Empty;
            // The extra warning is added only when auto-update is currently on, since only then
            // will it be switched off.
            var stayOnVersionWarning = _autoUpdate.Checked
                ? "\n\nAutomatic updates will be switched OFF so the station stays on this version — re-enable them in Settings when you're done."
                : string.Empty;
            var confirm = MessageBox.Show(
                this,
                $"Install version {picked.Version} and restart the client?{notesBlock}{stayOnVersionWarning}",
                "EvmeVan Client — Roll back",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                _updateStatus.Text = string.Empty;
                return;
            }

            // Unchecking fires the CheckedChanged handler, which persists AutoUpdate = false
            // before the download, so a later failure still leaves auto-update off.
            if (_autoUpdate.Checked)
            {
                _autoUpdate.Checked = false;
            }

            _updateStatus.Text = $"Downloading {picked.Version}...";
            using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var pickedUpdateService = new UpdateService(downloadClient, updateHubUrl);
            // Short-circuit: StageUpdateAsync runs only when no valid staged copy of the picked
            // hash exists; the error branch is taken only if that download also fails
            // verification.
            if (!pickedUpdateService.HasValidStagedUpdate(selfPath, picked.Sha256Hash)
                && !await pickedUpdateService.StageUpdateAsync("win-x64", picked.Version, picked.Sha256Hash, selfPath))
            {
                _updateStatus.Text = "Download failed hash verification — try again.";
                Console.WriteLine("Rollback: staged download failed hash verification.");
                return;
            }

            Console.WriteLine($"Rollback: applying {picked.Version} and restarting...");
            _updateStatus.Text = $"Restarting into {picked.Version}...";
            pickedUpdateService.ApplyStagedUpdate(selfPath);
            // Relaunches with the rollback handoff argument instead of the update one, then exits
            // this process.
            Process.Start(new ProcessStartInfo { FileName = selfPath, Arguments = RelaunchHandoff.ForRollback(), UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(selfPath)! });
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Any failure leaves the running version in place and reports the message in the
            // status label.
            _updateStatus.Text = $"Rollback failed: {ex.Message}";
            Console.WriteLine($"Rollback failed: {ex.Message}");
        }
        finally
        {
            _rollback.Enabled = true;
        }
    }

    /// <summary>
    /// Modal version picker. Returns null on cancel.
    /// </summary>
    private ClientVersionListEntry? PickVersion(List<ClientVersionListEntry> versions)
    {
        // The picker is a throwaway modal form disposed on return; its list index maps straight to
        // the versions list because items are added in the same order.
        using var form = new Form();
        form.Text = "EvmeVan Client — Roll back";
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterParent;
        // TopMost and no taskbar entry keep the picker above the station window while it is open.
        form.TopMost = true;
        form.ShowInTaskbar = false;
        form.BackColor = Background;
        form.ForeColor = TextPrimary;
        form.Font = Font;
        form.ClientSize = new Size(560, 380);
        form.Padding = new Padding(16);
        var icon = AppIcon.Get();
        if (icon is not null)
        {
            form.Icon = icon;
        }

        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
        };
        Win32.UseDarkScrollbars(list);
        foreach (var version in versions)
        {
            // Each entry is rendered with FormatVersionEntry, which marks the running version as
            // installed.
            list.Items.Add(FormatVersionEntry(version, ClientVersionInfo.Current));
        }

        var ok = new Button { Text = "Roll back", AutoSize = true, Enabled = false, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var details = new Button { Text = "Details", AutoSize = true, Enabled = false };
        StyleButton(ok, primary: true);
        StyleButton(cancel, primary: false);
        StyleButton(details, primary: false);

        // The version already running can't be picked; that just disables the confirm button.
        list.SelectedIndexChanged += (_, _) =>
        {
            // Confirm stays disabled for no selection and for the installed version; Details only
            // needs a selection.
            ok.Enabled = list.SelectedIndex >= 0 && versions[list.SelectedIndex].Version != ClientVersionInfo.Current;
            details.Enabled = list.SelectedIndex >= 0;
        };
        details.Click += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
            {
                ShowVersionDetails(versions[list.SelectedIndex]);
            }
        };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0),
        };
        // With RightToLeft flow the first-added button sits rightmost, so the order reads Details,
        // Cancel, Roll back from left to right.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(details);

        form.Controls.Add(buttons);
        form.Controls.Add(list);
        // The fill-docked list goes to the front so it is laid out after the bottom-docked buttons.
        list.BringToFront();
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // Both conditions are required: an OK result and a live selection; anything else returns
        // null.
        return form.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0
            ? versions[list.SelectedIndex]
            : null;
    }

    /// <summary>One hub-version-list entry's display text.</summary>
    public static string FormatVersionEntry(ClientVersionListEntry v, string currentVersion)
    {
        // The suffix appears only on an exact string match with currentVersion.
        var current = v.Version == currentVersion ? "  — installed" : string.Empty;
        // The release time is appended only when the hub supplied one, formatted as year-month-day
        // hour:minute in UTC.
        var released = v.ReleasedDateUtc is { } date ? $"    {date:yyyy-MM-dd HH:mm} UTC" : string.Empty;
        var summary = ReleaseNoteFormat.BuildSummary(v.ReleaseNotes);
        // Pieces are joined with four-space gaps; a version with no date, notes or install match
        // is shown as the bare version string.
        return v.Version + current + released + (summary.Length > 0 ? "    " + summary : string.Empty);
    }

    /// <summary>Shows one build's full release notes from the version picker.</summary>
    private void ShowVersionDetails(ClientVersionListEntry v)
    {
        var summary = ReleaseNoteFormat.BuildSummary(v.ReleaseNotes);
        // Falls back to a fixed placeholder when no commit message can be extracted from the
        // notes.
        var commitMessage = ReleaseNoteFormat.CommitMessage(v.ReleaseNotes)
            ?? "(no commit message recorded for this build)";
        var released = v.ReleasedDateUtc is { } date ? $"{date:yyyy-MM-dd HH:mm} UTC" : "unknown date";

        using var form = new Form();
        form.Text = $"{v.Version} — details";
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.TopMost = true;
        form.ShowInTaskbar = false;
        form.BackColor = Background;
        form.ForeColor = TextPrimary;
        form.Font = Font;
        form.ClientSize = new Size(540, 320);
        form.Padding = new Padding(16);
        var icon = AppIcon.Get();
        if (icon is not null) { form.Icon = icon; }

        // The read-only multiline box shows version, release time, summary and the full commit
        // message; bare "\n" breaks are converted to Environment.NewLine so the TextBox renders
        // them as line breaks.
        var content = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            BackColor = Surface,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Text = $"Version {v.Version}{Environment.NewLine}Released {released}" +
                   (summary.Length > 0 ? "    " + summary : string.Empty) + Environment.NewLine + Environment.NewLine +
                   commitMessage.Replace("\n", Environment.NewLine),
        };
        Win32.UseDarkScrollbars(content);

        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        StyleButton(close, primary: false);
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0),
        };
        buttons.Controls.Add(close);
        form.Controls.Add(buttons);
        form.Controls.Add(content);
        // Same docking rule as the picker: the fill-docked text box is brought to front so the
        // bottom button row keeps its space.
        content.BringToFront();
        form.CancelButton = close;
        form.ShowDialog(this);
    }

    /// <summary>
    /// Blank boxes mean no override and are skipped; non-blank paths are trimmed and must name an
    /// existing file.
    /// </summary>
    private List<string> LaunchAppErrors()
    {
        var errors = new List<string>();
        foreach (var (key, box) in _launchAppPaths)
        {
            // Existence is checked against the trimmed text, matching what OnSave stores.
            if (!string.IsNullOrWhiteSpace(box.Text) && !File.Exists(box.Text.Trim()))
            {
                errors.Add($"{key} app: file not found — {box.Text.Trim()}");
            }
        }

        return errors;
    }

    /// <summary>
    /// Same existence rule for media slots and theme targets; messages use the slot label or target
    /// key so the operator can find the row.
    /// </summary>
    private List<string> MediaPathErrors()
    {
        var errors = new List<string>();
        foreach (var (slot, box) in _mediaPaths)
        {
            if (!string.IsNullOrWhiteSpace(box.Text) && !File.Exists(box.Text.Trim()))
            {
                errors.Add($"{SlotLabel(slot)}: file not found — {box.Text.Trim()}");
            }
        }

        foreach (var (target, box) in _themePaths)
        {
            if (!string.IsNullOrWhiteSpace(box.Text) && !File.Exists(box.Text.Trim()))
            {
                errors.Add($"{target} view theme: file not found — {box.Text.Trim()}");
            }
        }

        return errors;
    }

    /// <summary>
    /// Combines ClientConfig.Validate on a fresh candidate with the file checks; Save is enabled
    /// only when all three error sets are empty, and the error label then clears.
    /// </summary>
    private void ValidateLive()
    {
        var isValid = BuildCandidate().Validate(out var errors);
        var mediaErrors = MediaPathErrors();
        var launchAppErrors = LaunchAppErrors();
        isValid = isValid && mediaErrors.Count == 0 && launchAppErrors.Count == 0;
        _save.Enabled = isValid;
        // Errors are shown in a fixed order: config rules, then media and theme paths, then app
        // paths.
        _errors.Text = isValid ? string.Empty : string.Join(Environment.NewLine, errors.Concat(mediaErrors).Concat(launchAppErrors));
    }

    /// <summary>
    /// A throwaway config built from the General-tab fields, so validation runs without touching
    /// _config; the two interval values are carried over unchanged because the form has no inputs
    /// for them.
    /// </summary>
    private ClientConfig BuildCandidate() => new()
    {
        HubUrl = _localUrl.Text.Trim(),
        OnlineHubUrl = string.IsNullOrWhiteSpace(_onlineUrl.Text) ? null : _onlineUrl.Text.Trim(),
        Mode = (string?)_mode.SelectedItem ?? "room",
        PreviewStart = (string?)_previewStart.SelectedItem ?? "scan",
        RoomCode = _roomCode.Text.Trim(),
        EventCode = _eventCode.Text.Trim(),
        StationName = string.IsNullOrWhiteSpace(_stationName.Text) ? null : _stationName.Text.Trim(),
        Fullscreen = _fullscreen.Checked,
        AutoUpdate = _autoUpdate.Checked,
        UpdateCheckIntervalMinutes = _config.UpdateCheckIntervalMinutes,
        FileSyncIntervalMinutes = _config.FileSyncIntervalMinutes,
    };

    /// <summary>
    /// Preview mode swaps the room code row for the station name and preview-start rows; room and
    /// signage modes show the room code and hide the other two.
    /// </summary>
    private void UpdateModeFields()
    {
        var mode = (string?)_mode.SelectedItem;
        var preview = mode == "preview";

        _roomCodeLabel.Visible = _roomCode.Visible = !preview;
        _stationNameLabel.Visible = _stationName.Visible = preview;
        _previewStartLabel.Visible = _previewStart.Visible = preview;
        // Only signage mode gets the blank-means-all-rooms hint; the other modes clear the
        // placeholder.
        _roomCode.PlaceholderText = mode == "signage" ? "optional — blank shows all rooms" : string.Empty;
        _stationName.PlaceholderText = "required — e.g. PREPRO-01";

        // Re-validates because which fields are required depends on the mode.
        ValidateLive();
    }

    /// <summary>
    /// Copies every field into the shared _config, validates it, writes it to _configPath, and only
    /// then closes with OK; a validation or write failure leaves the dialog open with the message
    /// shown.
    /// </summary>
    private void OnSave(object? sender, EventArgs e)
    {
        _config.HubUrl = _localUrl.Text.Trim();
        _config.OnlineHubUrl = string.IsNullOrWhiteSpace(_onlineUrl.Text) ? null : _onlineUrl.Text.Trim();
        _config.Mode = (string?)_mode.SelectedItem ?? "room";
        _config.PreviewStart = (string?)_previewStart.SelectedItem ?? "scan";
        // Splits on commas and drops blank entries, e.g. "A1, B2,,C3 " becomes ["A1","B2","C3"]:
        // RoomCode takes "A1" and RoomCodes the full list.
        var roomCodes = _roomCode.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        _config.RoomCode = roomCodes.FirstOrDefault() ?? string.Empty;
        // A single code leaves RoomCodes null and only RoomCode set; empty input gives RoomCode ""
        // and RoomCodes null.
        _config.RoomCodes = roomCodes.Count > 1 ? roomCodes : null;
        _config.EventCode = _eventCode.Text.Trim();
        _config.StationName = string.IsNullOrWhiteSpace(_stationName.Text) ? null : _stationName.Text.Trim();
        _config.Fullscreen = _fullscreen.Checked;
        _config.AutoUpdate = _autoUpdate.Checked;
        // Blank slots are omitted, keys are the slot enum names, and an all-blank grid stores null
        // rather than an empty dictionary.
        var mediaDefaults = _mediaPaths
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Text))
            .ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.Text.Trim());
        _config.StationMedia = mediaDefaults.Count > 0 ? mediaDefaults : null;

        var themeOverrides = _themePaths
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Text))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim());
        _config.StationThemes = themeOverrides.Count > 0 ? themeOverrides : null;

        var appOverrides = _launchAppPaths
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Text))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim());
        _config.LaunchApps = appOverrides.Count > 0 ? appOverrides : null;

        // Validation runs on the already updated _config, and failures are shown in the same label
        // as live validation errors.
        if (!_config.Validate(out var errors))
        {
            _errors.Text = string.Join(Environment.NewLine, errors);
            return;
        }

        // A write failure is shown instead of thrown, so the operator can fix the path or
        // permissions and press Save again.
        try
        {
            _config.Save(_configPath);
        }
        catch (Exception ex)
        {
            _errors.Text = $"Could not save configuration: {ex.Message}";
            return;
        }

        // Setting DialogResult before Close lets the caller of ShowDialog see OK and reload the
        // saved config.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Appends a label in column 0 and the control in column 1 of a new row, and returns the label
    /// so callers can toggle its visibility.
    /// </summary>
    private Label AddRow(TableLayoutPanel layout, string label, Control control)
    {
        var labelControl = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 9, 16, 0),
        };

        // Vertical margins keep row spacing consistent; the label's top margin of 9 lines it up
        // with the 4-pixel-padded control beside it.
        control.Margin = new Padding(0, 4, 0, 4);
        layout.Controls.Add(labelControl, 0, layout.RowCount);
        layout.Controls.Add(control, 1, layout.RowCount);

        // RowCount starts at zero for a new grid, so each call's row index is the number of rows
        // added before it.
        layout.RowCount++;

        return labelControl;
    }
}
