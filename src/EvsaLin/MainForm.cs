/*
 * Main window of a borderless Windows Forms softphone. It builds the tabbed UI (dialer, lines,
 * recents, audio, device), the activation and manual-SIP overlays and the in-call panel, and
 * connects them to the SIP, audio, API, caller-lookup and update services created in the
 * constructor. Startup runs from the Shown event: the stored config is loaded, then provisioning
 * is refreshed, a boot heartbeat is sent, SIP starts and pending remote commands are polled;
 * timers then repeat the heartbeat and provisioning work. SIP, audio and network events can arrive
 * off the UI thread and are marshalled through RunOnUi or BeginInvoke before they touch controls.
 * Nearly every method reads the shared state in _cfg, _sipOverride, _settings and the call flags,
 * and each StartSip writes any enabled override into _cfg.Account.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace EvsaLin;

public sealed class MainForm : Form
{
    /// <summary>
    /// Shown in the footer and on the device page.
    /// </summary>
    public const string AppVersion = "0.8.1";
    // ---- Services / state ----
    private readonly string _logPath;
    /// <summary>
    /// Each service receives Log, so its messages end up in the same timestamped file under the
    /// data folder.
    /// </summary>
    private readonly ApiClient _api;
    private readonly AudioService _audio;
    private readonly SipService _sip;
    private readonly CallTrustClient _callTrust;
    /// <summary>
    /// Per-user UI state: language, DND, chosen speaker and mic (id and name), app volume and mute,
    /// and the recent-calls list. Handlers save it right after each change, and it is saved again
    /// when the form closes.
    /// </summary>
    private readonly LocalSettings _settings;
    private readonly Updater _updater;
    /// <summary>
    /// Provisioned configuration. The code treats "_cfg is null or has no Account" as not
    /// activated, and that check gates dialing, heartbeats and SIP start. A provisioning refresh
    /// replaces the whole object.
    /// </summary>
    private AppConfig? _cfg;
    /// <summary>
    /// Local manual SIP settings. When Enabled, they are merged into _cfg.Account on each StartSip,
    /// and they switch off heartbeats, the provisioning timers and registration-failure
    /// reprovisioning.
    /// </summary>
    private SipOverride? _sipOverride;
    /// <summary>
    /// Per-user roaming folder that holds the device id, the stored config, the UI settings, the
    /// override and the log. The path properties below are recomputed on each access.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaLin");
    private string DevicePath => Path.Combine(_dataDir, "device.id");
    private string ConfigPath => Path.Combine(_dataDir, "config.dat");
    private string SettingsPath => Path.Combine(_dataDir, "ui.json");
    private string OverridePath => Path.Combine(_dataDir, "sip_override.dat");

    // ---- Shell controls ----
    private HeaderPanel _header = null!;
    private TabStrip _tabs = null!;
    private Panel _host = null!;
    private ToggleSwitch _dndSwitch = null!;
    /// <summary>
    /// The five tab pages share _host and are shown one at a time by ShowPage.
    /// </summary>
    private Panel _pageDialer = null!, _pageLines = null!, _pageRecents = null!, _pageAudio = null!, _pageDevice = null!;
    /// <summary>
    /// Overlays that exist only while shown. A non-null value means the screen is currently up, and
    /// HandleRegistrationFailureAsync and RebuildUi test for that.
    /// </summary>
    private Panel? _activation = null, _sipSettings = null, _callPanel = null;

    // ---- Dialer controls ----
    private TextBox _number = null!;
    private CardPanel _statusCard = null!;
    private PillButton _btnCall = null!;

    // ---- Lines / recents ----
    private Panel _linesList = null!, _recentsList = null!;

    // ---- Audio page ----
    private ComboBox _cbSpeaker = null!, _cbMic = null!;
    private SliderBar _volSpeaker = null!, _volMic = null!;
    private Label _lblSpeakerPct = null!, _lblMicPct = null!;
    private LevelMeter _meter = null!;
    private PillButton _btnSpkMute = null!;

    // ---- Device page ----
    private CardPanel _deviceCard = null!;
    /// <summary>
    /// Nullable because they are created inside BuildAudioPage, not with the form.
    /// </summary>
    private Label? _audioLockNote, _micMissingNote;
    /// <summary>
    /// Rows painted on the device card. RefreshDeviceInfo replaces the whole list rather than
    /// editing it, so the paint handler always sees a complete set.
    /// </summary>
    private List<KeyValuePair<string, string>> _deviceRows = new();

    // ---- Call panel ----
    private System.Windows.Forms.Timer? _heartbeatTimer, _provisionTimer, _updateTimer, _callTimer;
    private PillButton _btnAnswer = null!, _btnReject = null!, _btnEnd = null!, _btnCompleteTransfer = null!;
    private SliderBar _callVolume = null!;
    private ActionButton _btnMute = null!, _btnHold = null!;
    private Label _callWho = null!, _callState = null!;
    private Panel _callActions = null!, _callKeypad = null!, _callTransfer = null!;
    /// <summary>
    /// Set when an outgoing call is placed and reset on the first Connected event, so the shown
    /// duration counts talk time only.
    /// </summary>
    private DateTime _callStart;
    /// <summary>
    /// _incomingCall is true only while an unanswered call rings. _callWasIncoming keeps the
    /// direction for the recents entry. _callInProgress makes FinishCall record a call at most
    /// once.
    /// </summary>
    private bool _callConnected, _callMuted, _callHeld, _incomingCall, _callInProgress, _callWasIncoming;
    private System.Windows.Forms.Timer? _ringTimer;
    private string _callNumber = "";
    private string _callStatusText = "";
    /// <summary>
    /// Throttles meter repaints in OnMicLevel.
    /// </summary>
    private DateTime _lastMeterUpdate = DateTime.MinValue;
    /// <summary>
    /// Last registration-failure reprovision; HandleRegistrationFailureAsync allows at most one
    /// every 30 seconds.
    /// </summary>
    private DateTime _lastReprovision = DateTime.MinValue;
    /// <summary>
    /// Shared debounce clock for network-triggered SIP restarts. Availability changes also set it,
    /// so address events in the following 10 seconds are ignored.
    /// </summary>
    private DateTime _lastNetworkRestart = DateTime.MinValue;
    /// <summary>
    /// IP sent in the last heartbeat. While it is null, the first heartbeat can never report
    /// ip_change.
    /// </summary>
    private string? _lastReportedIp;
    /// <summary>
    /// Local IP at the last SIP start. An address-change event that reports the same IP does not
    /// restart SIP again.
    /// </summary>
    private string? _lastSipRestartIp;
    /// <summary>
    /// Registration state sent with the last heartbeat. RegistrationChanged sends a new heartbeat
    /// only when the live state differs from this.
    /// </summary>
    private bool _lastReportedRegistered;
    /// <summary>
    /// True while RefreshAudioDevices fills the combo boxes. The selection handlers then still save
    /// settings but do not restart SIP.
    /// </summary>
    private bool _refreshingAudio;

    // ---- Window dragging (borderless form) ----
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    // =================================================================
    public MainForm()
    {
        // The folder must exist before the settings are loaded, the log is appended or the device
        // id is written, all of which happen below.
        Directory.CreateDirectory(_dataDir);
        _logPath = Path.Combine(_dataDir, "garretix.log");

        // Services are created before any UI, because the page builders and header painting read
        // _sip and _audio directly.
        _api = new ApiClient(Log);
        _audio = new AudioService(Log);
        _sip = new SipService(Log);
        _callTrust = new CallTrustClient(Log);
        _settings = LocalSettings.Load(SettingsPath);
        // The language must be known before BuildShell, because labels are translated when they
        // are created rather than when they are painted.
        S.Hebrew = string.Equals(_settings.Language, "he", StringComparison.OrdinalIgnoreCase);
        // Loaded this early because LoadExistingAsync and ApplyTimers branch on whether an
        // override is enabled.
        LoadSipOverride();
        // Downloads go under local (not roaming) app data. UpdateWouldInterrupt lets the updater
        // hold off while a call exists, and the last argument is what it calls to exit the app.
        _updater = new Updater(
            new WindowsUpdateInstaller(Log),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvsaLin", "updates"),
            Log, UpdateWouldInterrupt,
            () => Application.Exit());
        // Update status is one of the device-page rows, so any updater change rebuilds them.
        _updater.Changed += RefreshDeviceInfo;

        Text = "GarreTix Softphone";
        // Falls back to a 1366x768 area when no primary screen is reported. The height is the
        // work-area height minus 24, capped at 800: a 768-pixel area gives 744, a 1080-pixel area
        // gives 800.
        var workArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
        ClientSize = new Size(420, Math.Min(800, workArea.Height - 24));
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        Font = Theme.F(9.75f);
        // Lets the form see key presses before the focused control does.
        KeyPreview = true;

        // The shell must come first: BuildPages adds into _host, and UpdateHeader writes to
        // _header and restyles _btnCall.
        BuildShell();
        BuildPages();
        UpdateHeader();

        // Applies the saved output device, volume and mute to this app before any call audio
        // starts.
        _audio.InitAppAudio(_settings.SpeakerId, _settings.AppVolume, _settings.AppMuted);
        _audio.MicLevel += OnMicLevel;
        _sip.DndEnabled = _settings.Dnd;
        // Runs on the UI thread. A heartbeat goes out only when registration flipped compared with
        // what was last reported. The two listed status strings start the reprovision path, which
        // throttles itself.
        _sip.RegistrationChanged += (registered, status) => RunOnUi(() =>
        {
            UpdateHeader();
            RefreshDeviceInfo();
            if (registered != _lastReportedRegistered)
                _ = SendHeartbeatAsync(registered ? "registered" : "unregistered");
            if (!registered && status is "Registration failed" or "Unregistered")
                _ = HandleRegistrationFailureAsync();
        });
        // Every SIP call transition is funnelled into HandleCallState on the UI thread.
        _sip.CallStateChanged += (state, info) => RunOnUi(() => HandleCallState(state, info));
        // BLF presence updates rebuild the lines list only while that page is visible; the device
        // page's BLF count is refreshed either way.
        _sip.BlfChanged += () => RunOnUi(() =>
        {
            if (_pageLines?.Visible == true) RefreshLines();
            RefreshDeviceInfo();
        });
        // NetworkChange raises its events on background threads, so both handlers are marshalled
        // before they touch the UI or SIP.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            RunOnUi(() => OnNetworkAvailabilityChanged(e.IsAvailable));
        NetworkChange.NetworkAddressChanged += (_, __) => RunOnUi(OnNetworkAddressChanged);

        // The three Shown handlers run in subscription order: shortcut check, then the update
        // timer, then the config load and SIP start.
        Shown += (_, __) => Shortcut.CreateOnFirstRun(_settings, Log);
        Shown += (_, __) => StartUpdateTimer();
        Shown += async (_, __) => await LoadExistingAsync();
        // Ringing, the caller popup, mic monitoring and every timer are stopped before SIP and
        // audio are disposed, so no tick or callback reaches a disposed service. Settings are
        // saved last.
        FormClosing += (_, __) =>
        {
            StopRing();
            CallerPopup.CloseCurrent();
            _audio.StopMicMonitor();
            _callTimer?.Stop(); _callTimer?.Dispose(); _callTimer = null;
            _heartbeatTimer?.Stop(); _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
            _provisionTimer?.Stop(); _provisionTimer?.Dispose(); _provisionTimer = null;
            _updateTimer?.Stop(); _updateTimer?.Dispose(); _updateTimer = null;
            _sip.Dispose(); _audio.Dispose(); _settings.Save();
        };
    }

    // ---------------------------------------------------------------- Shell

    private void BuildShell()
    {
        // Dragging anywhere on the header moves the window.
        _header = new HeaderPanel { Dock = DockStyle.Top };
        _header.MouseDown += DragWindow;
        // Draws the DND caption beside the toggle switch. It is skipped while the activation
        // overlay hides that switch.
        _header.Paint += (_, e) =>
        {
            if (_activation != null) return; // activation screen keeps its own plain look
            using var small = Theme.Semi(8.5f);
            // Offsets are authored for 96 DPI and scaled. At 144 DPI the 110-pixel top becomes
            // 165.
            var dndLabelBounds = new Rectangle(0, ScaleForDpi(110), _header.Width - ScaleForDpi(78), ScaleForDpi(20));
            // In right-to-left mode the caption sits right of the switch, which moves to the left
            // edge.
            if (S.Rtl) dndLabelBounds = new Rectangle(ScaleForDpi(78), ScaleForDpi(110), _header.Width - ScaleForDpi(90), ScaleForDpi(20));
            TextRenderer.DrawText(e.Graphics, S.T("DO NOT DIST."), small, dndLabelBounds,
                Color.FromArgb(225, 255, 255, 255), S.Trailing(TextFormatFlags.VerticalCenter));
        };
        // Direction is read once, and each header child's position is mirrored for right-to-left.
        // For example, close sits at x 12 instead of 378.
        bool rtl0 = S.Rtl;
        var btnClose = new ChromeButton { Text = "✕", Tag = new HeaderChild(new Point(rtl0 ? 12 : 378, 10), new Size(30, 26)) };
        btnClose.Click += (_, __) => Close();
        var btnMin = new ChromeButton { Text = "−", Tag = new HeaderChild(new Point(rtl0 ? 46 : 344, 10), new Size(30, 26)) };
        btnMin.Click += (_, __) => WindowState = FormWindowState.Minimized;

        // Language switch (English / Hebrew)
        var btnLang = new ChromeButton { Text = S.Hebrew ? "EN" : "עב", Tag = new HeaderChild(new Point(rtl0 ? 84 : 306, 10), new Size(34, 26)), Font = Theme.Semi(9f) };
        // Flips and saves the language. The rebuild is posted with BeginInvoke so this click
        // handler returns before RebuildUi disposes the button it belongs to.
        btnLang.Click += (_, __) =>
        {
            _settings.Language = S.Hebrew ? "en" : "he";
            _settings.Save();
            S.Hebrew = _settings.Language == "he";
            Log("UI language: " + _settings.Language);
            BeginInvoke(new Action(RebuildUi));
        };

        // Do-not-disturb switch
        _dndSwitch = new ToggleSwitch { Tag = new HeaderChild(new Point(rtl0 ? 24 : 350, 112), new Size(46, 24)) };
        _dndSwitch.OnColor = Theme.Amber;
        _dndSwitch.Checked = _settings.Dnd;
        // Persists DND, passes it to SIP and repaints the header, whose status gives DND priority
        // over registration.
        _dndSwitch.Toggled += (_, __) =>
        {
            _settings.Dnd = _dndSwitch.Checked; _settings.Save();
            _sip.DndEnabled = _settings.Dnd;
            Log("DND " + (_settings.Dnd ? "enabled" : "disabled"));
            UpdateHeader();
        };

        _header.Controls.Add(btnClose);
        _header.Controls.Add(btnMin);
        _header.Controls.Add(btnLang);
        _header.Controls.Add(_dndSwitch);

        // Tab order fixes the page indexes that ShowPage uses: 0 dialer, 1 lines, 2 recents, 3
        // audio, 4 device.
        _tabs = new TabStrip { Dock = DockStyle.Top, Height = 46, Items = new[] { S.T("Dialer"), S.T("Lines"), S.T("Recents"), S.T("Audio"), S.T("Device") } };
        _tabs.SelectedChanged += (_, __) => ShowPage(_tabs.SelectedIndex);

        _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var footer = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, Text = "GarreTix Softphone " + AppVersion + "   •   www.vendor.example",
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg,
            Font = Theme.F(8f)
        };

        // WinForms docks controls from the last added to the first. Header, tabs and footer
        // therefore claim their edges first, and the Fill host takes the rest. Changing the add
        // order changes the layout.
        Controls.Add(_host);
        Controls.Add(footer);
        Controls.Add(_tabs);
        Controls.Add(_header);
    }

    /// <summary>Rebuild the whole UI in place (used when switching language), preserving
    /// the current view — and keeping an in-progress call visible.</summary>
    private void RebuildUi()
    {
        try
        {
            _audio.StopMicMonitor();
            // Read before anything is disposed, so an active call can be redrawn afterwards.
            bool inCall = _callPanel != null || _callInProgress;
            // The old call timer ticks against controls that are about to be disposed.
            _callTimer?.Stop(); _callTimer?.Dispose(); _callTimer = null;

            // Removes and disposes every top-level control, overlays included.
            while (Controls.Count > 0)
            {
                var c = Controls[0];
                Controls.RemoveAt(0);
                c.Dispose();
            }
            // The overlays were disposed above; clearing the references keeps the "non-null means
            // shown" checks true.
            _activation = null; _sipSettings = null; _callPanel = null;
            // Later null checks on these buttons must not reach the disposed instances.
            _btnAnswer = _btnReject = _btnEnd = _btnCompleteTransfer = null; _btnMute = _btnHold = null;

            BuildShell();
            BuildPages();
            UpdateHeader();
            RefreshDeviceInfo();

            // Not activated: the activation screen comes back. In a call: BuildCallPanel redraws
            // the panel from the preserved number, status text and mute and hold flags.
            if (_cfg?.Account == null) ShowActivation();
            else if (inCall) BuildCallPanel(); // rebuilds over the host, above the tab pages
        }
        catch (Exception ex) { Log("UI rebuild failed: " + ex); }
    }

    /// <summary>
    /// Only the left button starts a move. Releasing capture first lets the message that follows
    /// hand the drag to the system window-move loop, as a title-bar drag would.
    /// </summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }

    /// <summary>
    /// A borderless form has no frame, so a one-pixel outline is drawn around the client area.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var pen = new Pen(Color.FromArgb(206, 216, 228)))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    // ---------------------------------------------------------------- Pages

    private void BuildPages()
    {
        // Each builder also assigns the fields its page's refresh methods use later.
        _pageDialer = BuildDialerPage();
        _pageLines = BuildLinesPage();
        _pageRecents = BuildRecentsPage();
        _pageAudio = BuildAudioPage();
        _pageDevice = BuildDevicePage();

        _host.Controls.Add(_pageDialer);
        _host.Controls.Add(_pageLines);
        _host.Controls.Add(_pageRecents);
        _host.Controls.Add(_pageAudio);
        _host.Controls.Add(_pageDevice);
        // Starts on the dialer, which also stops any mic monitor.
        ShowPage(0);
    }

    /// <summary>
    /// Exactly one page is visible. Lines, recents, audio and device reload their content each time
    /// they are shown. The mic monitor runs only while the audio page is open.
    /// </summary>
    private void ShowPage(int index)
    {
        _pageDialer.Visible = index == 0;
        _pageLines.Visible = index == 1;
        _pageRecents.Visible = index == 2;
        _pageAudio.Visible = index == 3;
        _pageDevice.Visible = index == 4;
        if (index == 1) RefreshLines();
        if (index == 2) RefreshRecents();
        if (index == 3) { RefreshAudioDevices(); _audio.StartMicMonitor(_settings.MicId); }
        else _audio.StopMicMonitor();
        if (index == 4) RefreshDeviceInfo();
    }

    /// <summary>
    /// Pages start hidden; ShowPage decides which one appears.
    /// </summary>
    private static Panel NewPage() => new() { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, AutoScroll = true };

    // ------------------------------------------------------------- Dialer

    private Panel BuildDialerPage()
    {
        var page = NewPage();

        // Status strip at the top of the dialer. It paints connection state and doubles as a retry
        // or re-activate button.
        _statusCard = new CardPanel { Location = new Point(24, 8), Size = new Size(374, 48), Radius = 12, Shadow = false, Cursor = Cursors.Hand };
        _statusCard.Paint += (_, e) => PaintConnectionStrip(e.Graphics);
        _statusCard.Click += (_, __) =>
        {
            // Does nothing until the phone is activated.
            if (_cfg?.Account == null) return;
            if (_sip.IsRegistered)
            {
                // Registered and healthy — the bar doubles as a manual refresh.
                Log("Manual re-registration requested");
                StartSip();
                _statusCard.Invalidate();
                return;
            }
            // Not registered: Yes restarts SIP, No deletes the stored config and returns to
            // activation, and Cancel does nothing.
            var answer = MessageBox.Show(this,
                S.T("The phone is not connected to GarreTix") + " (" + S.T(_sip.RegistrationStatus) + ")." + Environment.NewLine + Environment.NewLine +
                S.T("Yes  —  try to connect again") + Environment.NewLine +
                S.T("No   —  enter a new activation code"),
                "GarreTix Softphone", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                Log("Manual re-registration requested");
                StartSip();
                _statusCard.Invalidate();
            }
            else if (answer == DialogResult.No)
            {
                SignOutToActivation();
            }
        };

        // Number display card
        var display = new CardPanel { Location = new Point(24, 64), Size = new Size(374, 64), Radius = 14 };
        _number = new TextBox
        {
            Location = new Point(18, 16), Size = new Size(292, 34), BorderStyle = BorderStyle.None,
            Font = Theme.Semi(19f), RightToLeft = RightToLeft.No, TextAlign = HorizontalAlignment.Center,
            BackColor = Theme.Card, ForeColor = Theme.Ink
        };
        _number.KeyDown += (_, e) =>
        {
            // Enter dials what is typed. Suppressing the key stops the single-line box from
            // beeping.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; StartCall(_number.Text.Trim()); }
        };
        var btnBackspace = new PillButton
        {
            Location = new Point(316, 15), Size = new Size(42, 34), Text = "←", Radius = 11,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Muted,
            BorderColor = Theme.Line, Font = Theme.F(12f)
        };
        // Deletes the last character and keeps the caret at the end.
        btnBackspace.Click += (_, __) =>
        {
            if (_number.Text.Length > 0)
                _number.Text = _number.Text.Substring(0, _number.Text.Length - 1);
            _number.SelectionStart = _number.Text.Length;
        };
        display.Controls.Add(_number);
        display.Controls.Add(btnBackspace);

        // Dialpad
        var pad = BuildDialpad(digit =>
        {
            _number.Text += digit;
            _number.SelectionStart = _number.Text.Length;
        });
        pad.Location = new Point(42, 140);
        pad.Size = new Size(336, 300);

        // CALL button
        _btnCall = new PillButton
        {
            Location = new Point(42, 452), Size = new Size(336, 56), Text = S.T("CALL"), Radius = 26,
            Fill = Theme.Green, Hover = Color.FromArgb(20, 148, 103), Font = Theme.Semi(13f)
        };
        // The button is greyed when not registered but still clickable; StartCall then asks for
        // confirmation.
        _btnCall.Click += (_, __) => StartCall(_number.Text.Trim());

        page.Controls.Add(_statusCard);
        page.Controls.Add(display);
        page.Controls.Add(pad);
        page.Controls.Add(_btnCall);
        return page;
    }

    /// <summary>
    /// Picks a dot colour and headline in priority order: not activated, DND, registered, then a
    /// red disconnected state with ConnectionStatusText's reason.
    /// </summary>
    private void PaintConnectionStrip(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool activated = _cfg?.Account != null;
        bool reg = _sip.IsRegistered;

        Color dot; string main;
        if (!activated) { dot = Theme.Muted; main = S.T("Not activated"); }
        else if (_settings.Dnd) { dot = Theme.Amber; main = S.T("Do not disturb"); }
        else if (reg) { dot = Theme.Green; main = S.T("Connected"); }
        else { dot = Theme.Red; main = ConnectionStatusText(); }

        // The extension falls back to the username, then to "-". The server is always shown beside
        // it once activated.
        string sub = activated
            ? S.T("Ext ") + (_cfg!.Account!.Extension ?? _cfg.Account.Username ?? "-") + "   •   " + _cfg.Account.Server
            : S.T("Enter your 6-digit activation code");

        bool rtl = S.Rtl;
        // The dot moves to the right edge in right-to-left mode: 374 - 38 = 336.
        int x0 = rtl ? _statusCard.Width - 38 : 14;
        using (var halo = new SolidBrush(Color.FromArgb(38, dot))) g.FillEllipse(halo, x0, 14, 20, 20);
        using (var b = new SolidBrush(dot)) g.FillEllipse(b, x0 + 5, 19, 10, 10);
        using var f1 = Theme.Semi(11f);
        using var f2 = Theme.F(8.5f);

        var rMain = rtl ? new Rectangle(70, 6, 250, 20) : new Rectangle(44, 6, 230, 20);
        var rSub = rtl ? new Rectangle(70, 25, 250, 16) : new Rectangle(44, 25, 250, 16);
        TextRenderer.DrawText(g, main, f1, rMain, Theme.Ink, S.Leading(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, sub, f2, rSub, Theme.Muted, S.LeadingLatin(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);

        // Explicit call to action when not registered.
        if (activated && !reg)
        {
            using var act = Theme.Semi(8.5f);
            var rAct = rtl ? new Rectangle(12, 0, 82, 44) : new Rectangle(280, 0, 82, 44);
            TextRenderer.DrawText(g, S.T("RETRY"), act, rAct, Theme.Blue, S.Trailing(TextFormatFlags.VerticalCenter));
        }
    }

    /// <summary>
    /// Only the look and label change. StartCall itself handles the not-registered case.
    /// </summary>
    private void UpdateCallButton()
    {
        if (_btnCall == null) return;
        // Ready means registered and activated.
        bool ready = _sip.IsRegistered && _cfg?.Account != null;
        _btnCall.Fill = ready ? Theme.Green : Color.FromArgb(150, 160, 172);
        _btnCall.Hover = ready ? Color.FromArgb(20, 148, 103) : Color.FromArgb(134, 145, 158);
        _btnCall.Text = ready ? S.T("CALL") : S.T("CALL") + "  (" + S.T("not registered") + ")";
        _btnCall.Invalidate();
    }

    /// <summary>
    /// Builds a 3x4 keypad. Key i goes to column i % 3 and row i / 3, so i = 10 ("0") lands in
    /// column 1, row 3.
    /// </summary>
    private static TableLayoutPanel BuildDialpad(Action<string> onDigit)
    {
        var table = new TableLayoutPanel { ColumnCount = 3, RowCount = 4, BackColor = Theme.Bg };
        table.ColumnStyles.Clear(); table.RowStyles.Clear();
        for (int c = 0; c < 3; c++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        for (int r = 0; r < 4; r++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

        // The second column is only the small caption drawn under each digit.
        string[,] keys = {
            {"1",""},{"2","ABC"},{"3","DEF"},
            {"4","GHI"},{"5","JKL"},{"6","MNO"},
            {"7","PQRS"},{"8","TUV"},{"9","WXYZ"},
            {"*",""},{"0","+"},{"#",""}
        };
        for (int i = 0; i < 12; i++)
        {
            // A per-iteration copy, so each key's click closure sends its own digit.
            string digit = keys[i, 0];
            var key = new DialKey { Digit = digit, Letters = keys[i, 1], Dock = DockStyle.Fill, Margin = new Padding(6) };
            key.Click += (_, __) => onDigit(digit);
            table.Controls.Add(key, i % 3, i / 3);
        }
        return table;
    }

    // -------------------------------------------------------------- Lines

    private Panel BuildLinesPage()
    {
        var page = NewPage();
        _linesList = new Panel { Location = new Point(18, 12), Size = new Size(384, 545), BackColor = Theme.Bg, AutoScroll = true };
        page.Controls.Add(_linesList);
        return page;
    }

    /// <summary>
    /// Rebuilds the whole list on each call: BLF tiles first, then speed dial, with y tracking the
    /// next free vertical position.
    /// </summary>
    private void RefreshLines()
    {
        if (_linesList == null) return;
        _linesList.Controls.Clear();
        var tel = _cfg?.Telephony;
        var feat = _cfg?.Features;
        int y = 0;

        // BLF — live presence tiles.
        var blf = _sip.BlfLines;
        // BLF is shown when lines exist and either no feature flags were provisioned or BLF is
        // enabled.
        bool showBlf = blf.Count > 0 && (feat == null || feat.Blf);
        if (showBlf)
        {
            _linesList.Controls.Add(SmallLabel("MONITORED EXTENSIONS", 6, y)); y += 24;
            // Two columns, 186 pixels apart, rows 70 pixels high.
            const int colW = 186, rowH = 70;
            for (int i = 0; i < blf.Count; i++)
            {
                var line = blf[i];
                int col = i % 2, row = i / 2;
                var card = new CardPanel { Location = new Point(col * colW, y + row * rowH), Size = new Size(180, 64), Radius = 12, Shadow = false, Cursor = Cursors.Hand };
                card.Paint += (_, e) => PaintBlfCard(e.Graphics, card, line);
                // A tap goes through UseLine, which transfers during a call and dials otherwise.
                card.Click += (_, __) => UseLine(line.Extension);
                _linesList.Controls.Add(card);
            }
            // Rounds the row count up. Five lines take 3 rows, so y advances by 3 * 70 + 10 = 220.
            y += ((blf.Count + 1) / 2) * rowH + 10;
        }

        var speed = tel?.SpeedDial;
        // Same gating as BLF: shown unless flags exist and turn speed dial off.
        bool showSpeed = speed != null && speed.Length > 0 && (feat == null || feat.SpeedDial);
        if (showSpeed)
        {
            _linesList.Controls.Add(SmallLabel("SPEED DIAL", 6, y)); y += 24;
            foreach (var entry in speed!)
            {
                // Entries with no number are skipped entirely, so they take no vertical space.
                if (string.IsNullOrWhiteSpace(entry.Number)) continue;
                var item = entry;
                var card = new CardPanel { Location = new Point(0, y), Size = new Size(366, 58), Radius = 12, Shadow = false, Cursor = Cursors.Hand };
                card.Paint += (_, e) =>
                {
                    using var f1 = Theme.Semi(12f); using var f2 = Theme.F(8.5f);
                    // Falls back to the number when there is no label.
                    string title = string.IsNullOrWhiteSpace(item.Label) ? item.Number : item.Label;
                    TextRenderer.DrawText(e.Graphics, title, f1, new Rectangle(18, 9, 250, 22), Theme.Ink, S.Leading(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(e.Graphics, item.Number, f2, new Rectangle(18, 30, 250, 18), Theme.Muted, S.LeadingLatin(TextFormatFlags.VerticalCenter));
                };
                card.Click += (_, __) => UseLine(item.Number);
                _linesList.Controls.Add(card);
                y += 64;
            }
        }

        // Neither section was drawn, so only the placeholder appears and the usage hint is left
        // out.
        if (!showBlf && !showSpeed)
        {
            _linesList.Controls.Add(new Label
            {
                Location = new Point(0, 60), Size = new Size(366, 24), Text = S.T("No lines configured"),
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(10f)
            });
            return;
        }
        _linesList.Controls.Add(new Label
        {
            Location = new Point(0, y + 6), Size = new Size(366, 20),
            Text = S.T("Tap to dial  •  during a call, tap to transfer"), TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(8f)
        });
    }

    /// <summary>
    /// Unknown states get a muted dot and a dash.
    /// </summary>
    private static void PaintBlfCard(Graphics g, CardPanel card, BlfLine line)
    {
        Color dot = line.State switch { BlfState.Busy => Theme.Red, BlfState.Ringing => Theme.Amber, BlfState.Idle => Theme.Green, _ => Theme.Muted };
        string state = line.State switch { BlfState.Busy => S.T("Busy"), BlfState.Ringing => S.T("Ringing"), BlfState.Idle => S.T("Idle"), _ => "—" };
        bool rtl = S.Rtl;
        int dx = rtl ? card.Width - 28 : 14;
        using (var halo = new SolidBrush(Color.FromArgb(40, dot))) g.FillEllipse(halo, dx - 4, 18, 18, 18);
        using (var b = new SolidBrush(dot)) g.FillEllipse(b, dx, 22, 10, 10);
        var rName = rtl ? new Rectangle(14, 10, 120, 20) : new Rectangle(36, 10, 130, 20);
        var rMeta = rtl ? new Rectangle(14, 30, 120, 18) : new Rectangle(36, 30, 130, 18);
        using var f1 = Theme.Semi(10.5f);
        using var f2 = Theme.F(8f);
        TextRenderer.DrawText(g, line.Label, f1, rName, Theme.Ink, S.Leading(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, line.Extension + "  •  " + state, f2, rMeta, Theme.Muted, S.LeadingLatin(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// async void because it is called from click handlers; awaited errors are not caught here.
    /// </summary>
    private async void UseLine(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return;
        // With a call up, a line tap blind-transfers it. The panel is closed only when the
        // transfer succeeds; on failure the call stays as it was.
        if (_sip.IsCallActive)
        {
            // During a call, a line tap is a transfer.
            Log("LINE transfer to " + number);
            if (await _sip.BlindTransferAsync(number)) FinishCall("Transferred to " + number);
            return;
        }
        StartCall(number);
    }

    /// <summary>
    /// Recent-calls page: a scrolling list plus a button that empties the saved history.
    /// </summary>
    private Panel BuildRecentsPage()
    {
        var page = NewPage();
        var title = new Label
        {
            Location = new Point(26, 14), Size = new Size(370, 22), Text = S.T("RECENT CALLS"), ForeColor = Theme.Muted,
            BackColor = Theme.Bg, Font = Theme.Semi(8.5f)
        };
        _recentsList = new Panel { Location = new Point(20, 40), Size = new Size(382, 470), BackColor = Theme.Bg, AutoScroll = true };
        var clear = new PillButton
        {
            Location = new Point(140, 518), Size = new Size(140, 34), Text = S.T("CLEAR LIST"), Radius = 15,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Muted, BorderColor = Theme.Line,
            Font = Theme.Semi(9f)
        };
        // Clearing saves at once and redraws the empty state.
        clear.Click += (_, __) => { _settings.Recents.Clear(); _settings.Save(); RefreshRecents(); };

        page.Controls.Add(title);
        page.Controls.Add(_recentsList);
        page.Controls.Add(clear);
        return page;
    }

    /// <summary>
    /// Rebuilt from _settings.Recents on every call. Rows stack 64 pixels apart, each with its own
    /// call-back button.
    /// </summary>
    private void RefreshRecents()
    {
        _recentsList.Controls.Clear();
        if (_settings.Recents.Count == 0)
        {
            _recentsList.Controls.Add(new Label
            {
                Location = new Point(0, 60), Size = new Size(376, 24), Text = S.T("No calls yet"),
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(10f)
            });
            return;
        }
        int y = 0;
        foreach (var entry in _settings.Recents)
        {
            // A per-iteration copy captured by the paint and click closures.
            var item = entry;
            var row = new CardPanel { Location = new Point(4, y), Size = new Size(360, 58), Radius = 12, Shadow = false };
            row.Paint += (s, e) =>
            {
                var g = e.Graphics;
                using var f1 = Theme.Semi(12f); using var f2 = Theme.F(8.5f);
                bool rtl = S.Rtl;
                var rNum = rtl ? new Rectangle(84, 9, 230, 22) : new Rectangle(48, 9, 230, 22);
                var rMeta = rtl ? new Rectangle(84, 30, 230, 18) : new Rectangle(48, 30, 230, 18);
                TextRenderer.DrawText(g, item.Number, f1, rNum, Theme.Ink, S.LeadingLatin(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
                // Date and time, plus a duration only when above zero. 75 seconds shows "1:15",
                // 3700 shows "1:01:40", and unanswered calls show no duration.
                string meta = item.When.ToString("dd/MM HH:mm") + (item.Seconds > 0 ? "  •  " + TimeSpan.FromSeconds(item.Seconds).ToString(item.Seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : "");
                TextRenderer.DrawText(g, meta, f2, rMeta, Theme.Muted, S.LeadingLatin(TextFormatFlags.VerticalCenter));
                var dot = rtl ? new Rectangle(326, 20, 18, 18) : new Rectangle(16, 20, 18, 18);
                // "in" is blue; any other direction is drawn green.
                using var b = new SolidBrush(item.Direction == "in" ? Theme.Blue : Theme.Green);
                g.FillEllipse(b, dot);
            };
            var btn = new PillButton
            {
                Location = new Point(S.Rtl ? 14 : 288, 12), Size = new Size(58, 32), Text = S.T("CALL"), Radius = 14,
                Fill = Theme.Green, Hover = Color.FromArgb(20, 148, 103), Font = Theme.Semi(8.5f)
            };
            btn.Click += (_, __) => StartCall(item.Number);
            row.Controls.Add(btn);
            _recentsList.Controls.Add(row);
            y += 64;
        }
    }

    // -------------------------------------------------------------- Audio

    private Panel BuildAudioPage()
    {
        // Audio page: speaker and microphone cards, a live mic meter and a codec summary, plus
        // notes shown when audio is locked or no mic exists.
        var page = NewPage();

        // Speaker card
        var spkCard = new CardPanel { Location = new Point(22, 14), Size = new Size(378, 196), Radius = 14 };
        spkCard.Controls.Add(SectionLabel("SPEAKER", 16, 14));
        _cbSpeaker = NewCombo(16, 38, 342);
        // Saves both id and name. StartSip maps the name to a wave-out index, so SIP restarts to
        // use the new device, except during a call or while the page is only reselecting the saved
        // one.
        _cbSpeaker.SelectedIndexChanged += (_, __) =>
        {
            if (_cbSpeaker.SelectedItem is not AudioDeviceItem item) return;
            _settings.SpeakerId = item.Id; _settings.SpeakerName = item.Name; _settings.Save();
            if (!_sip.IsCallActive && !_refreshingAudio) StartSip(); // not when the page only reselects it
            // Move this app's audio to the chosen output device.
            _audio.ApplyAppAudio(item.Id);
            UpdateSpeakerMuteButton();
        };
        spkCard.Controls.Add(_cbSpeaker);
        spkCard.Controls.Add(SmallLabel("App volume (this app only)", 16, 76));
        _volSpeaker = new SliderBar { Location = new Point(14, 96), Size = new Size(292, 28), Accent = Theme.Blue };
        _lblSpeakerPct = ValueLabel(312, 98);
        // Saved and applied on every value change, so the call-panel slider starts from the same
        // level.
        _volSpeaker.ValueChanged += (_, __) =>
        {
            _lblSpeakerPct.Text = _volSpeaker.Value + "%";
            _settings.AppVolume = _volSpeaker.Value; _settings.Save();
            _audio.SetAppVolume(_settings.SpeakerId, _volSpeaker.Value);
        };
        spkCard.Controls.Add(_volSpeaker); spkCard.Controls.Add(_lblSpeakerPct);
        var btnTone = new PillButton
        {
            Location = new Point(16, 136), Size = new Size(180, 42), Text = S.T("TEST SPEAKER"), Radius = 18,
            Fill = Theme.Blue, Hover = Theme.Teal, Font = Theme.Semi(9.5f)
        };
        // Also used as the ring sound by StartRing.
        btnTone.Click += (_, __) => { _audio.PlayTestTone(_settings.SpeakerId); Log("AUDIO test tone played"); };
        _btnSpkMute = new PillButton
        {
            Location = new Point(206, 136), Size = new Size(152, 42), Text = S.T("MUTE"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line,
            Font = Theme.Semi(9.5f)
        };
        // Toggles from the audio service's live mute state rather than the saved flag, then saves
        // the result.
        _btnSpkMute.Click += (_, __) =>
        {
            _settings.AppMuted = !_audio.AppMuted; _settings.Save();
            _audio.SetAppMute(_settings.SpeakerId, _settings.AppMuted);
            UpdateSpeakerMuteButton();
        };
        spkCard.Controls.Add(btnTone); spkCard.Controls.Add(_btnSpkMute);

        // Mic card
        var micCard = new CardPanel { Location = new Point(22, 222), Size = new Size(378, 206), Radius = 14 };
        micCard.Controls.Add(SectionLabel("MICROPHONE", 16, 14));
        _cbMic = NewCombo(16, 38, 342);
        // Like the speaker handler: saves the device and restarts SIP when allowed. It also
        // reloads the slider from the device's own level and restarts the monitor on the new mic
        // if the page is visible.
        _cbMic.SelectedIndexChanged += (_, __) =>
        {
            if (_cbMic.SelectedItem is not AudioDeviceItem item) return;
            _settings.MicId = item.Id; _settings.MicName = item.Name; _settings.Save();
            if (!_sip.IsCallActive && !_refreshingAudio) StartSip();
            _volMic.Value = _audio.GetMicVolume(item.Id);
            if (_pageAudio?.Visible == true) _audio.StartMicMonitor(item.Id);
        };
        micCard.Controls.Add(_cbMic);
        micCard.Controls.Add(SmallLabel("Windows microphone level", 16, 76));
        _volMic = new SliderBar { Location = new Point(14, 96), Size = new Size(292, 28), Accent = Theme.Teal };
        _lblMicPct = ValueLabel(312, 98);
        // Sets the device's level in Windows rather than a saved app setting; RefreshAudioDevices
        // reads it back from the device each time.
        _volMic.ValueChanged += (_, __) =>
        {
            _lblMicPct.Text = _volMic.Value + "%";
            _audio.SetMicVolume(_settings.MicId, _volMic.Value);
        };
        micCard.Controls.Add(_volMic); micCard.Controls.Add(_lblMicPct);
        _meter = new LevelMeter { Location = new Point(16, 140), Size = new Size(342, 14) };
        micCard.Controls.Add(_meter);
        // The two notes are children of the page, not the mic card; RefreshAudioDevices toggles
        // them.
        _audioLockNote = new Label { Location = new Point(22, 520), Size = new Size(378, 20), Text = S.T("Audio settings are managed remotely by GarreTix"), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Amber, BackColor = Theme.Bg, Font = Theme.Semi(8.5f), Visible = false };
        _micMissingNote = new Label { Location = new Point(22, 545), Size = new Size(378, 32), Text = S.T("No microphone detected — connect one to make calls"), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Amber, BackColor = Theme.Bg, Font = Theme.Semi(8.5f), Visible = false };
        micCard.Controls.Add(SmallLabel("Speak now — the bar should react", 16, 162));

        // Codec info
        var codecCard = new CardPanel { Location = new Point(22, 440), Size = new Size(378, 74), Radius = 14 };
        // Lists the provisioned codecs, or a placeholder when none are configured.
        codecCard.Paint += (s, e) =>
        {
            using var f1 = Theme.Semi(9f); using var f2 = Theme.F(8.5f);
            TextRenderer.DrawText(e.Graphics, S.T("Windows Core Audio (WASAPI)"), f1, new Rectangle(16, 12, 340, 20), Theme.Ink, TextFormatFlags.VerticalCenter);
            string codecs = _cfg?.Audio?.Codecs is { Length: > 0 } ? string.Join(", ", _cfg.Audio.Codecs) : S.T("provisioned on activation");
            TextRenderer.DrawText(e.Graphics, S.T("Negotiated codecs: ") + codecs, f2, new Rectangle(16, 36, 340, 20), Theme.Muted, TextFormatFlags.VerticalCenter);
        };

        page.Controls.Add(spkCard);
        page.Controls.Add(micCard);
        page.Controls.Add(codecCard);
        page.Controls.Add(_audioLockNote);
        page.Controls.Add(_micMissingNote);
        return page;
    }

    /// <summary>
    /// Reads mute from the audio service for the saved speaker, so the button matches the device
    /// even when the change came from elsewhere.
    /// </summary>
    private void UpdateSpeakerMuteButton()
    {
        bool muted = _audio.GetMute(_settings.SpeakerId);
        _btnSpkMute.Text = muted ? "UNMUTE" : "MUTE";
        _btnSpkMute.TextColor = muted ? Color.White : Theme.Ink;
        _btnSpkMute.Fill = muted ? Theme.Red : Theme.Card;
        _btnSpkMute.Hover = muted ? Color.FromArgb(208, 62, 67) : Color.FromArgb(240, 245, 251);
        _btnSpkMute.Invalidate();
    }

    /// <summary>
    /// Reloads both device lists, reselects the saved devices and syncs the sliders. The flag stops
    /// the resulting selection events from restarting SIP, and finally clears it even if
    /// enumeration throws.
    /// </summary>
    private void RefreshAudioDevices()
    {
        try
        {
            _refreshingAudio = true;
            _cbSpeaker.Items.Clear();
            foreach (var d in _audio.Speakers()) _cbSpeaker.Items.Add(d);
            SelectDevice(_cbSpeaker, _settings.SpeakerId);

            _cbMic.Items.Clear();
            foreach (var d in _audio.Microphones()) _cbMic.Items.Add(d);
            SelectDevice(_cbMic, _settings.MicId);

            _volSpeaker.Value = _settings.AppVolume; _lblSpeakerPct.Text = _volSpeaker.Value + "%";
            _volMic.Value = _audio.GetMicVolume(_settings.MicId); _lblMicPct.Text = _volMic.Value + "%";
            UpdateSpeakerMuteButton();

            // Audio controls stay enabled unless the config has a UI section that turns them off.
            bool allowed = _cfg?.Ui == null || _cfg.Ui.AllowAudioSettings;
            _cbSpeaker.Enabled = allowed; _cbMic.Enabled = allowed;
            _volSpeaker.Enabled = allowed; _volMic.Enabled = allowed;
            _audioLockNote!.Visible = !allowed;
            // Warns when enumeration found no microphones.
            _micMissingNote!.Visible = _cbMic.Items.Count == 0;
        }
        catch (Exception ex) { Log("AUDIO refresh failed: " + ex.Message); }
        finally { _refreshingAudio = false; }
    }

    /// <summary>
    /// Selects the item whose Id matches. If none matches, the first item is selected, and the
    /// combo's change handler then saves that device as the new choice. An empty list keeps no
    /// selection.
    /// </summary>
    private static void SelectDevice(ComboBox combo, string? id)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is AudioDeviceItem item && item.Id == id) { combo.SelectedIndex = i; return; }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Mic level callbacks are throttled to one every 60 ms, about 16 meter updates a second. The
    /// timestamp is taken before marshalling, so skipped levels are simply dropped.
    /// </summary>
    private void OnMicLevel(float level)
    {
        if ((DateTime.UtcNow - _lastMeterUpdate).TotalMilliseconds < 60) return;
        _lastMeterUpdate = DateTime.UtcNow;
        // Re-checks disposal on the UI thread because the form may close between the post and its
        // run; post failures during teardown are ignored.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (!IsDisposed) _meter.Level = level; })); }
        catch { }
    }

    // Whether any network adapter is up; assumes it is when the check itself fails.
    private static bool NetworkAvailable
    {
        get { try { return NetworkInterface.GetIsNetworkAvailable(); } catch { return true; } }
    }

    /// <summary>
    /// The reason shown when not registered: a missing network wins over the SIP status text.
    /// </summary>
    private string ConnectionStatusText()
    {
        if (_sip.IsRegistered) return S.T("Connected");
        if (!NetworkAvailable) return S.T("No internet connection");
        return S.T(_sip.RegistrationStatus);
    }

    /// <summary>
    /// Clock is stamped so the address-change burst that follows reconnection does not restart SIP
    /// a second time within 10 seconds.
    /// </summary>
    private void OnNetworkAvailabilityChanged(bool available)
    {
        Log("NETWORK " + (available ? "available" : "unavailable"));
        UpdateHeader();
        // Losing the network only refreshes the header. Regaining it restarts SIP and sends a
        // heartbeat, if activated.
        if (!available || _cfg?.Account == null) return;
        _lastNetworkRestart = DateTime.Now;
        StartSip();
        _ = SendHeartbeatAsync();
    }

    /// <summary>The local address changed while the adapter stayed up (VPN,
    /// hotspot, dock): SIP has to re-learn which interface to use, so restart it.</summary>
    private void OnNetworkAddressChanged()
    {
        if (_cfg?.Account == null || !NetworkAvailable) return;
        if ((DateTime.Now - _lastNetworkRestart).TotalSeconds < 10) return; // address events fire in bursts
        _lastNetworkRestart = DateTime.Now;
        Log("NETWORK address changed");
        _ = SendHeartbeatAsync(); // reports ip_change
        // An empty IP never matches, so it always leads to a restart.
        string ip = ApiClient.LocalIPAddress() ?? "";
        if (ip.Length > 0 && ip == _lastSipRestartIp) { UpdateHeader(); return; }
        _lastSipRestartIp = ip;
        // The IP is recorded even when a call blocks the restart, so a later event with the same
        // IP will not restart SIP either.
        if (!_sip.IsCallActive) StartSip();
        UpdateHeader();
    }

    /// <summary>
    /// Fire-and-forget caller lookup for incoming calls. It needs a lookup key, a CallerLookup flag
    /// that is not explicitly false, and a number that CallTrustClient.Normalise accepts.
    /// </summary>
    private async Task LookupCallerAsync(string number)
    {
        try
        {
            var key = _cfg?.CallTrustKey;
            if (string.IsNullOrWhiteSpace(key) || _cfg?.Features?.CallerLookup == false) return;
            if (CallTrustClient.Normalise(number) == null) return;
            var result = await _callTrust.LookupAsync(number, key, _cfg?.CallTrustUrl);
            if (result == null) return;
            RunOnUi(() =>
            {
                // The answer can arrive after the call ended; the popup is shown only if a call
                // panel or a SIP call still exists.
                if (_callPanel == null && !_sip.IsCallActive) return;
                CallerPopup.ShowFor(number, result, Log);
            });
        }
        catch (Exception ex) { Log("CALLTRUST lookup failed: " + ex.Message); }
    }

    /// <summary>BeginInvoke that quietly does nothing while the handle is gone
    /// (SIP/lookup callbacks may fire during a theme change or shutdown).</summary>
    private void RunOnUi(Action action)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
        catch { }
    }

    /// <summary>
    /// A missing or empty file leaves _sipOverride null. Read or parse errors are logged and also
    /// leave it null.
    /// </summary>
    private void LoadSipOverride()
    {
        try
        {
            var data = SecureStore.Load(OverridePath);
            if (!string.IsNullOrWhiteSpace(data))
                _sipOverride = JsonSerializer.Deserialize<SipOverride>(data);
        }
        catch (Exception ex) { Log("SIP override load failed: " + ex.Message); }
    }

    /// <summary>
    /// A null or disabled override deletes the file rather than saving it, so a restart loads
    /// nothing.
    /// </summary>
    private void SaveSipOverride()
    {
        try
        {
            if (_sipOverride == null || !_sipOverride.Enabled)
            {
                if (File.Exists(OverridePath)) File.Delete(OverridePath);
                return;
            }
            SecureStore.Save(OverridePath, JsonSerializer.Serialize(_sipOverride));
        }
        catch (Exception ex) { Log("SIP override save failed: " + ex.Message); }
    }

    /// <summary>Apply the local manual SIP settings on top of the provisioned
    /// config. They win over provisioning and are never overwritten by it.</summary>
    private void ApplySipOverride()
    {
        var o = _sipOverride;
        if (o == null || !o.Enabled) return;
        // Lets an override work on a phone that was never activated.
        _cfg ??= new AppConfig();
        var a = _cfg.Account ??= new AccountInfo();
        if (!string.IsNullOrWhiteSpace(o.Username)) { a.Username = o.Username; a.Extension = o.Username; }
        if (!string.IsNullOrWhiteSpace(o.AuthUsername)) a.AuthUsername = o.AuthUsername;
        if (!string.IsNullOrWhiteSpace(o.Password)) a.Password = o.Password;
        if (!string.IsNullOrWhiteSpace(o.Server)) { a.Server = o.Server; a.Domain = o.Server; }
        if (o.Port > 0) a.Port = o.Port;
        if (!string.IsNullOrWhiteSpace(o.Transport)) a.Transport = o.Transport;
        a.Enabled = true;
        // Logs the auth user, server, port and transport, but not the password.
        Log("SIP override applied: " + a.AuthUsername + "@" + a.Server + ":" + a.Port + " " + a.Transport);
    }

    /// <summary>Translate the chosen device names to WaveIn/WaveOut indexes and
    /// hand everything to SIP.</summary>
    private void StartSip()
    {
        ApplySipOverride();
        if (_cfg?.Account == null) return;
        // Remembered so OnNetworkAddressChanged can skip a restart when the address has not really
        // changed.
        _lastSipRestartIp = ApiClient.LocalIPAddress();
        // SIP gets devices by name, so a saved name that no longer matches a device is handled
        // inside AudioService.
        int outIdx = AudioService.WaveOutIndexFor(_settings.SpeakerName);
        int inIdx = AudioService.WaveInIndexFor(_settings.MicName);
        Log("SIP audio devices out=" + outIdx + " in=" + inIdx);
        _sip.DndEnabled = _settings.Dnd;
        _sip.Start(_cfg, outIdx, inIdx);
    }

    // ------------------------------------------------------------ Device

    private Panel BuildDevicePage()
    {
        // Device page: a painted card of key/value rows plus actions for refresh, logs, manual
        // SIP, sign out, desktop shortcut and port check.
        var page = NewPage();
        _deviceCard = new CardPanel { Location = new Point(22, 14), Size = new Size(378, 392), Radius = 14 };
        _deviceCard.Paint += (s, e) =>
        {
            var g = e.Graphics;
            using var fLabel = Theme.F(8.5f); using var fValue = Theme.Semi(9.5f);
            // Rows are 44 pixels apart from y = 16. Painting stops once y passes the card height
            // minus 30; with a 392-pixel card that is after eight rows.
            int y = 16;
            foreach (var row in _deviceRows)
            {
                TextRenderer.DrawText(g, row.Key.ToUpperInvariant(), fLabel, new Rectangle(18, y, 340, 16), Theme.Muted, S.Leading(TextFormatFlags.VerticalCenter));
                TextRenderer.DrawText(g, row.Value, fValue, new Rectangle(18, y + 16, 340, 20), Theme.Ink, S.LeadingLatin(TextFormatFlags.VerticalCenter) | TextFormatFlags.EndEllipsis);
                y += 44;
                if (y > _deviceCard.Height - 30) break;
            }
        };
        var btnRefresh = new PillButton
        {
            Location = new Point(22, 420), Size = new Size(184, 44), Text = S.T("REFRESH CONFIG"), Radius = 19,
            Fill = Theme.Blue, Hover = Theme.Teal, Font = Theme.Semi(9.5f)
        };
        // Forces a refresh that may restart SIP; the returned HTTP status is not checked here.
        btnRefresh.Click += async (_, __) => { await RefreshProvisioningAsync(true); RefreshDeviceInfo(); };
        var btnLog = new PillButton
        {
            Location = new Point(216, 420), Size = new Size(184, 44), Text = S.T("OPEN LOG FOLDER"), Radius = 19,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line,
            Font = Theme.Semi(9.5f)
        };
        btnLog.Click += (_, __) =>
        {
            // Opens the data folder, which holds the log, in the shell's file browser.
            try { Process.Start(new ProcessStartInfo(_dataDir) { UseShellExecute = true }); }
            catch (Exception ex) { Log("OPEN LOG failed: " + ex.Message); }
        };
        var btnSip = new PillButton
        {
            Location = new Point(22, 476), Size = new Size(184, 40), Text = S.T("MANUAL SIP"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Blue, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        btnSip.Click += (_, __) => ShowSipSettings();
        var btnShortcut = new PillButton
        {
            Location = new Point(22, 524), Size = new Size(378, 40), Text = S.T("PUT A SHORTCUT ON THE DESKTOP"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        btnShortcut.Click += (_, __) =>
        {
            bool ok = Shortcut.Create(Log);
            MessageBox.Show(this, S.T(ok ? "The shortcut is on your desktop." : "The shortcut could not be created."),
                "GarreTix Softphone", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        var btnSignOut = new PillButton
        {
            Location = new Point(216, 476), Size = new Size(184, 40), Text = S.T("SIGN OUT"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(253, 236, 236), TextColor = Theme.Red, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        // Confirmed sign-out deletes the stored config and returns to activation.
        btnSignOut.Click += (_, __) =>
        {
            if (MessageBox.Show(this, S.T("Remove the stored configuration and activate this phone again?"), "GarreTix Softphone", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                SignOutToActivation();
        };
        page.Controls.Add(_deviceCard);
        page.Controls.Add(btnRefresh);
        page.Controls.Add(btnLog);
        var btnPorts = new PillButton
        {
            Location = new Point(22, 572), Size = new Size(378, 40), Text = S.T("CHECK PORTS AND FIREWALL"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        btnPorts.Click += (_, __) => ShowPortCheck();

        page.Controls.Add(btnSip);
        page.Controls.Add(btnSignOut);
        page.Controls.Add(btnShortcut);
        page.Controls.Add(btnPorts);
        return page;
    }

    /// <summary>
    /// Builds a fresh row list and swaps it in, then repaints. _deviceCard can still be null if
    /// this runs before the pages exist.
    /// </summary>
    private void RefreshDeviceInfo()
    {
        var rows = new List<KeyValuePair<string, string>>();
        var a = _cfg?.Account;
        rows.Add(new(S.T("Extension"), a?.Extension ?? a?.Username ?? "—"));
        rows.Add(new(S.T("Display name"), a?.DisplayName ?? "—"));
        // A missing transport is shown as TCP.
        rows.Add(new(S.T("SIP server"), a != null ? a.Server + ":" + a.Port + "  •  " + (a.Transport ?? "tcp").ToUpperInvariant() : "—"));
        rows.Add(new(S.T("STUN"), _cfg?.Nat != null && !string.IsNullOrWhiteSpace(_cfg.Nat.StunServer) ? _cfg.Nat.StunServer + ":" + _cfg.Nat.StunPort : S.T("not configured")));
        rows.Add(new(S.T("Config version"), _cfg?.ConfigVersion.ToString() ?? "—"));
        rows.Add(new(S.T("Device id"), GetDeviceId()));
        // Adds a row only while a local override is in force.
        if (_sipOverride is { Enabled: true })
            rows.Add(new(S.T("Manual SIP settings"), S.T("Local SIP settings are in use")));
        rows.Add(new(S.T("SIP registration"), S.T(_sip.IsRegistered ? "Registered" : _sip.RegistrationStatus)));
        rows.Add(new(S.T("Do not disturb"), S.T(_settings.Dnd ? "On" : "Off")));
        rows.Add(new(S.T("Lines"), _sip.BlfLines.Count + " BLF  •  " + (_cfg?.Telephony?.SpeedDial?.Length ?? 0) + " speed dial"));
        rows.Add(new(S.T("App version"), AppVersion + "  •  SIP engine: SIPSorcery"));
        rows.Add(new(S.T("Updates"), _updater.Describe(S.T)));
        _deviceRows = rows;
        _deviceCard?.Invalidate();
    }

    // ------------------------------------------------------- Activation

    private void ShowActivation(string? error = null)
    {
        if (_activation != null) { _activation.Dispose(); _activation = null; }
        _activation = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };

        var title = new Label
        {
            Location = new Point(24, 34), Size = new Size(372, 32), Text = S.T("Activate your phone"), TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Semi(17f), ForeColor = Theme.Ink, BackColor = Theme.Bg
        };
        var sub = new Label
        {
            Location = new Point(40, 70), Size = new Size(340, 40), Text = S.T("Enter the 6-digit activation code you received from GarreTix"), TextAlign = ContentAlignment.TopCenter,
            ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(9.5f)
        };

        var card = new CardPanel { Location = new Point(38, 122), Size = new Size(344, 214), Radius = 18 };
        var code = new TextBox
        {
            Location = new Point(38, 34), Size = new Size(268, 44), MaxLength = 6, Font = Theme.Semi(24f),
            TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Card, RightToLeft = RightToLeft.No
        };
        var btnActivate = new PillButton
        {
            Location = new Point(38, 96), Size = new Size(268, 50), Text = S.T("ACTIVATE"), Radius = 22,
            Fill = Theme.Blue, Hover = Theme.Teal, Font = Theme.Semi(12f)
        };
        var status = new Label
        {
            Location = new Point(24, 152), Size = new Size(296, 46), TextAlign = ContentAlignment.TopCenter,
            ForeColor = Theme.Red, BackColor = Theme.Card, Font = Theme.F(9f), Text = error ?? ""
        };
        // Accepts digits and control keys such as backspace; together with MaxLength 6 this limits
        // typing, and ActivateAsync still validates.
        code.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        code.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ActivateAsync(code, btnActivate, status); } };
        btnActivate.Click += async (_, __) => await ActivateAsync(code, btnActivate, status);
        card.Controls.Add(code); card.Controls.Add(btnActivate); card.Controls.Add(status);

        var security = new Label
        {
            Location = new Point(24, 352), Size = new Size(372, 22), Text = S.T("Secure activation  •  managed remotely by GarreTix"),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(8.5f)
        };

        var btnSip = new PillButton
        {
            Location = new Point(38, 382), Size = new Size(344, 40), Text = S.T("MANUAL SIP SETTINGS"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Blue, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        btnSip.Click += (_, __) => ShowSipSettings();
        var btnPorts = new PillButton
        {
            Location = new Point(38, 428), Size = new Size(344, 40), Text = S.T("CHECK PORTS AND FIREWALL"), Radius = 18,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        btnPorts.Click += (_, __) => ShowPortCheck();

        _activation.Controls.Add(title);
        _activation.Controls.Add(sub);
        _activation.Controls.Add(card);
        _activation.Controls.Add(security);
        _activation.Controls.Add(btnSip);
        _activation.Controls.Add(btnPorts);

        // BACK appears only when a usable account exists, so an unactivated phone cannot leave
        // this screen except through manual SIP.
        if (_cfg?.Account != null)
        {
            var back = new PillButton
            {
                Location = new Point(38, 476), Size = new Size(344, 36), Text = S.T("BACK"), Radius = 16,
                Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Muted, BorderColor = Theme.Line,
                Font = Theme.Semi(9f)
            };
            back.Click += (_, __) => HideActivation();
            _activation.Controls.Add(back);
        }

        // The tab strip and DND switch are hidden because they act on an activated phone.
        _tabs.Visible = false;
        _dndSwitch.Visible = false;
        Controls.Add(_activation);
        _activation.BringToFront();
        _header.Invalidate();
        // Focus must wait until the handle exists. Before that, the focus call is deferred to the
        // first Shown event.
        if (IsHandleCreated)
            BeginInvoke(new Action(() => code.Focus()));
        else
            Shown += (_, __) => code.Focus();
    }

    /// <summary>Drop the stored configuration and go back to the activation screen
    /// (remote "logout" command, or the device was rejected by the server).</summary>
    private void SignOutToActivation(string? message = null)
    {
        // Deletion errors are logged, and the sign-out continues anyway.
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }
        catch (Exception ex) { Log("SIGN OUT failed: " + ex.Message); }
        // Timers are only stopped here; the next ApplyTimers disposes and recreates them. The SIP
        // override is left untouched.
        _sip.Stop();
        _cfg = null;
        _heartbeatTimer?.Stop();
        _provisionTimer?.Stop();
        UpdateHeader();
        RefreshDeviceInfo();
        ShowActivation(message);
    }

    /// <summary>Opens the port and firewall check dialog.</summary>
    private void ShowPortCheck()
    {
        try
        {
            using var form = new PortCheckForm(_cfg, Log);
            form.ShowDialog(this);
        }
        catch (Exception ex) { Log("PORTCHECK failed to open: " + ex); }
    }

    /// <summary>
    /// Removes and disposes the overlay and restores the tab strip and DND switch.
    /// </summary>
    private void HideActivation()
    {
        if (_activation == null) return;
        Controls.Remove(_activation);
        _activation.Dispose();
        _activation = null;
        _tabs.Visible = true;
        _dndSwitch.Visible = true;
        _header.Invalidate();
    }

    /// <summary>Overlay screen to save or clear the local manual SIP override.</summary>
    private void ShowSipSettings()
    {
        // Only one settings overlay exists at a time.
        if (_sipSettings != null)
        {
            Controls.Remove(_sipSettings);
            _sipSettings.Dispose();
            _sipSettings = null;
        }

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };

        var title = new Label
        {
            Location = new Point(24, 14), Size = new Size(372, 26), Text = S.T("Manual SIP settings"),
            TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Semi(14f), ForeColor = Theme.Ink, BackColor = Theme.Bg
        };
        var intro = new Label
        {
            Location = new Point(24, 40), Size = new Size(372, 20), Text = S.T("These replace the settings received from GarreTix"),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(8.5f)
        };

        var card = new CardPanel { Location = new Point(22, 68), Size = new Size(378, 300), Radius = 16 };
        // Fields are prefilled from the override when there is one, otherwise from the provisioned
        // account.
        var o = _sipOverride;
        var acct = _cfg?.Account;

        // Adds a caption and a text box to the card; rows are spaced 50 pixels apart from the
        // given y.
        TextBox Row(int y, string caption, string? value, bool secret = false)
        {
            card.Controls.Add(SectionLabel(caption, 18, y));
            var tb = new TextBox
            {
                Location = new Point(18, y + 18), Size = new Size(342, 26), BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.F(10.5f), BackColor = Theme.Card, RightToLeft = RightToLeft.No, Text = value ?? ""
            };
            if (secret) tb.UseSystemPasswordChar = true;
            card.Controls.Add(tb);
            return tb;
        }
        var tbUser = Row(12, "Username", o?.Username ?? acct?.Username);
        var tbAuth = Row(62, "Auth username", o?.AuthUsername ?? acct?.AuthUsername);
        var tbPass = Row(112, "Password", o?.Password ?? acct?.Password, true);
        var tbServer = Row(162, "Server", o?.Server ?? acct?.Server);

        card.Controls.Add(SectionLabel("Port", 18, 212));
        // Port prefill order: override port when above 0, then the account port, then 5060.
        var tbPort = new TextBox
        {
            Location = new Point(18, 230), Size = new Size(120, 26), BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.F(10.5f), BackColor = Theme.Card, RightToLeft = RightToLeft.No,
            Text = (o != null && o.Port > 0 ? o.Port : acct?.Port ?? 5060).ToString()
        };
        card.Controls.Add(tbPort);
        card.Controls.Add(SectionLabel("Transport", 158, 212));
        var cbTransport = new ComboBox
        {
            Location = new Point(158, 230), Size = new Size(202, 26), DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, Font = Theme.F(9.5f), BackColor = Color.White
        };
        cbTransport.Items.Add("udp"); cbTransport.Items.Add("tcp"); cbTransport.Items.Add("tls");
        var wanted = (o?.Transport ?? acct?.Transport ?? "tcp").ToLowerInvariant();
        // Maps the transport to the combo index; anything other than udp or tls selects tcp.
        cbTransport.SelectedIndex = wanted == "udp" ? 0 : wanted == "tls" ? 2 : 1;
        card.Controls.Add(cbTransport);

        var btnSave = new PillButton
        {
            Location = new Point(22, 384), Size = new Size(186, 46), Text = S.T("SAVE & CONNECT"), Radius = 20,
            Fill = Theme.Blue, Hover = Theme.Teal, Font = Theme.Semi(10f)
        };
        // Builds a new enabled override from the fields, saves it, closes both overlays and
        // restarts SIP with it. A missing or non-numeric port becomes 5060. The password is kept
        // untrimmed.
        btnSave.Click += (_, __) =>
        {
            int.TryParse(tbPort.Text.Trim(), out int port);
            _sipOverride = new SipOverride
            {
                Enabled = true,
                Username = tbUser.Text.Trim(),
                AuthUsername = tbAuth.Text.Trim(),
                Password = tbPass.Text,
                Server = tbServer.Text.Trim(),
                Port = port > 0 ? port : 5060,
                Transport = cbTransport.SelectedItem as string ?? "tcp"
            };
            SaveSipOverride();
            Log("SIP override saved");
            HideSipSettings();
            HideActivation();
            StartSip();
            UpdateHeader();
            RefreshDeviceInfo();
        };
        var btnClear = new PillButton
        {
            Location = new Point(214, 384), Size = new Size(186, 46), Text = S.T("USE GARRETIX SETTINGS"), Radius = 20,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Ink, BorderColor = Theme.Line,
            Font = Theme.Semi(8.5f)
        };
        // Drops the override and deletes its file, then reloads the provisioned config from disk.
        // No stored config means sign-out; otherwise the timers that were off during the override
        // restart, and SIP re-registers.
        btnClear.Click += (_, __) =>
        {
            _sipOverride = null;
            SaveSipOverride();
            Log("SIP override cleared");
            HideSipSettings();
            // The override was written into _cfg.Account: take the provisioned config back from disk.
            var stored = SecureStore.Load(ConfigPath);
            _cfg = string.IsNullOrWhiteSpace(stored) ? null : JsonSerializer.Deserialize<AppConfig>(stored, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (_cfg == null) { SignOutToActivation(); return; }
            ApplyTimers();
            StartSip();
            UpdateHeader();
            RefreshDeviceInfo();
        };
        var btnBack = new PillButton
        {
            Location = new Point(22, 440), Size = new Size(378, 38), Text = S.T("BACK"), Radius = 17,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Muted, BorderColor = Theme.Line,
            Font = Theme.Semi(9f)
        };
        btnBack.Click += (_, __) => HideSipSettings();

        panel.Controls.Add(title);
        panel.Controls.Add(intro);
        panel.Controls.Add(card);
        panel.Controls.Add(btnSave); panel.Controls.Add(btnClear); panel.Controls.Add(btnBack);

        _sipSettings = panel;
        Controls.Add(panel);
        panel.BringToFront();
    }

    private void HideSipSettings()
    {
        if (_sipSettings == null) return;
        Controls.Remove(_sipSettings);
        _sipSettings.Dispose();
        _sipSettings = null;
    }

    /// <summary>
    /// Validates six digits, disables the button during the request and maps known HTTP failures to
    /// messages. On success it stores the server's raw JSON, starts timers and SIP, and shows the
    /// dialer.
    /// </summary>
    private async Task ActivateAsync(TextBox codeBox, PillButton button, Label status)
    {
        string entered = codeBox.Text.Trim();
        if (entered.Length != 6 || !entered.All(char.IsDigit))
        {
            status.ForeColor = Theme.Red;
            status.Text = S.T("Enter a valid 6-digit code.");
            return;
        }
        button.Enabled = false;
        status.ForeColor = Theme.Blue;
        status.Text = S.T("Connecting securely to GarreTix…");
        try
        {
            var result = await _api.ActivateAsync(entered, GetDeviceId());
            // Any non-2xx status, or a success with no parsed config, counts as failure; the
            // switch covers 404, 409, 410 and 422.
            if (result.Status < 200 || result.Status >= 300 || result.Config == null)
            {
                status.ForeColor = Theme.Red;
                status.Text = result.Status switch
                {
                    404 => S.T("Activation code not found."),
                    409 => S.T("This activation code was already used."),
                    410 => S.T("This activation code has expired."),
                    422 => S.T("Invalid activation request."),
                    _ => "Activation failed (HTTP " + result.Status + ").",
                };
                return;
            }
            _cfg = result.Config;
            // Saves the raw response text as received, not a re-serialized copy.
            SecureStore.Save(ConfigPath, result.RawJson!);
            ApplyTimers();
            StartSip();
            HideActivation();
            UpdateHeader();
            ShowPage(0);
            _tabs.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Log("ACTIVATE ERROR " + ex);
            status.ForeColor = Theme.Red;
            status.Text = S.T("Connection error — details are in the log.");
        }
        finally { button.Enabled = true; }
    }

    // ------------------------------------------------------------ Calls

    private async void StartCall(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return;
        if (_cfg?.Account == null)
        {
            MessageBox.Show(this, S.T("Activate the phone first."), "GarreTix Softphone", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Not registered: the call can still be placed after the user confirms.
        if (!_sip.IsRegistered)
        {
            var go = MessageBox.Show(this,
                S.T("The phone is not connected to GarreTix") + " (" + S.T(_sip.RegistrationStatus) + ")." + Environment.NewLine + Environment.NewLine +
                S.T("Place the call anyway?"),
                "GarreTix Softphone", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (go != DialogResult.Yes) return;
        }
        // Call flags are reset before the panel is built, because BuildCallPanel decides from them
        // between the ringing and active layouts.
        _callNumber = number.Trim();
        _incomingCall = false;
        _callWasIncoming = false;
        _callInProgress = true;
        _callConnected = false;
        _callMuted = false;
        _callHeld = false;
        _callStatusText = "Calling…";
        _callStart = DateTime.Now;
        BuildCallPanel();
        await _sip.CallAsync(_callNumber);
    }

    /// <summary>
    /// Replaces any existing panel. The mute and hold buttons take their state from the current
    /// flags, so a rebuild after a language switch keeps them.
    /// </summary>
    private void BuildCallPanel()
    {
        if (_callPanel != null)
        {
            _host.Controls.Remove(_callPanel);
            _callPanel.Dispose();
        }

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var who = new Label
        {
            Location = new Point(24, 12), Size = new Size(374, 24), Text = _incomingCall ? S.T("INCOMING CALL") : "SIP  •  " + S.T(_sip.RegistrationStatus),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = _incomingCall ? Theme.Green : Theme.Muted, BackColor = Theme.Bg, Font = Theme.Semi(8.5f)
        };
        _callWho = new Label
        {
            Location = new Point(24, 54), Size = new Size(374, 40), Text = _callNumber,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Ink, BackColor = Theme.Bg, Font = Theme.Semi(24f)
        };
        _callState = new Label
        {
            Location = new Point(24, 96), Size = new Size(374, 24), Text = _callStatusText,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.F(11f)
        };

        _callActions = new Panel { Location = new Point(24, 142), Size = new Size(374, 210), BackColor = Theme.Bg };
        // Starts active when muted, so rebuilding the panel keeps mute shown.
        _btnMute = new ActionButton { Caption = S.T("MUTE"), Symbol = "MIC", Location = new Point(22, 6), ActiveColor = Theme.Red, Active = _callMuted };
        _btnHold = new ActionButton { Caption = S.T("HOLD"), Symbol = "II", Location = new Point(145, 6), ActiveColor = Theme.Amber, Active = _callHeld };
        var btnKeypad = new ActionButton { Caption = S.T("KEYPAD"), Symbol = "123", Location = new Point(268, 6) };
        var btnTransfer = new ActionButton { Caption = S.T("TRANSFER"), Symbol = "→", Location = new Point(22, 108), ActiveColor = Theme.Blue };
        var btnConference = new ActionButton { Caption = S.T("CONFERENCE"), Symbol = "3", Location = new Point(145, 108), ActiveColor = Theme.Blue };
        var btnDnd = new ActionButton { Caption = S.T("DO NOT DIST."), Symbol = "DND", Location = new Point(268, 108), ActiveColor = Theme.Amber };
        btnDnd.Active = _settings.Dnd;

        _btnMute.Click += (_, __) =>
        {
            _callMuted = !_callMuted; _btnMute.Active = _callMuted; _btnMute.Invalidate();
            _sip.SetMute(_callMuted); UpdateCallState();
        };
        _btnHold.Click += (_, __) =>
        {
            _callHeld = !_callHeld; _btnHold.Active = _callHeld; _btnHold.Invalidate();
            _sip.SetHold(_callHeld); UpdateCallState();
        };
        // Keypad toggles with the action grid; the transfer panel is always hidden.
        btnKeypad.Click += (_, __) =>
        {
            _callKeypad.Visible = !_callKeypad.Visible;
            _callActions.Visible = !_callKeypad.Visible;
            _callTransfer.Visible = false;
        };
        btnTransfer.Click += (_, __) =>
        {
            _callTransfer.Visible = true;
            _callActions.Visible = false;
            _callKeypad.Visible = false;
        };
        // Needs a configured conference room. The status text is set before the request, and a
        // failure shows "Transfer failed".
        btnConference.Click += async (_, __) =>
        {
            string room = _cfg?.Telephony?.ConferenceRoom ?? "";
            if (string.IsNullOrWhiteSpace(room))
            { MessageBox.Show(this, S.T("Conference room is not configured"), "GarreTix Softphone", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            btnConference.Active = true; btnConference.Invalidate();
            _callStatusText = S.T("CONFERENCE") + " " + room + "…";
            UpdateCallState();
            if (!await _sip.ConferenceAsync(room))
            { _callStatusText = "Transfer failed"; UpdateCallState(); }
        };
        // Toggles DND from inside a call and keeps the header switch, settings and SIP in step.
        btnDnd.Click += (_, __) =>
        {
            _settings.Dnd = !_settings.Dnd; _settings.Save();
            _sip.DndEnabled = _settings.Dnd;
            _dndSwitch.Checked = _settings.Dnd;
            btnDnd.Active = _settings.Dnd; btnDnd.Invalidate();
            UpdateHeader();
        };

        _callActions.Controls.Add(_btnMute);
        _callActions.Controls.Add(_btnHold);
        _callActions.Controls.Add(btnKeypad);
        _callActions.Controls.Add(btnTransfer);
        _callActions.Controls.Add(btnConference);
        _callActions.Controls.Add(btnDnd);
        _callActions.Visible = !_incomingCall;

        _callKeypad = new Panel { Location = new Point(42, 138), Size = new Size(336, 232), BackColor = Theme.Bg, Visible = false };
        // The in-call keypad appends each digit to the shown number and sends its first character
        // as DTMF.
        var pad = BuildDialpad(async digit =>
        {
            _callWho.Text += digit;
            await _sip.SendDtmfAsync(digit[0]);
        });
        pad.Dock = DockStyle.Fill;
        _callKeypad.Controls.Add(pad);

        _callTransfer = new Panel { Location = new Point(24, 138), Size = new Size(374, 214), BackColor = Theme.Bg, Visible = false };
        var card = new CardPanel { Location = new Point(0, 0), Size = new Size(374, 200), Radius = 16 };
        card.Controls.Add(SectionLabel("TRANSFER CALL TO", 18, 14));
        var target = new TextBox
        {
            Location = new Point(18, 40), Size = new Size(334, 34), Font = Theme.Semi(15f), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Card, RightToLeft = RightToLeft.No, TextAlign = HorizontalAlignment.Center
        };
        var blind = new PillButton
        {
            Location = new Point(18, 88), Size = new Size(162, 44), Text = S.T("BLIND"), Radius = 19,
            Fill = Theme.Blue, Hover = Theme.Teal, Font = Theme.Semi(9.5f)
        };
        var attended = new PillButton
        {
            Location = new Point(190, 88), Size = new Size(162, 44), Text = S.T("ATTENDED"), Radius = 19,
            Fill = Theme.Navy, Hover = Theme.Blue, Font = Theme.Semi(9.5f)
        };
        _btnCompleteTransfer = new PillButton
        {
            Location = new Point(18, 142), Size = new Size(162, 38), Text = S.T("COMPLETE"), Radius = 17,
            Fill = Theme.Green, Hover = Color.FromArgb(20, 148, 103), Font = Theme.Semi(9f), Visible = false
        };
        var cancel = new PillButton
        {
            Location = new Point(190, 142), Size = new Size(162, 38), Text = S.T("CANCEL"), Radius = 17,
            Fill = Theme.Card, Hover = Color.FromArgb(240, 245, 251), TextColor = Theme.Muted, BorderColor = Theme.Line, Font = Theme.Semi(9f)
        };
        // A blank target is ignored. The panel closes only if the transfer succeeds; otherwise the
        // status shows the failure.
        blind.Click += async (_, __) =>
        {
            string dst = target.Text.Trim();
            if (dst.Length == 0) return;
            _callState.Text = "Transferring to " + dst + "…"; _callState.ForeColor = Theme.Blue;
            _callTransfer.Visible = false; _callActions.Visible = true;
            if (await _sip.BlindTransferAsync(dst)) FinishCall("Transferred to " + dst);
            else { _callStatusText = "Transfer failed"; UpdateCallState(); }
        };
        // Both transfer buttons are disabled while the consultation call is set up. On success the
        // first call is marked held and COMPLETE appears.
        attended.Click += async (_, __) =>
        {
            string dst = target.Text.Trim();
            if (dst.Length == 0) return;
            attended.Enabled = false; blind.Enabled = false;
            _callState.Text = "Consulting " + dst + "…"; _callState.ForeColor = Theme.Blue;
            bool ok = await _sip.StartAttendedTransferAsync(dst);
            attended.Enabled = true; blind.Enabled = true;
            if (ok)
            {
                _callHeld = true;
                if (_btnHold != null) { _btnHold.Active = true; _btnHold.Invalidate(); }
                if (_btnCompleteTransfer != null) _btnCompleteTransfer.Visible = true;
                _callState.Text = "Talking to " + dst + " — first call on hold";
            }
            else { _callState.Text = S.T("Consultation call failed"); _callState.ForeColor = Theme.Red; }
        };
        // Completes the pending consultation transfer; on success the call panel closes.
        _btnCompleteTransfer.Click += async (_, __) =>
        {
            if (await _sip.CompleteAttendedTransferAsync()) FinishCall("Transfer completed");
            else { _callState.Text = S.T("Transfer failed"); _callState.ForeColor = Theme.Red; }
        };
        // Abandons the consultation and clears the hold flag and button. SetHold is not called
        // here.
        cancel.Click += (_, __) =>
        {
            _sip.CancelAttendedTransfer();
            _callHeld = false;
            if (_btnHold != null) { _btnHold.Active = false; _btnHold.Invalidate(); }
            if (_btnCompleteTransfer != null) _btnCompleteTransfer.Visible = false;
            _callTransfer.Visible = false;
            _callActions.Visible = true;
            UpdateCallState();
        };
        card.Controls.Add(target); card.Controls.Add(blind); card.Controls.Add(attended);
        card.Controls.Add(_btnCompleteTransfer); card.Controls.Add(cancel);
        _callTransfer.Controls.Add(card);

        // Feature gating from the provisioned feature flags.
        var feat = _cfg?.Features;
        // Without feature flags every button stays visible. The conference button also needs a
        // room.
        if (feat != null)
        {
            _btnMute.Visible = feat.Mute;
            _btnHold.Visible = feat.Hold;
            btnTransfer.Visible = feat.Transfer;
            attended.Visible = feat.AttendedTransfer;
            btnConference.Visible = feat.Conference && !string.IsNullOrWhiteSpace(_cfg?.Telephony?.ConferenceRoom);
            // With attended transfer hidden, the blind button widens to 334 pixels, ending at x
            // 352 where the attended button ended.
            if (!feat.AttendedTransfer) blind.Width = 334;
        }

        var volLabel = SmallLabel("Call volume", 30, 380);
        var vol = new SliderBar { Location = new Point(26, 400), Size = new Size(320, 28), Accent = Theme.Blue };
        // Shares the app-volume setting with the audio page.
        vol.Value = _settings.AppVolume;
        _callVolume = vol;
        var volPct = ValueLabel(352, 402);
        volPct.Text = vol.Value + "%";
        vol.ValueChanged += (_, __) =>
        {
            volPct.Text = vol.Value + "%";
            _settings.AppVolume = vol.Value; _settings.Save();
            // Sets this app's mixer volume only.
            _audio.SetAppVolume(_settings.SpeakerId, vol.Value);
        };

        _btnEnd = new PillButton
        {
            Location = new Point(42, 444), Size = new Size(336, 56), Text = S.T("END CALL"), Radius = 26,
            Fill = Theme.Red, Hover = Color.FromArgb(206, 60, 65), Font = Theme.Semi(13f), Visible = !_incomingCall
        };
        // Hangs up and closes the panel at once, without waiting for SIP's Idle.
        _btnEnd.Click += (_, __) => { _sip.Hangup(); FinishCall("Call ended"); };

        _btnAnswer = new PillButton
        {
            Location = new Point(42, 444), Size = new Size(160, 56), Text = S.T("ANSWER"), Radius = 26,
            Fill = Theme.Green, Hover = Color.FromArgb(20, 148, 103), Font = Theme.Semi(12f), Visible = _incomingCall
        };
        // Switches to the active layout before awaiting the answer. The Connected state later
        // starts the timer.
        _btnAnswer.Click += async (_, __) =>
        {
            StopRing();
            _incomingCall = false;
            if (_btnAnswer != null) _btnAnswer.Visible = false;
            if (_btnReject != null) _btnReject.Visible = false;
            if (_btnEnd != null) _btnEnd.Visible = true;
            _callActions.Visible = true;
            await _sip.AnswerAsync();
        };
        _btnReject = new PillButton
        {
            Location = new Point(218, 444), Size = new Size(160, 56), Text = S.T("REJECT"), Radius = 26,
            Fill = Theme.Red, Hover = Color.FromArgb(206, 60, 65), Font = Theme.Semi(12f), Visible = _incomingCall
        };
        // Rejects and records a 0-second incoming entry in recents.
        _btnReject.Click += (_, __) => { StopRing(); _sip.RejectIncoming(); FinishCall("Rejected"); };

        panel.Controls.Add(who);
        panel.Controls.Add(_callWho);
        panel.Controls.Add(_callState);
        panel.Controls.Add(_callActions);
        panel.Controls.Add(_callKeypad);
        panel.Controls.Add(_callTransfer);
        panel.Controls.Add(volLabel);
        panel.Controls.Add(vol);
        panel.Controls.Add(volPct);
        panel.Controls.Add(_btnEnd);
        panel.Controls.Add(_btnAnswer);
        panel.Controls.Add(_btnReject);

        _callPanel = panel;
        _host.Controls.Add(panel);
        panel.BringToFront();
        // Tabs are locked while a call panel exists; FinishCall unlocks them.
        _tabs.Enabled = false;

        _callTimer?.Stop();
        _callTimer?.Dispose();
        // The one-second tick refreshes the elapsed-time text.
        _callTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _callTimer.Tick += (_, __) => UpdateCallState();
        _callTimer.Start();

        if (_incomingCall) StartRing();
        UpdateCallState();
    }

    /// <summary>Incoming-call alert: plays the test tone on the speaker every
    /// three seconds until stopped.</summary>
    private void StartRing()
    {
        // Stops any existing ring first, so there is never more than one ring timer.
        StopRing();
        _audio.PlayTestTone(_settings.SpeakerId);
        _ringTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        _ringTimer.Tick += (_, __) => _audio.PlayTestTone(_settings.SpeakerId);
        _ringTimer.Start();
    }

    private void StopRing()
    {
        _ringTimer?.Stop();
        _ringTimer?.Dispose();
        _ringTimer = null;
        _audio.StopTone();
    }

    /// <summary>
    /// Status priority: ringing, not yet connected (translated status text), then held, muted or
    /// connected with the elapsed time.
    /// </summary>
    private void UpdateCallState()
    {
        if (_callPanel == null || _callState == null || _callState.IsDisposed) return;
        if (_incomingCall)
        {
            _callState.Text = S.T("Incoming call…"); _callState.ForeColor = Theme.Green; return;
        }
        if (!_callConnected)
        {
            _callState.Text = S.T(_callStatusText); _callState.ForeColor = Theme.Muted; return;
        }
        var elapsed = DateTime.Now - _callStart;
        // Elapsed format: 65 seconds shows "01:05", 3725 shows "1:02:05".
        string t = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        if (_callHeld) { _callState.Text = S.T("On hold") + "  •  " + t; _callState.ForeColor = Theme.Amber; }
        else if (_callMuted) { _callState.Text = S.T("Muted") + "  •  " + t; _callState.ForeColor = Theme.Red; }
        else { _callState.Text = S.T("Connected") + "  •  " + t; _callState.ForeColor = Theme.Green; }
    }

    /// <summary>
    /// Maps SIP transitions onto the panel. Incoming and Calling can create it, Connected creates
    /// it if missing, and Failed and Idle close it through FinishCall.
    /// </summary>
    private void HandleCallState(SipCallState state, string info)
    {
        switch (state)
        {
            case SipCallState.Incoming:
                // A second incoming call while a panel is up is ignored here.
                if (_callPanel != null) return;
                _ = LookupCallerAsync(info);
                _callNumber = info; _incomingCall = true; _callWasIncoming = true;
                _callInProgress = true; _callConnected = false; _callMuted = false; _callHeld = false;
                _callStatusText = "Incoming call…";
                BuildCallPanel();
                return;
            case SipCallState.Calling:
                _callStatusText = "Calling…";
                // Covers calls that SIP starts without StartCall: the panel is opened with the
                // number SIP reported.
                if (_callPanel == null)
                {
                    if (!string.IsNullOrWhiteSpace(info)) _callNumber = info;
                    _incomingCall = false; _callWasIncoming = false;
                    _callInProgress = true; _callConnected = false;
                    _callStart = DateTime.Now;
                    BuildCallPanel();
                    return;
                }
                break;
            case SipCallState.Ringing:
                _callStatusText = "Ringing…";
                if (_callPanel == null) return;
                break;
            case SipCallState.Connected:
                CallerPopup.CloseCurrent();
                // Re-assert this app's audio routing on the chosen speaker.
                _audio.ApplyAppAudio(_settings.SpeakerId);
                StopRing();
                _incomingCall = false;
                // The start time is set on the first Connected only, so a repeated Connected does
                // not reset the duration.
                if (!_callConnected) { _callConnected = true; _callStart = DateTime.Now; }
                _callStatusText = "Connected";
                _callInProgress = true;
                if (_callPanel == null)
                {
                    // No call UI yet — open one so the user always sees the call.
                    if (string.IsNullOrWhiteSpace(_callNumber) && !string.IsNullOrWhiteSpace(info)) _callNumber = info;
                    BuildCallPanel();
                    return;
                }
                if (_btnAnswer != null) _btnAnswer.Visible = false;
                if (_btnReject != null) _btnReject.Visible = false;
                if (_btnEnd != null) _btnEnd.Visible = true;
                // Restores the action grid unless the keypad or transfer view is open.
                if (_callActions != null && !_callKeypad.Visible && !_callTransfer.Visible) _callActions.Visible = true;
                break;
            case SipCallState.Failed:
                _callStatusText = info;
                FinishCall(info);
                return;
            case SipCallState.Idle:
                FinishCall(info);
                return;
        }
        UpdateCallState();
    }

    /// <summary>
    /// Tears down the call UI and writes one recents entry. The _callInProgress guard makes
    /// repeated calls from Hangup, Idle and Failed log only once.
    /// </summary>
    private void FinishCall(string reason)
    {
        CallerPopup.CloseCurrent();
        StopRing();
        _callTimer?.Stop();
        _callTimer?.Dispose(); _callTimer = null;
        // Safety net: if more than one finish path runs for the same call,
        // the recent entry is logged exactly once.
        if (_callInProgress)
        {
            _callInProgress = false;
            // Duration counts from connect. A call that never connected is stored as 0 seconds;
            // one connected at 10:00:00 and finished at 10:02:05 stores 125.
            int seconds = _callConnected ? (int)(DateTime.Now - _callStart).TotalSeconds : 0;
            if (!string.IsNullOrWhiteSpace(_callNumber))
                _settings.AddRecent(_callNumber, _callWasIncoming ? "in" : "out", seconds);
            Log("CALL finished " + _callNumber + " (" + seconds + "s) — " + reason);
        }
        if (_callPanel != null)
        {
            _host.Controls.Remove(_callPanel);
            _callPanel.Dispose();
            _callPanel = null;
        }
        // Cleared because their controls were disposed with the panel.
        _btnAnswer = _btnReject = _btnEnd = _btnCompleteTransfer = null!; _btnMute = _btnHold = null!;
        _tabs.Enabled = true;
        _incomingCall = false; _callWasIncoming = false; _callConnected = false; _callMuted = false; _callHeld = false;
        if (_pageRecents?.Visible == true) RefreshRecents();
    }

    // ------------------------------------------------------- Provisioning

    private async Task LoadExistingAsync()
    {
        try
        {
            var stored = SecureStore.Load(ConfigPath);
            if (!string.IsNullOrWhiteSpace(stored))
                _cfg = JsonSerializer.Deserialize<AppConfig>(stored, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A phone running on a local SIP override never shows the activation
            // screen after a restart.
            if (_sipOverride?.Enabled ?? false)
            {
                UpdateHeader();
                RefreshDeviceInfo();
                ApplyTimers();
                StartSip();
                return;
            }
            if (_cfg == null)
            {
                ShowActivation();
                return;
            }
            UpdateHeader();
            RefreshDeviceInfo();
            ApplyTimers();
            // No SIP restart inside the refresh, because StartSip follows after the heartbeat.
            await RefreshProvisioningAsync(false);
            await SendHeartbeatAsync("boot");
            StartSip();
            await PollCommandsAsync();
        }
        catch (Exception ex)
        {
            Log("LOAD ERROR " + ex);
            ShowActivation(S.T("Stored configuration could not be opened. Activate again."));
        }
    }

    /// <summary>Background auto-update: checks the manifest ~2 min after launch
    /// and then every 5 min.</summary>
    private void StartUpdateTimer()
    {
        _updateTimer = new System.Windows.Forms.Timer { Interval = 120000 };
        _updateTimer.Tick += async (_, __) =>
        {
            if (_updateTimer != null) _updateTimer.Interval = 300000;
            _updater.SetManifestUrl(_cfg?.UpdateUrl);
            await _updater.TickAsync(false);
        };
        _updateTimer.Start();
    }

    /// <summary>Never restart the app for an update while a call is active.</summary>
    private bool UpdateWouldInterrupt()
        => _callInProgress || _incomingCall || _callPanel != null || _sip.IsCallActive;

    /// <summary>
    /// Recreates the heartbeat and provisioning timers from config. No timers run while an override
    /// is enabled.
    /// </summary>
    private void ApplyTimers()
    {
        _heartbeatTimer?.Stop(); _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
        _provisionTimer?.Stop(); _provisionTimer?.Dispose(); _provisionTimer = null;
        // A manual SIP override makes this phone some other extension: heartbeats
        // would report that device as online for an account this phone is no
        // longer using, and the provisioning refresh would overwrite the override.
        if (_sipOverride?.Enabled ?? false) return;
        // Clamped ranges: heartbeat 30–3600 s (default 60), provisioning 60–86400 s (default 900).
        // A provisioned heartbeat of 10 s runs every 30 s.
        int hbInterval = Math.Clamp(_cfg?.Management?.HeartbeatInterval ?? 60, 30, 3600);
        int provInterval = Math.Clamp(_cfg?.Management?.ProvisioningInterval ?? 900, 60, 86400);
        _heartbeatTimer = new System.Windows.Forms.Timer { Interval = hbInterval * 1000 };
        _heartbeatTimer.Tick += async (_, __) => await SendHeartbeatAsync();
        _heartbeatTimer.Start();
        _provisionTimer = new System.Windows.Forms.Timer { Interval = provInterval * 1000 };
        _provisionTimer.Tick += async (_, __) =>
        {
            // Calling ApplyTimers inside this refresh replaces the timer that is running this
            // tick.
            int status = await RefreshProvisioningAsync();
            // The server rejecting our stored token means the account was (re)activated
            // elsewhere or deleted — stop hammering with a dead token.
            if (status is 401 or 403 or 404 or 410)
            {
                Log("PROVISION rejected this device (HTTP " + status + ") — returning to activation");
                SignOutToActivation(S.T("This device is no longer authorised. Enter a new activation code."));
                return;
            }
            await PollCommandsAsync();
        };
        _provisionTimer.Start();
    }

    /// <summary>Returns the HTTP status of the provisioning request (0 on a
    /// transport error) so callers can react to a rejected device token.</summary>
    private async Task<int> RefreshProvisioningAsync(bool restartSip = true)
    {
        if (_cfg == null) return 0;
        try
        {
            var result = await _api.RefreshProvisioningAsync(_cfg);
            if (result.Config != null && result.Config.ConfigVersion >= _cfg.ConfigVersion)
            {
                // Note when the SIP identity changed (compared field by field).
                bool sipChanged = result.Config.Account?.AuthUsername != _cfg.Account?.AuthUsername
                    || result.Config.Account?.Password != _cfg.Account?.Password
                    || result.Config.Account?.Server != _cfg.Account?.Server
                    || result.Config.Account?.Port != _cfg.Account?.Port
                    || result.Config.Account?.Transport != _cfg.Account?.Transport
                    || result.Config.Account?.Enabled != _cfg.Account?.Enabled;
                // A response without a device token keeps the stored token and device id, so later
                // authenticated calls keep working.
                if (string.IsNullOrWhiteSpace(result.Config.Device?.DeviceToken) && !string.IsNullOrWhiteSpace(_cfg.Device?.DeviceToken))
                {
                    result.Config.Device ??= new DeviceInfo();
                    result.Config.Device.DeviceToken = _cfg.Device.DeviceToken;
                    result.Config.Device.DeviceId = _cfg.Device.DeviceId;
                    Log("PROVISION response had no device token — keeping the stored one");
                }
                _cfg = result.Config;
                // Saves the re-serialized object, unlike activation, which saves the raw response.
                SecureStore.Save(ConfigPath, JsonSerializer.Serialize(_cfg));
                UpdateHeader();
                RefreshDeviceInfo();
                ApplyTimers();
                // The comparison is only logged; the restart below depends only on restartSip and
                // call state.
                if (sipChanged) Log("PROVISION SIP account changed — re-registering");
                // Never bounce the SIP engine while a call is active (would drop the call).
                if (restartSip && !_sip.IsCallActive) StartSip();
            }
            return result.Status;
        }
        catch (Exception ex)
        {
            Log("PROVISION ERROR " + ex);
            return 0;
        }
    }

    /// <summary>
    /// Runs after a registration failure, at most once per 30 s. It is skipped before activation,
    /// while activation is shown, under an override or without a network. It refreshes
    /// provisioning, polls commands, then restarts SIP unless a call is active.
    /// </summary>
    private async Task HandleRegistrationFailureAsync()
    {
        if (_cfg == null || _activation != null) return;
        // This phone is running on a manual SIP override; provisioning must not
        // fight it.
        if (_sipOverride?.Enabled ?? false) return;
        // Registering is pointless (and noisy) without a network path.
        if (!NetworkAvailable) return;
        if ((DateTime.Now - _lastReprovision).TotalSeconds < 30) return;
        _lastReprovision = DateTime.Now;
        Log("REGISTRATION failed — asking the provisioning server for the current configuration");
        // A rejecting status signs the phone out; any other result, including 0, continues with a
        // re-register.
        int status = await RefreshProvisioningAsync(restartSip: false);
        if (status is 401 or 403 or 404 or 410)
        {
            Log("PROVISION rejected this device (HTTP " + status + ") — returning to activation");
            SignOutToActivation(S.T("This device is no longer authorised. Enter a new activation code."));
            return;
        }
        await PollCommandsAsync();
        // The portal may have changed the SIP identity or reset the password; try with the
        // freshest stored settings.
        if (!_sip.IsCallActive) StartSip();
    }

    /// <summary>
    /// Event priority: a forced event, then ip_change when the IP differs from a known previous
    /// one, then the live registration state. The sent IP and state are recorded before the
    /// request.
    /// </summary>
    private async Task SendHeartbeatAsync(string? forcedEvent = null)
    {
        if (_cfg == null) return;
        string ip = ApiClient.LocalIPAddress() ?? "";
        string evt;
        if (forcedEvent != null) evt = forcedEvent;
        else if (_lastReportedIp != null && ip.Length > 0 && ip != _lastReportedIp) evt = "ip_change";
        else evt = _sip.IsRegistered ? "registered" : "unregistered";
        _lastReportedIp = ip;
        _lastReportedRegistered = _sip.IsRegistered;
        await _api.SendHeartbeatAsync(_cfg, GetDeviceId(), evt);
    }

    /// <summary>
    /// Each command is trimmed and lowercased, then run in the order received. Fetch failures are
    /// logged.
    /// </summary>
    private async Task PollCommandsAsync()
    {
        if (_cfg == null) return;
        try
        {
            foreach (var raw in await _api.GetCommandsAsync(_cfg, GetDeviceId()))
                ExecuteRemoteCommand(raw.Trim().ToLowerInvariant());
        }
        catch (Exception ex) { Log("COMMANDS failed: " + ex.Message); }
    }

    /// <summary>
    /// Unknown commands are only logged. reload_config runs without being awaited, and restart_app
    /// relaunches through Application.Restart.
    /// </summary>
    private void ExecuteRemoteCommand(string command)
    {
        Log("COMMAND received: " + command);
        switch (command)
        {
            case "reload_config": _ = RefreshProvisioningAsync(); break;
            case "reregister": StartSip(); break;
            // Stops SIP without changing the config, so a later StartSip can register again.
            case "disable_account": _sip.Stop(); UpdateHeader(); RefreshDeviceInfo(); break;
            case "logout": SignOutToActivation(S.T("This device was signed out by GarreTix.")); break;
            case "restart_app": Application.Restart(); break;
            case "update_app":
                // Same update check as the background timer, forced to run now.
                _updater.SetManifestUrl(_cfg?.UpdateUrl);
                _ = _updater.TickAsync(true);
                break;
            default: Log("COMMAND unknown: " + command); break;
        }
    }

    // --------------------------------------------------------- Header UI

    private void UpdateHeader()
    {
        var a = _cfg?.Account;
        // Title prefers the display name, then the username, then a fixed fallback.
        string name = !string.IsNullOrWhiteSpace(a?.DisplayName) ? a!.DisplayName! : (a?.Username ?? "GarreTix");
        if (a == null)
        {
            _header.Title = "GarreTix Softphone";
            _header.Subtitle = S.T("Not activated");
            _header.Initials = "PC";
            _header.StatusText = S.T("Not activated");
            _header.StatusColor = Color.FromArgb(255, 209, 102);
        }
        else
        {
            _header.Title = name;
            _header.Subtitle = "Ext " + (a.Extension ?? a.Username ?? "-") + "   •   " + a.Server;
            _header.Initials = Initials(name);
            if (_settings.Dnd)
            {
                _header.StatusText = S.T("Do not disturb"); _header.StatusColor = Theme.Amber;
            }
            else if (!a.Enabled)
            {
                _header.StatusText = S.T("Disabled"); _header.StatusColor = Theme.Red;
            }
            else if (_sip.IsRegistered)
            {
                _header.StatusText = S.T("Registered"); _header.StatusColor = Color.FromArgb(80, 235, 160);
            }
            else if (!NetworkAvailable)
            {
                _header.StatusText = S.T("No internet connection"); _header.StatusColor = Theme.Red;
            }
            else
            {
                _header.StatusText = S.T(_sip.RegistrationStatus); _header.StatusColor = Color.FromArgb(255, 209, 102);
            }
        }
        _header.Invalidate();
        _statusCard?.Invalidate();
        UpdateCallButton();
    }

    /// <summary>
    /// Splits on space, dot, dash and underscore. "front.desk" gives "FD", "reception" gives "RE",
    /// a one-letter name gives that letter, and no parts gives "PC".
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "PC";
        if (parts.Length == 1) return parts[0].Length >= 2 ? parts[0].Substring(0, 2).ToUpperInvariant() : parts[0].ToUpperInvariant();
        return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant();
    }

    // -------------------------------------------------------------- Utils

    private string GetDeviceId()
    {
        try
        {
            if (File.Exists(DevicePath))
                return File.ReadAllText(DevicePath).Trim();
            string id = "win-" + Guid.NewGuid();
            File.WriteAllText(DevicePath, id);
            return id;
        }
        catch { return "win-unknown"; }
    }

    /// <summary>
    /// Each line is prefixed with local time and UTC offset. Write failures are ignored, so logging
    /// never throws into callers.
    /// </summary>
    private void Log(string text)
    {
        try { File.AppendAllText(_logPath, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " " + text + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Caption labels are translated and follow the current text direction and alignment.
    /// </summary>
    private static Label SectionLabel(string text, int x, int y) => new()
    {
        Location = new Point(x, y), Size = new Size(320, 18), Text = S.T(text), TextAlign = S.LeadingAlign, RightToLeft = S.Direction,
        ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = Theme.Semi(8.5f)
    };

    private static Label SmallLabel(string text, int x, int y) => new()
    {
        Location = new Point(x, y), Size = new Size(300, 18), Text = S.T(text), TextAlign = S.LeadingAlign, RightToLeft = S.Direction,
        ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = Theme.F(8.5f)
    };

    /// <summary>
    /// Percent labels start at "0%"; their owner sets the real value.
    /// </summary>
    private static Label ValueLabel(int x, int y) => new()
    {
        Location = new Point(x, y), Size = new Size(48, 20), Text = "0%", ForeColor = Theme.Ink,
        BackColor = Color.Transparent, Font = Theme.Semi(9f)
    };

    private static ComboBox NewCombo(int x, int y, int width) => new()
    {
        Location = new Point(x, y), Size = new Size(width, 26), DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat, Font = Theme.F(9.5f), BackColor = Color.White
    };

    /// <summary>
    /// Scales a 96-DPI pixel value to the header's DPI with integer division: 78 at 120 DPI gives
    /// 97.
    /// </summary>
    private int ScaleForDpi(int v) => v * _header.DeviceDpi / 96;
}
