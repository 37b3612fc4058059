/*
 * The main window of a macOS softphone, built entirely in code with Avalonia: a header, five tab
 * pages and a footer, with overlays for activation, the port check and calls laid on top in the
 * root panel. When the window opens, LoadExistingAsync reads the stored configuration into _cfg or
 * shows activation. Activation and loading then start the heartbeat and provisioning timers and
 * SIP. Events from SipService and from network changes are posted to the UI thread through OnUi,
 * where they update the header, the call overlay and recents. The provisioning timer may replace
 * _cfg, restart SIP, run server commands or sign the device out. A language switch tears the tree
 * down and rebuilds it, so controls held in fields must be unparented first and the call overlay
 * redrawn from the call flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace EvsaLin;

public class MainWindow : Window
{
    private readonly string _dataDir;
    private readonly string _logPath;
    private readonly ApiClient _api;
    private readonly SipService _sip;
    private readonly CallTrustClient _callTrust;
    private readonly LocalSettings _settings;
    private readonly Updater _updater;
    /// <summary>
    /// Null until activation or a successful load. Almost every method returns early when it, or
    /// its Account, is null; that is how the window represents "not activated".
    /// </summary>
    private AppConfig? _cfg;

    private readonly Panel _root;
    private readonly Border _header;
    private readonly TextBlock _headerTitle, _headerSubtitle, _headerInitials;
    private readonly Border _statusPill;
    private readonly TextBlock _statusPillText;
    private readonly Ellipse _statusDot;
    private readonly ToggleSwitch _dnd;
    private readonly StackPanel _tabs;
    private readonly Panel _content;
    /// <summary>
    /// The DockPanel made by the last BuildShell. Its children are cleared at the next build so the
    /// header, tabs and content panel kept in fields can be placed into a new layout.
    /// </summary>
    private DockPanel? _layout;
    /// <summary>
    /// Indexed like the pages, 0 to 4. RefreshTabVisuals expects each entry's Child to be a Panel
    /// with the caption at index 0 and the underline at index 1, as BuildTabs makes them.
    /// </summary>
    private readonly List<Border> _tabButtons = new();
    /// <summary>
    /// Survives RebuildUi, so the same tab is shown again after a language switch.
    /// </summary>
    private int _tabIndex;

    /// <summary>
    /// Null until BuildPages runs, and reset by RebuildUi before the rebuild. ShowPage null-checks
    /// each one. The refresh methods test IsVisible with ?., so they also cope with null.
    /// </summary>
    private Control? _pageDialer, _pageLines, _pageRecents, _pageAudio, _pageDevice;
    /// <summary>
    /// Overlays added to _root on top of the layout. A non-null value means the overlay is
    /// currently shown, and HideActivation and HideCallPanel use that to know whether to remove
    /// one.
    /// </summary>
    private Control? _activation, _callPanel;

    /// <summary>
    /// Given instances here so that UpdateConnectionStrip, RefreshDeviceInfo and the audio refresh
    /// never meet null, even before the pages exist. BuildDialerPage and BuildAudioPage swap
    /// _number, _connectionStrip, _callButton and both ComboBoxes for new instances. The dots, text
    /// blocks and lists are reused across rebuilds, so they must be detached from the old tree
    /// before being added again.
    /// </summary>
    private TextBox _number = new();
    private Border _connectionStrip = new();
    private TextBlock _connectionTitle = new(), _connectionSub = new();
    private Ellipse _connectionDot = new();
    private Border _callButton = new();
    private TextBlock _callButtonText = new();
    private StackPanel _recentsList = new() { Spacing = 8 };
    private ComboBox _speakerBox = new(), _micBox = new();
    private StackPanel _deviceRows = new() { Spacing = 14 };
    private StackPanel _blfList = new() { Spacing = 8 }, _speedDialList = new() { Spacing = 8 };

    private TextBlock _callWho = new(), _callState = new();
    /// <summary>
    /// Parts of the call overlay that later handlers change. All of them are null whenever no call
    /// overlay exists, and FinishCall and RebuildUi set them back to null.
    /// </summary>
    private StackPanel? _callActionsRow, _callKeypadRow, _callTransferCard, _bottomBar, _answerRow;
    private Border? _endCallButton, _muteButton, _holdButton, _completeTransfer;
    /// <summary>
    /// _callTimer redraws the elapsed call time once a second. _ringTimer replays the ring sound
    /// every three seconds while an incoming call is unanswered.
    /// </summary>
    private DispatcherTimer? _callTimer, _ringTimer;

    private DispatcherTimer? _heartbeatTimer, _provisionTimer, _updateTimer;
    /// <summary>
    /// Set when dialling, but set again on the first Connected event. The shown elapsed time and
    /// the duration saved to recents therefore count only talk time.
    /// </summary>
    private DateTime _callStart;
    /// <summary>
    /// Starting at MinValue means the first registration failure always passes the 30-second
    /// throttle in HandleRegistrationFailureAsync.
    /// </summary>
    private DateTime _lastReprovision = DateTime.MinValue;
    /// <summary>
    /// Written by both network handlers. An address change arriving within 10 seconds of a restart
    /// caused by the network coming back is therefore ignored.
    /// </summary>
    private DateTime _lastNetworkRestart = DateTime.MinValue;
    private string _callNumber = "";
    /// <summary>
    /// Kept in English and passed through T only when drawn, so a language rebuild redraws it in
    /// the new language.
    /// </summary>
    private string _callStatusText = "";
    /// <summary>
    /// These flags outlive the call overlay and are what ShowCallPanel redraws from. FinishCall is
    /// the one place that resets all of them.
    /// </summary>
    private bool _callConnected, _callMuted, _callHeld;
    /// <summary>
    /// True only while an incoming call rings unanswered. It hides the action row, shows Answer and
    /// Reject, and makes UpdateCallState show "Incoming call…".
    /// </summary>
    private bool _incomingCall;
    /// <summary>
    /// Guards FinishCall, so a finished call is logged and added to recents once, even when both a
    /// button and a later SIP Idle event end it.
    /// </summary>
    private bool _callInProgress;
    /// <summary>
    /// Remembers the call direction after answering clears _incomingCall, so recents can record
    /// "in" or "out".
    /// </summary>
    private bool _callWasIncoming;
    /// <summary>
    /// Set while RefreshAudioDevices fills the device lists, so the SelectionChanged handlers do
    /// not treat the programmatic selection as a user choice that saves settings and restarts SIP.
    /// </summary>
    private bool _refreshingAudio;

    // What the server was last told about this machine, so an IP or
    // registration change is reported straight away.
    private string? _lastReportedIp;
    /// <summary>
    /// Starts false, so the first change to "registered" differs from it unless a heartbeat has
    /// already recorded the current state.
    /// </summary>
    private bool _lastReportedRegistered;

    private Control? _portCheck;
    /// <summary>
    /// Each run of the port check owns a new source. Starting another run or closing the overlay
    /// cancels the old one, so it stops updating rows that now belong to the newer run.
    /// </summary>
    private CancellationTokenSource? _portCheckCts;
    private readonly StackPanel _portRows = new() { Spacing = 8 };
    private readonly TextBlock _portSummary = new();
    private readonly List<PortCheckResult> _portResults = [];
    /// <summary>
    /// Maps each target of the current run to its row. UpdatePortRow ignores targets missing from
    /// it, such as targets from an older run.
    /// </summary>
    private readonly Dictionary<PortCheckTarget, Border> _portRowFor = new();
    /// <summary>
    /// Filled from the first STUN result that reports a public address, and passed to the copied
    /// report.
    /// </summary>
    private string? _portPublicIp;

    /// <summary>
    /// All three files live in _dataDir, next to the log.
    /// </summary>
    private string DevicePath => Path.Combine(_dataDir, "device.id");
    private string ConfigPath => Path.Combine(_dataDir, "config.dat");
    private string SettingsPath => Path.Combine(_dataDir, "ui.json");

    // Only treat the machine as offline when the operating system reports no network.
    private static bool NetworkAvailable { get { try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); } catch { return true; } } }

    /// <summary>
    /// Order matters here: the data directory must exist before settings load and before anything
    /// logs; Translations.Hebrew must be set before BuildShell so the first captions come out in
    /// the saved language; and the readonly header controls must exist before BuildShell places
    /// them.
    /// </summary>
    public MainWindow()
    {
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "EvsaLin");
        Directory.CreateDirectory(_dataDir);
        _logPath = Path.Combine(_dataDir, "garretix.log");
        _api = new ApiClient(Log);
        _sip = new SipService(Log);
        _callTrust = new CallTrustClient(Log);
        _settings = LocalSettings.Load(SettingsPath);
        // Any saved language other than "he" (compared case-insensitively) gives English.
        Translations.Hebrew = string.Equals(_settings.Language, "he", StringComparison.OrdinalIgnoreCase);
        // The updater gets a callback to ask whether updating now would cut into a call, and Close
        // so it can end the app.
        _updater = new Updater(
            new MacUpdateInstaller(Log),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches", "EvsaLin", "updates"),
            Log,
            UpdateWouldInterrupt,
            Close);
        // Refreshes the device page so its Updates row shows the updater's current state.
        _updater.Changed += RefreshDeviceInfo;

        Title = "GarreTix Softphone";
        Width = 420; Height = 820; CanResize = false;
        Background = Bg;

        _root = new Panel();

        // header
        _header = new Border { Height = 132 };
        _headerInitials = new TextBlock();
        _headerTitle = new TextBlock();
        _headerSubtitle = new TextBlock();
        _statusPill = new Border();
        _statusPillText = new TextBlock();
        _statusDot = new Ellipse();
        _dnd = new ToggleSwitch();

        _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        _content = new Panel();

        BuildShell();
        Content = _root;

        // Copied to SIP before any start. StartSip copies it again, so a later restart keeps the
        // current setting.
        _sip.DndEnabled = _settings.Dnd;
        // Subscribed after BuildShell has set IsChecked from the settings, so loading the initial
        // value does not save, log or redraw. A rebuild sets the same value again, which is no
        // change, so the handler does not fire then either.
        _dnd.IsCheckedChanged += (_, _) =>
        {
            _settings.Dnd = _dnd.IsChecked ?? false;
            _settings.Save();
            _sip.DndEnabled = _settings.Dnd;
            Log("DND " + (_settings.Dnd ? "enabled" : "disabled"));
            UpdateHeader();
        };
        // Runs on the UI thread via OnUi. The header and device page are redrawn for every
        // registration event, not only for changes.
        _sip.RegistrationChanged += (registered, status) => OnUi(() =>
        {
            UpdateHeader();
            RefreshDeviceInfo();

            // Report a change in registration straight away instead of waiting for the next heartbeat.
            if (registered != _lastReportedRegistered)
                _ = SendHeartbeatAsync(registered ? "registered" : "unregistered");

            // Only these three status texts from SipService start a provisioning retry, and
            // HandleRegistrationFailureAsync throttles that to once per 30 seconds.
            if (!registered && (status == "Registration failed" || status == "Retrying…" || status == "Unregistered"))
                _ = HandleRegistrationFailureAsync();
        });
        _sip.CallStateChanged += (state, info) => OnUi(() => HandleCallState(state, info));
        // BLF changes redraw the Lines page only while it is visible; otherwise ShowPage(1)
        // redraws it on the next visit.
        _sip.BlfChanged += () => OnUi(() => { if (_pageLines?.IsVisible == true) RefreshLines(); });

        NetworkChange.NetworkAvailabilityChanged += (_, e) => OnUi(() => OnNetworkAvailabilityChanged(e.IsAvailable));
        NetworkChange.NetworkAddressChanged += (_, _) => OnUi(OnNetworkAddressChanged);

        // Two separate Opened handlers: loading the configuration and starting the update timer.
        // Failures during loading are caught inside LoadExistingAsync.
        Opened += async (_, _) => await LoadExistingAsync();
        Opened += (_, _) => StartUpdateTimer();
        // Stops every timer before disposing SIP, so no tick can reach the SIP service after
        // disposal. The settings are saved last.
        Closing += (_, _) =>
        {
            StopRing();
            _callTimer?.Stop(); _callTimer = null;
            _heartbeatTimer?.Stop(); _heartbeatTimer = null;
            _provisionTimer?.Stop(); _provisionTimer = null;
            _updateTimer?.Stop(); _updateTimer = null;
            _sip.Dispose();
            _settings.Save();
        };
    }

    /// <summary>
    /// The English text doubles as the translation key, so callers always pass English.
    /// </summary>
    private static string T(string english) => Translations.T(english);

    /// <summary>
    /// Queues the action on the UI thread. Any exception from posting is swallowed, so event
    /// handlers from other components never throw.
    /// </summary>
    private void OnUi(Action action) { try { Dispatcher.UIThread.Post(action); } catch { } }

    /// <summary>
    /// Builds the header, tabs, footer and layout into _root, then the pages, then the header
    /// state. Called from the constructor and from RebuildUi. It reuses the header fields, so on a
    /// rebuild they must already be detached from the old tree.
    /// </summary>
    private void BuildShell()
    {
        var headerBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        headerBrush.GradientStops.Add(new GradientStop(Color.Parse("#0B2C55"), 0));
        headerBrush.GradientStops.Add(new GradientStop(Color.Parse("#12B8BF"), 1));
        _header.Background = headerBrush;

        var avatar = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(26),
            Background = new SolidColorBrush(Color.Parse("#3DFFFFFF")),
            VerticalAlignment = VerticalAlignment.Center
        };
        _headerInitials.Foreground = Brushes.White;
        _headerInitials.FontSize = 19;
        _headerInitials.FontWeight = FontWeight.SemiBold;
        _headerInitials.HorizontalAlignment = HorizontalAlignment.Center;
        _headerInitials.VerticalAlignment = VerticalAlignment.Center;
        // Placeholder text only; UpdateHeader at the end of this method replaces it.
        _headerInitials.Text = "PC";
        avatar.Child = _headerInitials;

        _headerTitle.Foreground = Brushes.White;
        _headerTitle.FontSize = 18;
        _headerTitle.FontWeight = FontWeight.SemiBold;
        _headerTitle.Text = "GarreTix Softphone";
        _headerTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        _headerSubtitle.Foreground = new SolidColorBrush(Color.Parse("#DEFFFFFF"));
        _headerSubtitle.FontSize = 12;
        _headerSubtitle.Text = T("Not activated");
        _headerSubtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        var titles = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Children = { _headerTitle, _headerSubtitle }
        };

        _statusDot.Width = 8;
        _statusDot.Height = 8;
        _statusDot.Fill = Amber;
        _statusPillText.Foreground = Brushes.White;
        _statusPillText.FontSize = 11;
        _statusPillText.FontWeight = FontWeight.SemiBold;
        _statusPillText.Text = T("Not activated");
        _statusPill.CornerRadius = new CornerRadius(12);
        _statusPill.Background = new SolidColorBrush(Color.Parse("#33000000"));
        _statusPill.Padding = new Thickness(11, 5, 13, 5);
        _statusPill.HorizontalAlignment = HorizontalAlignment.Right;
        _statusPill.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { _statusDot, _statusPillText }
        };

        var dndLabel = new TextBlock
        {
            Text = T("DO NOT DIST."),
            Foreground = new SolidColorBrush(Color.Parse("#DEFFFFFF")),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Set here rather than bound, so the control shows the saved state after every rebuild.
        _dnd.IsChecked = _settings.Dnd;
        // Null content hides the toggle's own On and Off captions; the label beside it explains
        // the switch.
        _dnd.OnContent = null;
        _dnd.OffContent = null;
        // Shows the language it switches to ("EN" while Hebrew is on). A click flips and saves the
        // setting, then rebuilds the whole tree, because every caption is translated once when it
        // is built.
        var language = MakeSmallButton(Translations.Hebrew ? "EN" : "עב", () =>
        {
            _settings.Language = Translations.Hebrew ? "en" : "he";
            _settings.Save();
            Translations.Hebrew = _settings.Language == "he";
            Log("UI language: " + _settings.Language);
            RebuildUi();
        });

        var right = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        right.Children.Add(_statusPill);
        right.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { language, dndLabel, _dnd }
        });

        // Three columns: the avatar and the status area take their natural width, and the titles
        // take the rest, trimming with an ellipsis when too long.
        var headerGrid = new Grid { Margin = new Thickness(22, 0, 22, 0) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(avatar, 0);
        var titleHolder = new Border { Child = titles, Margin = new Thickness(14, 0, 10, 0) };
        Grid.SetColumn(titleHolder, 1);
        Grid.SetColumn(right, 2);
        headerGrid.Children.Add(avatar);
        headerGrid.Children.Add(titleHolder);
        headerGrid.Children.Add(right);
        _header.Child = headerGrid;

        BuildTabs();
        _content.Background = Bg;

        var footer = new TextBlock
        {
            Text = "GarreTix Softphone " + AppInfo.Version + "   •   www.vendor.example",
            Foreground = Muted,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 8)
        };

        // Frees the header, tabs and content panel from the previous DockPanel, since an Avalonia
        // control can have only one parent. On the first build _layout is null and this does
        // nothing.
        _layout?.Children.Clear();
        // LastChildFill lets _content, added last, take the space left between the docked header
        // and tabs above and the footer below.
        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_header, Dock.Top);
        DockPanel.SetDock(_tabs, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(_header);
        layout.Children.Add(_tabs);
        layout.Children.Add(footer);
        layout.Children.Add(_content);
        // Clearing _root also drops any overlay. RebuildUi shows activation or the call overlay
        // again afterwards.
        _root.Children.Clear();
        _root.Children.Add(layout);
        _layout = layout;

        // The pages must exist before UpdateHeader, because it restyles _callButton, which
        // BuildDialerPage creates.
        BuildPages();
        UpdateHeader();
    }

    /// <summary>
    /// Called after a language change. Every control is rebuilt with new captions, while _cfg, the
    /// settings and all call flags are kept, so an ongoing call's overlay is redrawn from them.
    /// </summary>
    private void RebuildUi()
    {
        // Read before the fields are reset below. Otherwise a call in progress would lose its
        // overlay after the rebuild.
        bool callShown = _callPanel != null || _callInProgress;
        // Must run before BuildShell re-adds the controls kept in fields, because each of them may
        // still have a parent in the old tree.
        Detach(_root); // the controls kept in fields are reused by the new tree
        // ShowCallPanel starts a new one-second timer; stopping this one avoids two timers
        // updating the same call.
        _callTimer?.Stop();
        _callTimer = null;
        _tabButtons.Clear();
        _tabs.Children.Clear();
        _content.Children.Clear();
        _root.Children.Clear();
        _pageDialer = _pageLines = _pageRecents = _pageAudio = _pageDevice = null;
        _activation = null;
        _callPanel = null;
        _callActionsRow = _callKeypadRow = _callTransferCard = null;
        _muteButton = _holdButton = _completeTransfer = null;

        BuildShell();
        RefreshDeviceInfo();
        // A device that is not activated gets the activation overlay, and no call overlay is shown
        // over it.
        if (_cfg?.Account == null)
        {
            ShowActivation();
            return;
        }
        if (callShown)
            ShowCallPanel();
    }

    /// <summary>
    /// Walks the tree depth-first, unparenting every child of panels, decorators (such as Border)
    /// and content controls (such as ScrollViewer). Afterwards any control held in a field can be
    /// added to a new parent. Other control types are left as they are.
    /// </summary>
    private static void Detach(Control? control)
    {
        switch (control)
        {
            case Panel panel:
                // Walks a copy of the children; the collection itself is cleared once the whole
                // subtree has been detached.
                foreach (var child in panel.Children.ToList()) Detach(child);
                panel.Children.Clear();
                break;
            case Decorator decorator:
                Detach(decorator.Child);
                decorator.Child = null;
                break;
            case ContentControl content:
                Detach(content.Content as Control);
                content.Content = null;
                break;
        }
    }

    /// <summary>
    /// Makes five clickable 84-pixel tabs. The selected one gets the blue caption and underline.
    /// </summary>
    private void BuildTabs()
    {
        _tabs.Children.Clear();
        _tabButtons.Clear();
        _tabs.Background = Bg;
        _tabs.Height = 44;

        // The order here fixes the page indices that ShowPage and BuildPages use: 0 Dialer, 1
        // Lines, 2 Recents, 3 Audio, 4 Device.
        string[] names = { T("Dialer"), T("Lines"), T("Recents"), T("Audio"), T("Device") };
        for (int i = 0; i < names.Length; i++)
        {
            // A for-loop has one i for all iterations, so capturing i would make every tab open
            // page 5. Copying it into index gives each tab its own number.
            int index = i;
            var caption = new TextBlock
            {
                Text = names[i].ToUpperInvariant(),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = i == _tabIndex ? Blue : Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var underline = new Border
            {
                Height = 3,
                Width = 52,
                CornerRadius = new CornerRadius(2),
                Background = i == _tabIndex ? Blue : Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var tab = new Border
            {
                Width = 84,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Panel { Children = { caption, underline } }
            };
            tab.PointerPressed += (_, _) => ShowPage(index);
            _tabButtons.Add(tab);
            _tabs.Children.Add(tab);
        }
    }

    /// <summary>
    /// Restyles the existing tab controls without rebuilding them. Entries that do not have the
    /// expected Panel structure are skipped rather than throwing.
    /// </summary>
    private void RefreshTabVisuals()
    {
        for (int i = 0; i < _tabButtons.Count; i++)
        {
            if (_tabButtons[i].Child is not Panel panel)
                continue;
            if (panel.Children[0] is TextBlock caption)
                caption.Foreground = i == _tabIndex ? Blue : Muted;
            if (panel.Children[1] is Border underline)
                underline.Background = i == _tabIndex ? Blue : Brushes.Transparent;
        }
    }

    /// <summary>
    /// All five pages live together in _content, and only visibility changes between them.
    /// </summary>
    private void BuildPages()
    {
        _pageDialer = BuildDialerPage();
        _pageLines = BuildLinesPage();
        _pageRecents = BuildRecentsPage();
        _pageAudio = BuildAudioPage();
        _pageDevice = BuildDevicePage();
        _content.Children.Add(_pageDialer);
        _content.Children.Add(_pageLines);
        _content.Children.Add(_pageRecents);
        _content.Children.Add(_pageAudio);
        _content.Children.Add(_pageDevice);
        // Shows the tab that was selected before a rebuild, or the dialer the first time.
        ShowPage(_tabIndex);
    }

    /// <summary>
    /// Each page except the dialer is refreshed when shown rather than kept current all the time;
    /// UpdateHeader keeps the dialer's strip up to date.
    /// </summary>
    private void ShowPage(int index)
    {
        _tabIndex = index;
        if (_pageDialer != null) _pageDialer.IsVisible = index == 0;
        if (_pageLines != null) _pageLines.IsVisible = index == 1;
        if (_pageRecents != null) _pageRecents.IsVisible = index == 2;
        if (_pageAudio != null) _pageAudio.IsVisible = index == 3;
        if (_pageDevice != null) _pageDevice.IsVisible = index == 4;
        RefreshTabVisuals();

        if (index == 1) RefreshLines();
        if (index == 2) RefreshRecents();
        if (index == 3) RefreshAudioDevices();
        if (index == 4) RefreshDeviceInfo();
    }

    private Control BuildDialerPage()
    {
        var page = new StackPanel { Margin = new Thickness(22, 12, 22, 0), Spacing = 12 };

        _connectionDot.Width = 12;
        _connectionDot.Height = 12;
        _connectionDot.Fill = Muted;
        _connectionTitle.FontSize = 14;
        _connectionTitle.FontWeight = FontWeight.SemiBold;
        _connectionTitle.Foreground = Ink;
        _connectionSub.FontSize = 11;
        _connectionSub.Foreground = Muted;

        _connectionStrip = MakeCard(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                _connectionDot,
                new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { _connectionTitle, _connectionSub }
                }
            }
        });
        _connectionStrip.Padding = new Thickness(16, 10, 16, 10);
        _connectionStrip.Cursor = new Cursor(StandardCursorType.Hand);
        // Tapping the connection strip restarts SIP as a manual re-registration. It does nothing
        // before activation.
        _connectionStrip.PointerPressed += (_, _) =>
        {
            if (_cfg?.Account == null) return;
            Log("Manual re-registration requested");
            StartSip();
        };

        // A new box on each build, so a number typed but not dialled is lost when the language is
        // switched.
        _number = new TextBox
        {
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Watermark = ""
        };
        _number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) StartCall(_number.Text ?? "");
        };
        var numberCard = MakeCard(_number);
        numberCard.Padding = new Thickness(14, 6, 14, 6);

        var keypad = new UniformGrid { Columns = 3, Rows = 4, Height = 300 };
        // Twelve rows of digit and sub-label, laid row by row into the 3 by 4 grid. Only the digit
        // is appended when pressed; "0" merely shows "+" as its sub-label.
        string[,] keys =
        {
            { "1", "" }, { "2", "ABC" }, { "3", "DEF" },
            { "4", "GHI" }, { "5", "JKL" }, { "6", "MNO" },
            { "7", "PQRS" }, { "8", "TUV" }, { "9", "WXYZ" },
            { "*", "" }, { "0", "+" }, { "#", "" }
        };
        for (int i = 0; i < 12; i++)
        {
            // Copied to a local so that each key's handler keeps its own digit.
            string digit = keys[i, 0];
            keypad.Children.Add(MakeDialKey(digit, keys[i, 1], () =>
            {
                _number.Text = _number.Text + digit;
                // Moves the caret to the end so typing continues after the digit just added.
                _number.CaretIndex = _number.Text.Length;
            }));
        }

        _callButtonText.Text = T("CALL");
        _callButtonText.Foreground = Brushes.White;
        _callButtonText.FontSize = 16;
        _callButtonText.FontWeight = FontWeight.SemiBold;
        _callButtonText.HorizontalAlignment = HorizontalAlignment.Center;
        _callButtonText.VerticalAlignment = VerticalAlignment.Center;
        _callButton = new Border
        {
            Height = 54,
            CornerRadius = new CornerRadius(27),
            Background = Green,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = _callButtonText
        };
        // The grey "not registered" look set by UpdateConnectionStrip does not block this tap.
        // StartCall checks only that a number was entered and that an account exists.
        _callButton.PointerPressed += (_, _) => StartCall(_number.Text ?? "");

        page.Children.Add(_connectionStrip);
        page.Children.Add(numberCard);
        page.Children.Add(keypad);
        page.Children.Add(_callButton);
        return page;
    }

    private Control BuildLinesPage()
    {
        var monitored = MakeCard(new StackPanel
        {
            Spacing = 10,
            Children = { MakeSectionLabel(T("MONITORED EXTENSIONS")), _blfList }
        });
        var speedDial = MakeCard(new StackPanel
        {
            Spacing = 10,
            Children = { MakeSectionLabel(T("SPEED DIAL")), _speedDialList }
        });
        return new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(22, 12, 22, 12),
                Spacing = 12,
                Children = { monitored, speedDial }
            }
        };
    }

    /// <summary>
    /// Rebuilds both lists from scratch. Null Features counts as every feature enabled, the same
    /// rule used throughout this window.
    /// </summary>
    private void RefreshLines()
    {
        _blfList.Children.Clear();
        _speedDialList.Children.Clear();

        bool blfEnabled = _cfg?.Features == null || _cfg.Features.Blf;
        bool speedDialEnabled = _cfg?.Features == null || _cfg.Features.SpeedDial;

        // A disabled BLF feature gives an empty list, so the note below appears in place of the
        // rows.
        IReadOnlyList<BlfLine> lines = blfEnabled ? _sip.BlfLines : Array.Empty<BlfLine>();
        if (lines.Count == 0)
        {
            // With BLF disabled, the note shows the remote-management text instead of "no
            // extensions".
            _blfList.Children.Add(EmptyNote(blfEnabled ? T("No monitored extensions configured") : T("Audio settings are managed remotely by GarreTix")));
        }
        else
        {
            foreach (var item in lines)
            {
                _blfList.Children.Add(MakeLineRow(item.Label, item.Extension, BlfColour(item.State), BlfText(item.State), () => UseLine(item.Extension)));
            }
        }

        SpeedDialEntry[] entries = speedDialEnabled
            ? _cfg?.Telephony?.SpeedDial ?? Array.Empty<SpeedDialEntry>()
            : Array.Empty<SpeedDialEntry>();
        if (entries.Length == 0)
        {
            _speedDialList.Children.Add(EmptyNote(T("No speed dials configured")));
            return;
        }
        foreach (var entry in entries)
        {
            // Entries with a blank number are skipped, and a blank label falls back to the number.
            if (string.IsNullOrWhiteSpace(entry.Number)) continue;
            string number = entry.Number;
            string label = string.IsNullOrWhiteSpace(entry.Label) ? number : entry.Label;
            _speedDialList.Children.Add(MakeLineRow(label, number, Blue, T("Speed dial"), () => UseLine(number)));
        }
    }

    /// <summary>
    /// During an active call, tapping a line blind-transfers the call to it, provided transfers are
    /// allowed; with transfers off the tap is ignored. A failed transfer leaves the call as it was.
    /// With no call active, the tap switches to the dialer and calls the number.
    /// </summary>
    private async void UseLine(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return;

        if (_sip.IsCallActive)
        {
            if (!(_cfg?.Features == null || _cfg.Features.Transfer)) return;
            Log("LINES transferring the call to " + number);
            if (await _sip.BlindTransferAsync(number))
                FinishCall("Transferred to " + number);
            return;
        }

        ShowPage(0);
        StartCall(number);
    }

    /// <summary>
    /// Any state other than idle, ringing or busy shows grey, and BlfText labels it "Unknown".
    /// </summary>
    private static IBrush BlfColour(BlfState state) => state switch
    {
        BlfState.Idle => Green,
        BlfState.Ringing => Amber,
        BlfState.Busy => Red,
        _ => Muted
    };

    private static string BlfText(BlfState state) => state switch
    {
        BlfState.Idle => T("Available"),
        BlfState.Ringing => T("Ringing…"),
        BlfState.Busy => T("Busy"),
        _ => T("Unknown")
    };

    private static TextBlock EmptyNote(string text) =>
        new TextBlock { Text = text, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A card row with a coloured dot, the label over "number • state", and a chevron. The whole
    /// row answers a press.
    /// </summary>
    private static Border MakeLineRow(string label, string number, IBrush colour, string state, Action onClick)
    {
        var dot = new Ellipse { Width = 10, Height = 10, Fill = colour };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(dot, 0);

        var text = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = number + "   •   " + state, FontSize = 11, Foreground = Muted }
            }
        };
        Grid.SetColumn(text, 1);

        var chevron = new TextBlock { Text = "›", FontSize = 20, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 2);

        grid.Children.Add(dot);
        grid.Children.Add(text);
        grid.Children.Add(chevron);

        var row = new Border
        {
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid
        };
        row.PointerPressed += (_, _) => onClick();
        return row;
    }

    /// <summary>
    /// Reuses the _recentsList field, which RefreshRecents fills in place.
    /// </summary>
    private Control BuildRecentsPage() =>
        new ScrollViewer { Margin = new Thickness(18, 12, 18, 12), Content = _recentsList };

    /// <summary>
    /// Creates new device ComboBoxes on each build. A choice is saved by device name and applied by
    /// restarting SIP. During a call it is only saved, and takes effect at the next StartSip.
    /// </summary>
    private Control BuildAudioPage()
    {
        _speakerBox = new ComboBox();
        _micBox = new ComboBox();
        var devices = MakeCard(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                MakeSectionLabel(T("SPEAKER")),
                _speakerBox,
                MakeSectionLabel(T("MICROPHONE")),
                _micBox,
                MakePill(T("TEST SPEAKER"), Blue, Brushes.White, () =>
                {
                    Log("AUDIO test tone");
                    PlaySystemSound();
                })
            }
        });

        _speakerBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        _micBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        _speakerBox.SelectionChanged += (_, _) =>
        {
            if (_refreshingAudio) return; // the lists being filled, not a choice
            _settings.SpeakerName = _speakerBox.SelectedItem as string;
            _settings.Save();
            if (!_sip.IsCallActive) StartSip();
        };
        _micBox.SelectionChanged += (_, _) =>
        {
            if (_refreshingAudio) return;
            _settings.MicName = _micBox.SelectedItem as string;
            _settings.Save();
            if (!_sip.IsCallActive) StartSip();
        };

        var runtime = MakeCard(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // Text and colour are worked out once at build time; red means SdlNative
                    // reports no LoadedFrom.
                    Text = SdlNative.Describe(),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = SdlNative.LoadedFrom == null ? Red : Ink
                },
                new TextBlock
                {
                    Text = T("Audio settings are managed remotely by GarreTix"),
                    FontSize = 11,
                    Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

        return new StackPanel
        {
            Margin = new Thickness(22, 12, 22, 0),
            Spacing = 12,
            Children = { devices, runtime }
        };
    }

    private Control BuildDevicePage()
    {
        var info = MakeCard(_deviceRows);
        var refresh = MakePill(T("REFRESH CONFIG"), Blue, Brushes.White, async () =>
        {
            // Asks to restart SIP when the server sends a newer configuration. The device rows are
            // redrawn whether or not anything changed.
            await RefreshProvisioningAsync(true);
            RefreshDeviceInfo();
        });
        var openLog = MakePill(T("OPEN LOG FOLDER"), Card, Ink, () =>
        {
            // Opens the data folder, which holds the log, the stored configuration and the
            // settings, in the system's file browser.
            try { Process.Start(new ProcessStartInfo(_dataDir) { UseShellExecute = true }); }
            catch (Exception ex) { Log("OPEN LOG failed: " + ex.Message); }
        }, true);
        var signOut = MakePill(T("SIGN OUT"), Card, Red, () => SignOutToActivation(), true);
        var ports = MakePill(T("CHECK PORTS AND FIREWALL"), Card, Ink, ShowPortCheck, true);

        return new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(22, 12, 22, 12),
                Spacing = 12,
                Children = { info, refresh, openLog, ports, signOut }
            }
        };
    }

    /// <summary>
    /// Lists _settings.Recents in stored order, each with a call button. Durations over zero are
    /// shown as minutes:seconds, or hours:minutes:seconds from an hour up. For example, 75 gives
    /// "1:15" and 3725 gives "1:02:05". Calls saved with 0 seconds, such as unanswered ones, show
    /// only the date.
    /// </summary>
    private void RefreshRecents()
    {
        _recentsList.Children.Clear();
        if (_settings.Recents.Count == 0)
        {
            _recentsList.Children.Add(new TextBlock
            {
                Text = T("No calls yet"),
                Foreground = Muted,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0)
            });
            return;
        }

        foreach (var item in _settings.Recents)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = item.Number, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Ink },
                    new TextBlock
                    {
                        Text = item.When.ToString("dd/MM HH:mm") + (item.Seconds > 0 ? "  •  " + TimeSpan.FromSeconds(item.Seconds).ToString(item.Seconds >= 3600 ? "h\\:mm\\:ss" : "m\\:ss") : ""),
                        FontSize = 11,
                        Foreground = Muted
                    }
                }
            });
            var card = MakeCard(row);

            // Each card's button redials its own item's number.
            var call = MakePill(T("CALL"), Green, Brushes.White, () => StartCall(item.Number));
            call.Width = 74;
            call.Height = 32;
            Grid.SetColumn(call, 1);
            row.Children.Add(call);

            _recentsList.Children.Add(card);
        }
    }

    /// <summary>
    /// Fills both lists from SipService. A saved device is selected if it is still present;
    /// otherwise the first one is selected. Because the flag mutes the handlers, selecting that
    /// first device does not overwrite the saved name, so an unplugged headset is chosen again once
    /// it is back. The finally block clears the flag even after a failure.
    /// </summary>
    private void RefreshAudioDevices()
    {
        try
        {
            _refreshingAudio = true;
            var speakers = SipService.PlaybackDevices();
            var mics = SipService.RecordingDevices();
            _speakerBox.ItemsSource = speakers;
            _micBox.ItemsSource = mics;

            if (!string.IsNullOrWhiteSpace(_settings.SpeakerName) && speakers.Contains(_settings.SpeakerName))
                _speakerBox.SelectedItem = _settings.SpeakerName;
            else if (speakers.Count > 0)
                _speakerBox.SelectedIndex = 0;

            if (!string.IsNullOrWhiteSpace(_settings.MicName) && mics.Contains(_settings.MicName))
                _micBox.SelectedItem = _settings.MicName;
            else if (mics.Count > 0)
                _micBox.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Log("AUDIO device list failed: " + ex.Message);
        }
        finally { _refreshingAudio = false; }
    }

    /// <summary>
    /// Rebuilds every row on each call. Many events call it, so it must stay cheap and free of side
    /// effects, apart from GetDeviceId creating the id file on first use.
    /// </summary>
    private void RefreshDeviceInfo()
    {
        _deviceRows.Children.Clear();
        var account = _cfg?.Account;
        // Shows the extension, or the username when there is none, and "—" before activation.
        AddDeviceRow(T("Extension"), account?.Extension ?? account?.Username ?? "—");
        AddDeviceRow(T("Display name"), account?.DisplayName ?? "—");
        // Transport falls back to "tcp" for display only; _cfg is not changed.
        AddDeviceRow(T("SIP server"), account != null ? account.Server + ":" + account.Port + "  •  " + (account.Transport ?? "tcp").ToUpperInvariant() : "—");
        AddDeviceRow(T("Config version"), _cfg != null ? _cfg.ConfigVersion.ToString() : "—");
        AddDeviceRow(T("Device id"), GetDeviceId());
        // When not registered, the raw status text from SipService is shown, passed through T.
        AddDeviceRow(T("SIP registration"), T(_sip.IsRegistered ? "Registered" : _sip.RegistrationStatus));
        AddDeviceRow(T("Do not disturb"), T(_settings.Dnd ? "On" : "Off"));
        AddDeviceRow(T("App version"), AppInfo.Version + "  •  macOS");
        AddDeviceRow(T("Updates"), IsMacAppStoreBuild ? T("Managed by the App Store") : _updater.Describe(T));
    }

    private void AddDeviceRow(string key, string value)
    {
        _deviceRows.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = key.ToUpperInvariant(), FontSize = 10, Foreground = Muted },
                new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis }
            }
        });
    }

    /// <summary>
    /// Before activation the header shows the defaults. After it, the status pill follows a fixed
    /// priority: do not disturb, then a disabled account, then registered, then no network, then
    /// the SIP status text. For example, an account that is registered with DND on shows amber "Do
    /// not disturb". The dialer strip is redrawn at the end.
    /// </summary>
    private void UpdateHeader()
    {
        var account = _cfg?.Account;
        if (account == null)
        {
            _headerTitle.Text = "GarreTix Softphone";
            _headerSubtitle.Text = T("Not activated");
            _headerInitials.Text = "PC";
            SetStatus(T("Not activated"), Amber);
        }
        else
        {
            // Display name first, then the username, then a fixed name.
            string name = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Username ?? "GarreTix" : account.DisplayName;
            _headerTitle.Text = name;
            _headerSubtitle.Text = T("Ext ") + (account.Extension ?? account.Username ?? "-") + "   •   " + account.Server;
            _headerInitials.Text = Initials(name);

            if (_settings.Dnd)
                SetStatus(T("Do not disturb"), Amber);
            else if (!account.Enabled)
                SetStatus(T("Disabled"), Red);
            else if (_sip.IsRegistered)
                SetStatus(T("Registered"), Green);
            else if (!NetworkAvailable)
                SetStatus(T("No internet connection"), Red);
            else
                SetStatus(T(_sip.RegistrationStatus), Amber);
        }
        UpdateConnectionStrip();
    }

    private void SetStatus(string text, IBrush colour)
    {
        _statusPillText.Text = text;
        _statusDot.Fill = colour;
    }

    /// <summary>
    /// Uses a shorter priority than UpdateHeader: not activated, then DND, then registered, then
    /// the SIP status in red. The call button turns grey and its caption says "not registered"
    /// unless the device is both activated and registered.
    /// </summary>
    private void UpdateConnectionStrip()
    {
        bool activated = _cfg?.Account != null;
        bool registered = _sip.IsRegistered;

        if (!activated)
        {
            _connectionDot.Fill = Muted;
            _connectionTitle.Text = T("Not activated");
        }
        else if (_settings.Dnd)
        {
            _connectionDot.Fill = Amber;
            _connectionTitle.Text = T("Do not disturb");
        }
        else if (registered)
        {
            _connectionDot.Fill = Green;
            _connectionTitle.Text = T("Connected");
        }
        else
        {
            _connectionDot.Fill = Red;
            _connectionTitle.Text = T(_sip.RegistrationStatus);
        }

        _connectionSub.Text = activated
            ? T("Ext ") + (_cfg!.Account!.Extension ?? "-") + "   •   " + _cfg.Account.Server
            : T("Enter your 6-digit activation code");

        bool canCall = registered && activated;
        _callButton.Background = canCall ? Green : new SolidColorBrush(Color.Parse("#96A0AC"));
        _callButtonText.Text = canCall ? T("CALL") : T("CALL") + "  (" + T("not registered") + ")";
    }

    /// <summary>
    /// Removes any previous activation overlay and adds a new one over the layout, showing an
    /// optional error. The code box allows six characters; ActivateAsync checks that they are
    /// digits.
    /// </summary>
    private void ShowActivation(string? error = null)
    {
        HideActivation();

        var code = new TextBox
        {
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MaxLength = 6,
            Width = 260,
            Height = 48
        };
        var status = new TextBlock
        {
            Foreground = Red,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = error ?? ""
        };
        // Both the button and Enter in the box call ActivateAsync with the same status line for
        // feedback.
        var activate = MakePill(T("ACTIVATE"), Blue, Brushes.White, async () => await ActivateAsync(code.Text ?? "", status));
        activate.Width = 260;
        activate.Height = 48;
        code.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await ActivateAsync(code.Text ?? "", status);
        };

        var form = MakeCard(new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { code, activate, status }
        });

        var overlay = new Border
        {
            Background = Bg,
            Margin = new Thickness(0, _header.Height, 0, 0), // below the header, as on Windows
            Child = new StackPanel
            {
                Margin = new Thickness(28, 40, 28, 0),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = T("Activate your phone"),
                        FontSize = 21,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Ink,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = T("Enter the 6-digit activation code you received from GarreTix"),
                        FontSize = 12,
                        Foreground = Muted,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center
                    },
                    form,
                    MakePill(T("CHECK PORTS AND FIREWALL"), Card, Ink, ShowPortCheck, true)
                }
            }
        };
        // A non-null _activation also stops HandleRegistrationFailureAsync from reprovisioning
        // while this form is up.
        _activation = overlay;
        _root.Children.Add(overlay);
    }

    /// <summary>
    /// Opens a full-window overlay that also covers the header. It clears the previous results and
    /// starts a check run without waiting for it. It can be reached from the Device page and from
    /// the activation overlay.
    /// </summary>
    private void ShowPortCheck()
    {
        HidePortCheck();
        _portRows.Children.Clear();
        _portRowFor.Clear();
        _portResults.Clear();
        _portPublicIp = null;

        _portSummary.Text = T("Checking…");
        _portSummary.FontSize = 13;
        _portSummary.FontWeight = FontWeight.SemiBold;
        _portSummary.Foreground = Muted;
        _portSummary.TextWrapping = TextWrapping.Wrap;
        _portSummary.HorizontalAlignment = HorizontalAlignment.Center;

        var algNote = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FFF8E6")),
            BorderBrush = Amber,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = T("Turn SIP ALG off"), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ink },
                    new TextBlock
                    {
                        Text = T("SIP ALG rewrites SIP packets in the router and is the most common cause of one-way audio and calls that ring but cannot be answered. It must be off even when every port is open."),
                        FontSize = 11,
                        Foreground = Muted,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        // RunPortChecksAsync cancels any run still going, so pressing this repeatedly leaves only
        // the newest run writing to the rows.
        var checkAgain = MakePill(T("CHECK AGAIN"), Blue, Brushes.White, () => { _ = RunPortChecksAsync(); });
        var copyReport = MakePill(T("COPY REPORT FOR IT"), Card, Ink, () => CopyPortReport(), true);
        var close = MakePill(T("CLOSE"), Card, Muted, HidePortCheck, true);

        var top = new StackPanel
        {
            Margin = new Thickness(22, 24, 22, 10),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = T("Connection check"),
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Ink,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                _portSummary
            }
        };
        DockPanel.SetDock(top, Dock.Top);

        var bottom = new StackPanel
        {
            Margin = new Thickness(22, 10, 22, 18),
            Spacing = 10,
            Children = { algNote, checkAgain, copyReport, close }
        };
        DockPanel.SetDock(bottom, Dock.Bottom);

        // The top and bottom panels are docked, and the scroll viewer, added last, fills the
        // middle.
        var overlay = new Border
        {
            Background = Bg,
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    top,
                    bottom,
                    new ScrollViewer { Margin = new Thickness(22, 0, 22, 0), Content = _portRows }
                }
            }
        };
        _portCheck = overlay;
        _root.Children.Add(overlay);
        _ = RunPortChecksAsync();
    }

    /// <summary>
    /// Cancels and disposes the run's token source before removing the overlay, so a check still in
    /// flight stops updating rows. Safe to call when no overlay is shown, which ShowPortCheck
    /// relies on.
    /// </summary>
    private void HidePortCheck()
    {
        _portCheckCts?.Cancel();
        _portCheckCts?.Dispose();
        _portCheckCts = null;
        if (_portCheck == null) return;
        _root.Children.Remove(_portCheck);
        _portCheck = null;
    }

    /// <summary>
    /// Shows every target as pending first, then runs the targets one at a time, marking each as
    /// running and then with its result, and finally writes a summary. If a required (Critical)
    /// target failed, the summary says the phone cannot work. Otherwise it reports optional
    /// failures in amber, or all green. For example, two failures, one of them Critical, give "The
    /// phone cannot work on this network.  1 required check(s) failed."
    /// </summary>
    private async Task RunPortChecksAsync()
    {
        _portCheckCts?.Cancel();
        _portCheckCts?.Dispose();
        _portCheckCts = new CancellationTokenSource();
        // Captured locally, because _portCheckCts may be replaced by a newer run while this one
        // awaits.
        var token = _portCheckCts.Token;

        _portResults.Clear();
        _portRowFor.Clear();
        _portRows.Children.Clear();
        _portPublicIp = null;
        _portSummary.Text = T("Checking…");
        _portSummary.Foreground = Muted;

        var targets = PortCheck.BuildTargets(_cfg);
        foreach (var target in targets)
        {
            var row = MakePortRow(target, PortCheckState.Pending, "");
            _portRows.Children.Add(row);
            _portRowFor[target] = row;
        }

        foreach (var target in targets)
        {
            // Checked before each target and again after each await. A cancelled run therefore
            // neither starts another check nor writes into _portResults and rows that a newer run
            // has cleared and rebuilt.
            if (token.IsCancellationRequested) return;
            UpdatePortRow(target, PortCheckState.Running, "");

            PortCheckResult result;
            try
            {
                result = await PortCheck.RunAsync(target, token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run stops without writing a summary.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure of a check counts as Blocked, with the exception message shown
                // as the detail.
                result = new PortCheckResult { Target = target, State = PortCheckState.Blocked, Detail = ex.Message };
            }

            if (token.IsCancellationRequested) return;
            _portResults.Add(result);
            UpdatePortRow(target, result.State, result.Detail);

            // Only the first STUN result whose detail starts with this exact English prefix sets
            // the public address: the rest of the text, trimmed. A detail of "Public address seen
            // as X" gives "X".
            if (_portPublicIp == null && target.Kind == PortCheckKind.Stun &&
                result.Detail.StartsWith("Public address seen as", StringComparison.Ordinal))
                _portPublicIp = result.Detail.Substring("Public address seen as".Length).Trim();
        }

        // The failure test comes from each result's IsFailure. Critical targets are counted
        // separately as required.
        int failed = 0, required = 0;
        foreach (var result in _portResults)
        {
            if (!result.IsFailure) continue;
            failed++;
            if (result.Target.Critical) required++;
        }

        if (failed == 0)
        {
            _portSummary.Text = T("Everything the phone needs is open.");
            _portSummary.Foreground = Green;
        }
        else if (required > 0)
        {
            _portSummary.Text = T("The phone cannot work on this network.") + "  " + string.Format(T("{0} required check(s) failed."), required);
            _portSummary.Foreground = Red;
        }
        else
        {
            _portSummary.Text = string.Format(T("{0} optional check(s) failed."), failed);
            _portSummary.Foreground = Amber;
        }

        Log("PORTCHECK " + _portResults.Count + " checked, " + failed + " failed" + (required > 0 ? " (" + required + " required)" : ""));
    }

    /// <summary>
    /// A DNS failure is red, like a blocked port, and no answer is amber. Pending and NotTested
    /// fall through to grey.
    /// </summary>
    private static IBrush PortColour(PortCheckState state) => state switch
    {
        PortCheckState.Open => Green,
        PortCheckState.Blocked => Red,
        PortCheckState.DnsFailed => Red,
        PortCheckState.NoAnswer => Amber,
        PortCheckState.Running => Blue,
        _ => Muted
    };

    private static string PortLabel(PortCheckState state) => state switch
    {
        PortCheckState.Open => T("OPEN"),
        PortCheckState.Blocked => T("BLOCKED"),
        PortCheckState.NoAnswer => T("NO ANSWER"),
        PortCheckState.DnsFailed => T("DNS"),
        PortCheckState.Running => "…",
        PortCheckState.NotTested => T("INFO"),
        _ => ""
    };

    /// <summary>
    /// Builds the row as a grid of dot, a text stack (name over description) and a state label.
    /// UpdatePortRow finds these parts by index, so their order is fixed. The description shows the
    /// detail if there is one, otherwise the target's translated purpose.
    /// </summary>
    private Border MakePortRow(PortCheckTarget target, PortCheckState state, string detail)
    {
        var dot = new Ellipse { Width = 11, Height = 11, Fill = PortColour(state) };
        var name = new TextBlock
        {
            Text = target.Name + "   " + target.Where + "   " + target.Protocol,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ink,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var description = new TextBlock
        {
            Text = detail.Length > 0 ? detail : T(target.Purpose),
            FontSize = 11,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var label = new TextBlock
        {
            Text = PortLabel(state),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = PortColour(state),
            VerticalAlignment = VerticalAlignment.Center
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(dot, 0);
        var text = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, description }
        };
        Grid.SetColumn(text, 1);
        Grid.SetColumn(label, 2);
        grid.Children.Add(dot);
        grid.Children.Add(text);
        grid.Children.Add(label);

        return new Border
        {
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Child = grid
        };
    }

    /// <summary>
    /// Changes an existing row in place instead of replacing it. A target with no row, or a row of
    /// another shape, is skipped without error.
    /// </summary>
    private void UpdatePortRow(PortCheckTarget target, PortCheckState state, string detail)
    {
        if (!_portRowFor.TryGetValue(target, out var row)) return;
        if (row.Child is not Grid grid) return;

        if (grid.Children[0] is Ellipse dot)
            dot.Fill = PortColour(state);

        if (grid.Children[1] is StackPanel text && text.Children.Count > 1 && text.Children[1] is TextBlock description)
            description.Text = detail.Length > 0 ? detail : T(target.Purpose);

        if (grid.Children[2] is TextBlock label)
        {
            label.Text = PortLabel(state);
            label.Foreground = PortColour(state);
        }
    }

    /// <summary>
    /// Writes the report built from the finished results and public address to the clipboard. It
    /// takes the clipboard from the desktop lifetime's main window, or else from this window. Every
    /// failure, including a missing clipboard, is only logged.
    /// </summary>
    private async void CopyPortReport()
    {
        try
        {
            string report = PortCheck.BuildReport(_portResults, _portPublicIp);
            var clipboard = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow?.Clipboard
                : Clipboard;
            if (clipboard == null)
            {
                Log("PORTCHECK clipboard unavailable");
                return;
            }
            await clipboard.SetTextAsync(report);
            Log("PORTCHECK report copied");
        }
        catch (Exception ex)
        {
            Log("PORTCHECK copy failed: " + ex.Message);
        }
    }

    private void HideActivation()
    {
        if (_activation == null) return;
        _root.Children.Remove(_activation);
        _activation = null;
    }

    /// <summary>
    /// Trims the code and requires exactly six digits before contacting the server; for example "
    /// 123456 " passes and "12345" is rejected without a request.
    /// </summary>
    private async Task ActivateAsync(string rawCode, TextBlock status)
    {
        string code = rawCode.Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            status.Foreground = Red;
            status.Text = T("Enter a valid 6-digit code.");
            return;
        }

        status.Foreground = Blue;
        status.Text = T("Connecting securely to GarreTix…");
        try
        {
            var (config, json, statusCode) = await _api.ActivateAsync(code, GetDeviceId());
            // Any status outside 200–299, or a missing config, counts as a failure. The known
            // codes get messages, and any other code is shown as "HTTP" and its number.
            if (statusCode < 200 || statusCode >= 300 || config == null)
            {
                status.Foreground = Red;
                status.Text = statusCode switch
                {
                    404 => T("Activation code not found."),
                    409 => T("This activation code was already used."),
                    410 => T("This activation code has expired."),
                    422 => T("Invalid activation request."),
                    _ => "HTTP " + statusCode
                };
                return;
            }

            // The server's JSON is stored as received. Timers start before SIP so the heartbeat
            // and provisioning schedules also run if registration fails.
            _cfg = config;
            SecureStore.Save(ConfigPath, json);
            ApplyTimers();
            HideActivation();
            UpdateHeader();
            RefreshDeviceInfo();
            StartSip();
        }
        catch (Exception ex)
        {
            Log("ACTIVATE ERROR " + ex);
            status.Foreground = Red;
            status.Text = T("Connection error — details are in the log.");
        }
    }

    /// <summary>
    /// Deletes the stored configuration and returns to the activation form. A failed delete is only
    /// logged, and the in-memory sign-out still goes ahead. SIP, heartbeat and provisioning stop;
    /// the update timer keeps running.
    /// </summary>
    private void SignOutToActivation(string? message = null)
    {
        try
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        }
        catch (Exception ex)
        {
            Log("SIGN OUT failed: " + ex.Message);
        }
        _sip.Stop();
        _cfg = null;
        _heartbeatTimer?.Stop(); _heartbeatTimer = null;
        _provisionTimer?.Stop(); _provisionTimer = null;
        UpdateHeader();
        RefreshDeviceInfo();
        ShowActivation(message);
    }

    /// <summary>
    /// Sets the call flags and shows the overlay before dialling, so the panel appears at once. The
    /// later Calling event from SIP then only updates the status text, because the panel already
    /// exists.
    /// </summary>
    private async void StartCall(string number)
    {
        number = number.Trim();
        // Blank numbers and a device that is not activated are ignored silently.
        if (string.IsNullOrWhiteSpace(number) || _cfg?.Account == null) return;

        _callNumber = number;
        _incomingCall = false;
        _callWasIncoming = false;
        _callInProgress = true;
        _callConnected = false;
        _callMuted = false;
        _callHeld = false;
        _callStatusText = "Calling…";
        _callStart = DateTime.Now;
        ShowCallPanel();
        await _sip.CallAsync(number);
    }

    /// <summary>
    /// Rebuilds the whole call overlay from the call fields, so it can be redrawn after a language
    /// rebuild without losing mute or hold. Features that are null allow every action; conference
    /// also needs a room from telephony config. It also replaces the one-second timer and starts
    /// ringing for an unanswered incoming call.
    /// </summary>
    private void ShowCallPanel()
    {
        HideCallPanel();

        var features = _cfg?.Features;
        bool canMute = features == null || features.Mute;
        bool canHold = features == null || features.Hold;
        bool canTransfer = features == null || features.Transfer;
        bool canAttended = features == null || features.AttendedTransfer;
        string room = _cfg?.Telephony?.ConferenceRoom ?? "";
        bool canConference = (features == null || features.Conference) && !string.IsNullOrWhiteSpace(room);

        _callWho = new TextBlock
        {
            Text = _callNumber,
            FontSize = 27,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ink,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _callState = new TextBlock
        {
            Text = T(_callStatusText),
            FontSize = 14,
            Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Flips the flag, tells SIP, and restyles the button. The handler reads _muteButton when
        // pressed, which by then is this button.
        _muteButton = MakeRoundAction(T("MUTE"), () =>
        {
            _callMuted = !_callMuted;
            _sip.SetMute(_callMuted);
            SetActionActive(_muteButton, _callMuted, Red);
            UpdateCallState();
        });
        _holdButton = MakeRoundAction(T("HOLD"), () =>
        {
            _callHeld = !_callHeld;
            _sip.SetHold(_callHeld);
            SetActionActive(_holdButton, _callHeld, Amber);
            UpdateCallState();
        });
        SetActionActive(_muteButton, _callMuted, Red);
        SetActionActive(_holdButton, _callHeld, Amber);

        var keypadButton = MakeRoundAction(T("KEYPAD"), () => ShowCallSection(1));
        var transferButton = MakeRoundAction(T("TRANSFER"), () => ShowCallSection(2));
        // Joins the conference room from config; the result only changes the status text.
        var conferenceButton = MakeRoundAction(T("CONFER."), async () =>
        {
            Log("CONFERENCE requested into room " + room);
            bool joined = await _sip.ConferenceAsync(room);
            _callStatusText = joined ? "Conference" : "Conference failed";
            UpdateCallState();
        });
        _muteButton.IsVisible = canMute;
        _holdButton.IsVisible = canHold;
        transferButton.IsVisible = canTransfer;
        conferenceButton.IsVisible = canConference;

        // Hidden while an incoming call rings; answering or the Connected event reveals it.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
            IsVisible = !_incomingCall,
            Children = { _muteButton, _holdButton, keypadButton, transferButton, conferenceButton }
        };
        _callActionsRow = actions;

        var dtmfPad = new UniformGrid { Columns = 3, Rows = 4 };
        foreach (string digit in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" })
        {
            // Each key sends its single character as DTMF.
            dtmfPad.Children.Add(MakeDialKey(digit, "", async () =>
            {
                await _sip.SendDtmfAsync(digit[0]);
                Log("DTMF " + digit);
            }));
        }
        var keypadSection = new StackPanel
        {
            Spacing = 10,
            IsVisible = false,
            Children = { dtmfPad, MakePill(T("BACK"), Card, Ink, () => ShowCallSection(0), true) }
        };
        _callKeypadRow = keypadSection;

        var transferBox = new TextBox { Watermark = T("TRANSFER CALL TO"), FontSize = 15 };
        // A successful blind transfer ends the call here. A failure leaves the call up and shows
        // "Transfer failed".
        var blind = MakePill(T("BLIND"), Blue, Brushes.White, async () =>
        {
            string target = (transferBox.Text ?? "").Trim();
            if (target.Length == 0) return;
            if (await _sip.BlindTransferAsync(target))
            {
                FinishCall("Transferred to " + target);
            }
            else
            {
                _callStatusText = "Transfer failed";
                UpdateCallState();
            }
        });
        // Starting an attended transfer leaves the first call on hold. The hold button and flag
        // are updated to match, and "Complete transfer" is revealed until the transfer completes
        // or is cancelled.
        var attended = MakePill(T("ATTENDED"), Teal, Brushes.White, async () =>
        {
            string target = (transferBox.Text ?? "").Trim();
            if (target.Length == 0) return;
            if (await _sip.StartAttendedTransferAsync(target))
            {
                _callHeld = true;
                SetActionActive(_holdButton, true, Amber);
                if (_completeTransfer != null) _completeTransfer.IsVisible = true;
                _callStatusText = "Consulting…";
            }
            else
            {
                _callStatusText = "Transfer failed";
            }
            UpdateCallState();
        });
        attended.IsVisible = canAttended;
        var complete = MakePill(T("COMPLETE TRANSFER"), Green, Brushes.White, async () =>
        {
            if (await _sip.CompleteAttendedTransferAsync())
            {
                FinishCall("Transfer completed");
            }
            else
            {
                _callStatusText = "Transfer failed";
                UpdateCallState();
            }
        });
        complete.IsVisible = false;
        _completeTransfer = complete;
        // Cancelling marks the first call as no longer held and hides "Complete transfer". The
        // hold flag is cleared here without calling SetHold; resuming audio is left to
        // CancelAttendedTransfer.
        var cancel = MakePill(T("CANCEL"), Card, Ink, () =>
        {
            _sip.CancelAttendedTransfer();
            _callHeld = false;
            SetActionActive(_holdButton, false, Amber);
            if (_completeTransfer != null) _completeTransfer.IsVisible = false;
            ShowCallSection(0);
            UpdateCallState();
        }, true);

        var transferSection = new StackPanel
        {
            Spacing = 10,
            IsVisible = false,
            Children =
            {
                MakeCard(new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        transferBox,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { blind, attended } },
                        complete,
                        cancel
                    }
                })
            }
        };
        _callTransferCard = transferSection;

        // The UI switches to the in-call layout before SIP finishes answering. Timing starts only
        // when the Connected event arrives.
        var answer = MakePill(T("ANSWER"), Green, Brushes.White, async () =>
        {
            StopRing();
            _incomingCall = false;
            if (_callActionsRow != null) _callActionsRow.IsVisible = true;
            RefreshBottomBar();
            await _sip.AnswerAsync();
        });
        answer.Width = 150;
        answer.Height = 52;
        // A rejected call still goes through FinishCall, so it is saved to recents as incoming
        // with 0 seconds.
        var reject = MakePill(T("REJECT"), Red, Brushes.White, () =>
        {
            StopRing();
            _sip.RejectIncoming();
            FinishCall("Rejected");
        });
        reject.Width = 150;
        reject.Height = 52;
        // Hang up ends the call in the UI at once. The Idle event that SIP may send afterwards
        // reaches FinishCall again, but _callInProgress is already false, so no second recent is
        // saved.
        var end = MakePill(T("END CALL"), Red, Brushes.White, () =>
        {
            _sip.Hangup();
            FinishCall("Call ended");
        });
        end.Height = 54;

        var answerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 14,
            Children = { answer, reject }
        };
        var bottom = new StackPanel { Spacing = 10, Children = { answerRow, end } };
        _answerRow = answerRow;
        _endCallButton = end;
        _bottomBar = bottom;
        RefreshBottomBar();

        var panel = new Border
        {
            Background = Bg,
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(22, 24, 22, 20),
                    Spacing = 16,
                    Children = { _callWho, _callState, actions, keypadSection, transferSection, bottom }
                }
            }
        };
        _callPanel = panel;
        _root.Children.Add(panel);

        // Replaces any earlier timer so only one redraws the elapsed time.
        _callTimer?.Stop();
        _callTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _callTimer.Tick += (_, _) => UpdateCallState();
        _callTimer.Start();

        if (_incomingCall) StartRing();
        UpdateCallState();
    }

    /// <summary>
    /// Section 0 is the action row, 1 the DTMF keypad and 2 the transfer card. The action row stays
    /// hidden while an incoming call is unanswered.
    /// </summary>
    private void ShowCallSection(int section)
    {
        if (_callActionsRow != null) _callActionsRow.IsVisible = section == 0 && !_incomingCall;
        if (_callKeypadRow != null) _callKeypadRow.IsVisible = section == 1;
        if (_callTransferCard != null) _callTransferCard.IsVisible = section == 2;
    }

    private void RefreshBottomBar()
    {
        if (_answerRow != null) _answerRow.IsVisible = _incomingCall;
        if (_endCallButton != null) _endCallButton.IsVisible = !_incomingCall;
    }

    /// <summary>
    /// Active buttons take the given colour with white text; inactive ones go back to the card
    /// colour with navy text. A null button, meaning no call overlay, is ignored.
    /// </summary>
    private static void SetActionActive(Border? button, bool active, IBrush activeColour)
    {
        if (button == null) return;
        button.Background = active ? activeColour : Card;
        if (button.Child is TextBlock caption)
            caption.Foreground = active ? Brushes.White : Navy;
    }

    /// <summary>
    /// Plays once at once and then every three seconds until StopRing. Stopping first means
    /// repeated calls never leave two timers ringing.
    /// </summary>
    private void StartRing()
    {
        StopRing();
        PlaySystemSound();
        _ringTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _ringTimer.Tick += (_, _) => PlaySystemSound();
        _ringTimer.Start();
    }

    private void StopRing()
    {
        _ringTimer?.Stop();
        _ringTimer = null;
    }

    /// <summary>
    /// Plays a macOS system sound through a separate afplay process without waiting for it. If the
    /// sound file is missing, nothing plays; a failure to start is logged.
    /// </summary>
    private void PlaySystemSound()
    {
        try
        {
            const string sound = "/System/Library/Sounds/Ping.aiff";
            if (!File.Exists(sound)) return;
            Process.Start(new ProcessStartInfo("/usr/bin/afplay") { UseShellExecute = false, ArgumentList = { sound } });
        }
        catch (Exception ex)
        {
            Log("AUDIO ring failed: " + ex.Message);
        }
    }

    private void HideCallPanel()
    {
        if (_callPanel == null) return;
        _root.Children.Remove(_callPanel);
        _callPanel = null;
    }

    /// <summary>
    /// Chooses the status line by priority: ringing incoming, then not yet connected (the stored
    /// status text), then held, muted or connected with the elapsed time. Elapsed time uses "mm:ss"
    /// under an hour, so 65 seconds shows "01:05", and "h:mm:ss" from an hour up, so 3725 seconds
    /// shows "1:02:05".
    /// </summary>
    private void UpdateCallState()
    {
        if (_callState == null) return;

        if (_incomingCall)
        {
            _callState.Text = T("Incoming call…");
            _callState.Foreground = Green;
            return;
        }
        if (!_callConnected)
        {
            _callState.Text = T(_callStatusText);
            _callState.Foreground = Muted;
            return;
        }

        var duration = DateTime.Now - _callStart;
        string elapsed = duration.ToString(duration.TotalHours >= 1 ? "h\\:mm\\:ss" : "mm\\:ss");
        if (_callHeld)
        {
            _callState.Text = T("On hold") + "  •  " + elapsed;
            _callState.Foreground = Amber;
            return;
        }
        if (_callMuted)
        {
            _callState.Text = T("Muted") + "  •  " + elapsed;
            _callState.Foreground = Red;
            return;
        }
        _callState.Text = T("Connected") + "  •  " + elapsed;
        _callState.Foreground = Green;
    }

    /// <summary>
    /// Turns SIP call events into overlay and flag changes. A call that SIP starts or connects on
    /// its own gets an overlay here; one started by StartCall already has it. A second incoming
    /// call while an overlay is shown is not displayed. Failed and Idle both end the call through
    /// FinishCall.
    /// </summary>
    private void HandleCallState(SipCallState state, string info)
    {
        switch (state)
        {
            case SipCallState.Incoming:
                if (_callPanel != null) return;
                _callNumber = info;
                _incomingCall = true;
                _callWasIncoming = true;
                _callInProgress = true;
                _callConnected = false;
                _callMuted = false;
                _callHeld = false;
                _callStatusText = "Incoming call…";
                // The caller lookup runs without being awaited and may add a card to the overlay
                // later.
                _ = LookupCallerAsync(info);
                ShowCallPanel();
                return;

            case SipCallState.Calling:
                _callStatusText = "Calling…";
                if (_callPanel == null)
                {
                    if (!string.IsNullOrWhiteSpace(info)) _callNumber = info;
                    _incomingCall = false;
                    _callWasIncoming = false;
                    _callInProgress = true;
                    _callConnected = false;
                    _callStart = DateTime.Now;
                    ShowCallPanel();
                    return;
                }
                // The overlay already exists because StartCall made it, so only the status text
                // changes.
                break;

            case SipCallState.Ringing:
                _callStatusText = "Ringing…";
                // Without an overlay there is nothing to update, so a Ringing event alone never
                // opens the call panel.
                if (_callPanel == null) return;
                break;

            case SipCallState.Connected:
                StopRing();
                _incomingCall = false;
                _callInProgress = true;
                // Only the first Connected event starts the clock, so later ones, for example
                // after hold or resume, do not reset the elapsed time.
                if (!_callConnected)
                {
                    _callConnected = true;
                    _callStart = DateTime.Now;
                }
                _callStatusText = "Connected";
                if (_callPanel == null)
                {
                    if (string.IsNullOrWhiteSpace(_callNumber) && !string.IsNullOrWhiteSpace(info)) _callNumber = info;
                    ShowCallPanel();
                    return;
                }
                // Reveals the action row after answering, unless the user is using the keypad or
                // transfer section.
                if (_callActionsRow != null && _callKeypadRow?.IsVisible != true && _callTransferCard?.IsVisible != true)
                    _callActionsRow.IsVisible = true;
                RefreshBottomBar();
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
    /// Ends the call in the UI. It stops ringing and the timer, saves the call to recents once (0
    /// seconds if it never connected), removes the overlay and clears every call flag and overlay
    /// reference. For example, an outgoing call connected for 42 seconds is saved as "out" with 42
    /// seconds.
    /// </summary>
    private void FinishCall(string reason)
    {
        StopRing();
        _callTimer?.Stop();
        _callTimer = null;

        if (_callInProgress)
        {
            _callInProgress = false;
            int seconds = _callConnected ? (int)(DateTime.Now - _callStart).TotalSeconds : 0;
            if (!string.IsNullOrWhiteSpace(_callNumber))
                _settings.AddRecent(_callNumber, _callWasIncoming ? "in" : "out", seconds);
            Log("CALL finished " + _callNumber + " (" + seconds + "s) — " + reason);
        }

        HideCallPanel();
        _callActionsRow = _callKeypadRow = _callTransferCard = null;
        _bottomBar = _answerRow = null;
        _endCallButton = null;
        _muteButton = _holdButton = _completeTransfer = null;
        _incomingCall = false;
        _callWasIncoming = false;
        _callConnected = false;
        _callMuted = false;
        _callHeld = false;

        if (_pageRecents?.IsVisible == true) RefreshRecents();
    }

    /// <summary>
    /// Looks the caller up only when an API key is configured, caller lookup is not switched off,
    /// and CallTrustClient can normalise the number. Results without a link are dropped. The card
    /// is posted to the UI thread, and any failure is only logged.
    /// </summary>
    private async Task LookupCallerAsync(string number)
    {
        try
        {
            string? key = _cfg?.CallTrustKey;
            if (string.IsNullOrWhiteSpace(key)) return;
            if (_cfg?.Features != null && !_cfg.Features.CallerLookup) return;
            if (CallTrustClient.Normalise(number) == null) return;

            var result = await _callTrust.LookupAsync(number, key, _cfg?.CallTrustUrl);
            if (result?.Link == null) return;
            OnUi(() => ShowCallerCard(number, result));
        }
        catch (Exception ex)
        {
            Log("CALLTRUST lookup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds a caller card to the open call overlay. If the overlay has closed or is not the
    /// expected shape, nothing happens.
    /// </summary>
    private void ShowCallerCard(string number, CallerLookup info)
    {
        if (_callPanel is not Border panel) return;

        StackPanel? stack = panel.Child switch
        {
            ScrollViewer scroll => scroll.Content as StackPanel,
            StackPanel direct => direct,
            _ => null
        };
        if (stack == null) return;

        // Inserts after the number and status lines; Math.Min keeps the index valid for a shorter
        // stack.
        int insertAt = Math.Min(2, stack.Children.Count);
        var open = MakePill(T(info.Found ? "CUSTOMER DETAILS" : "UPDATE DETAILS"), info.Found ? Green : Blue, Brushes.White, () =>
        {
            try
            {
                // Only absolute http or https links are opened with the system handler; anything
                // else is ignored.
                if (Uri.TryCreate(info.Link, UriKind.Absolute, out var link) &&
                    (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp))
                    Process.Start(new ProcessStartInfo(info.Link) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("CALLTRUST link failed: " + ex.Message);
            }
        });

        stack.Children.Insert(insertAt, MakeCard(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = T(info.Found ? "Known customer" : "Not in CallTrust"),
                    FontSize = 12,
                    Foreground = info.Found ? Green : Amber
                },
                open
            }
        }));
    }

    /// <summary>
    /// Loads the stored configuration at startup. If there is none, or it cannot be read, the
    /// activation form is shown. Otherwise, in order: draw the header, start the timers, refresh
    /// provisioning without restarting SIP (it starts just after), send a "boot" heartbeat, start
    /// SIP, and fetch pending commands. Any exception, such as unreadable JSON, shows activation
    /// with a message.
    /// </summary>
    private async Task LoadExistingAsync()
    {
        try
        {
            string? json = SecureStore.Load(ConfigPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                ShowActivation();
                return;
            }

            // Property names are matched case-insensitively.
            _cfg = JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (_cfg == null)
            {
                ShowActivation();
                return;
            }

            UpdateHeader();
            RefreshDeviceInfo();
            ApplyTimers();
            await RefreshProvisioningAsync(false);
            await SendHeartbeatAsync("boot");
            StartSip();
            await PollCommandsAsync();
        }
        catch (Exception ex)
        {
            Log("LOAD ERROR " + ex);
            ShowActivation(T("Stored configuration could not be opened. Activate again."));
        }
    }

    /// <summary>
    /// Starts SIP again with the current DND setting and the saved device names. Every restart path
    /// in this window goes through here, and it does nothing before activation.
    /// </summary>
    private void StartSip()
    {
        if (_cfg?.Account == null) return;
        _sip.DndEnabled = _settings.Dnd;
        _sip.Start(_cfg, _settings.SpeakerName, _settings.MicName);
    }

    /// <summary>
    /// The first check runs two minutes after opening, then every five minutes. Each tick reads the
    /// manifest URL from the current config, because provisioning may change it. Mac App Store
    /// builds never start this timer.
    /// </summary>
    private void StartUpdateTimer()
    {
        if (IsMacAppStoreBuild) return;

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _updateTimer.Tick += async (_, _) =>
        {
            if (_updateTimer != null) _updateTimer.Interval = TimeSpan.FromMinutes(5);
            _updater.SetManifestUrl(_cfg?.UpdateUrl);
            await _updater.TickAsync(false);
        };
        _updateTimer.Start();
    }

    /// <summary>
    /// True while a call is shown, ringing, flagged in progress, or active in SIP.
    /// </summary>
    private bool UpdateWouldInterrupt() =>
        _callInProgress || _incomingCall || _callPanel != null || _sip.IsCallActive;

    /// <summary>
    /// Replaces both timers with intervals from config, clamped to a range. A 10-second heartbeat
    /// becomes 30, a missing one 60, and a provisioning interval of 100000 becomes 86400. Called
    /// again whenever the config changes.
    /// </summary>
    private void ApplyTimers()
    {
        _heartbeatTimer?.Stop();
        _provisionTimer?.Stop();

        int heartbeatSeconds = Math.Clamp(_cfg?.Management?.HeartbeatInterval ?? 60, 30, 3600);
        int provisionSeconds = Math.Clamp(_cfg?.Management?.ProvisioningInterval ?? 900, 60, 86400);

        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(heartbeatSeconds) };
        _heartbeatTimer.Tick += async (_, _) => await SendHeartbeatAsync();
        _heartbeatTimer.Start();

        _provisionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(provisionSeconds) };
        _provisionTimer.Tick += async (_, _) =>
        {
            int status = await RefreshProvisioningAsync(true);
            // These statuses mean the server no longer accepts this device, so it is signed out;
            // otherwise pending commands are fetched.
            if (status is 401 or 403 or 404 or 410)
            {
                SignOutToActivation(T("This device is no longer authorised. Enter a new activation code."));
                return;
            }
            await PollCommandsAsync();
        };
        _provisionTimer.Start();
    }

    /// <summary>
    /// Returns the HTTP status, or 0 with no config or on an exception. A fresh config is accepted
    /// only if its version is not older than the current one. For example, version 6 from the
    /// server while holding 7 is ignored, but its status is still returned.
    /// </summary>
    private async Task<int> RefreshProvisioningAsync(bool restartSip = true)
    {
        if (_cfg == null) return 0;
        try
        {
            var (fresh, _, status) = await _api.RefreshProvisioningAsync(_cfg);
            if (fresh != null && fresh.ConfigVersion >= _cfg.ConfigVersion)
            {
                // A fresh config without a device token keeps the current token and device id, so
                // later authenticated calls keep working.
                if (string.IsNullOrWhiteSpace(fresh.Device?.DeviceToken) && !string.IsNullOrWhiteSpace(_cfg.Device?.DeviceToken))
                {
                    fresh.Device ??= new DeviceInfo();
                    fresh.Device.DeviceToken = _cfg.Device!.DeviceToken;
                    fresh.Device.DeviceId = _cfg.Device.DeviceId;
                }

                _cfg = fresh;
                // Unlike activation, this saves _cfg as re-serialised here, not the server's raw
                // JSON.
                SecureStore.Save(ConfigPath, JsonSerializer.Serialize(_cfg));
                UpdateHeader();
                RefreshDeviceInfo();
                if (_pageLines?.IsVisible == true) RefreshLines();
                ApplyTimers();
                if (restartSip && !_sip.IsCallActive) StartSip();
            }
            return status;
        }
        catch (Exception ex)
        {
            Log("PROVISION ERROR " + ex);
            return 0;
        }
    }

    /// <summary>
    /// Asks the server for the current config after a registration failure, then restarts SIP
    /// unless a call is active. It is skipped before activation and while the activation form is
    /// up, and runs at most once per 30 seconds; failures 20 seconds apart cause one attempt.
    /// </summary>
    private async Task HandleRegistrationFailureAsync()
    {
        if (_cfg == null || _activation != null) return;
        if ((DateTime.Now - _lastReprovision).TotalSeconds < 30) return;

        _lastReprovision = DateTime.Now;
        Log("REGISTRATION failed — asking the provisioning server for the current configuration");
        int status = await RefreshProvisioningAsync(false);
        if (status is 401 or 403 or 404 or 410)
        {
            SignOutToActivation(T("This device is no longer authorised. Enter a new activation code."));
            return;
        }
        if (!_sip.IsCallActive) StartSip();
    }

    /// <summary>
    /// Runs each command the server returns, in order, after trimming and lower-casing it. A
    /// failure to fetch is only logged.
    /// </summary>
    private async Task PollCommandsAsync()
    {
        if (_cfg == null) return;
        try
        {
            foreach (string command in await _api.GetCommandsAsync(_cfg, GetDeviceId()))
                ExecuteRemoteCommand(command.Trim().ToLowerInvariant());
        }
        catch (Exception ex)
        {
            Log("COMMANDS failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Unknown commands are logged and ignored. "disable_account" only stops SIP and keeps the
    /// config, so any later StartSip, for example from "reregister", a network change or a
    /// provisioning update, registers again.
    /// </summary>
    private void ExecuteRemoteCommand(string command)
    {
        Log("COMMAND received: " + command);
        switch (command)
        {
            case "reload_config":
                _ = RefreshProvisioningAsync(true);
                return;
            case "reregister":
                StartSip();
                return;
            case "disable_account":
                _sip.Stop();
                UpdateHeader();
                RefreshDeviceInfo();
                return;
            case "logout":
                SignOutToActivation(T("This device was signed out by GarreTix."));
                return;
            case "restart_app":
                RestartApp();
                return;
            case "update_app":
                if (IsMacAppStoreBuild)
                {
                    Log("COMMAND update_app ignored - Mac App Store build");
                    return;
                }
                _updater.SetManifestUrl(_cfg?.UpdateUrl);
                _ = _updater.TickAsync(true);
                return;
            default:
                Log("COMMAND unknown: " + command);
                return;
        }
    }

    /// <summary>
    /// Starts a new copy of the app, then closes this window even if starting it failed. The
    /// Closing handler does the cleanup.
    /// </summary>
    private void RestartApp()
    {
        try
        {
            string? path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log("RESTART failed: " + ex.Message);
        }
        Close();
    }

    /// <summary>
    /// Redraws the header for both directions. When the network comes back on an activated device,
    /// SIP is restarted and a heartbeat sent, without checking for an active call.
    /// </summary>
    private void OnNetworkAvailabilityChanged(bool available)
    {
        Log("NETWORK " + (available ? "available" : "unavailable"));
        UpdateHeader();
        if (!available || _cfg?.Account == null) return;

        // Lets OnNetworkAddressChanged skip the address change that usually comes with the network
        // returning.
        _lastNetworkRestart = DateTime.Now;
        StartSip();
        _ = SendHeartbeatAsync();
    }

    /// <summary>
    /// Reacts to a new address at most once per 10 seconds, and only while online and activated. It
    /// sends a heartbeat, which reports the change, and restarts SIP unless a call is active.
    /// </summary>
    private void OnNetworkAddressChanged()
    {
        if (_cfg?.Account == null || !NetworkAvailable) return;
        if ((DateTime.Now - _lastNetworkRestart).TotalSeconds < 10) return;

        _lastNetworkRestart = DateTime.Now;
        Log("NETWORK address changed");
        _ = SendHeartbeatAsync();
        if (!_sip.IsCallActive) StartSip();
        UpdateHeader();
    }

    /// <summary>
    /// Picks the event name: a forced one; otherwise "ip_change" when a known earlier address
    /// differs from a non-empty current one; otherwise the registration state. For example, the
    /// address changing from A to B sends "ip_change" once, and the next beat sends "registered".
    /// The reported values are recorded before sending, so a send that fails is not reported as a
    /// change again.
    /// </summary>
    private async Task SendHeartbeatAsync(string? forcedEvent = null)
    {
        if (_cfg == null) return;

        string ip = ApiClient.LocalIPAddress() ?? "";
        string eventName = forcedEvent ??
            (_lastReportedIp != null && ip.Length > 0 && ip != _lastReportedIp ? "ip_change"
            : _sip.IsRegistered ? "registered" : "unregistered");
        _lastReportedIp = ip;
        _lastReportedRegistered = _sip.IsRegistered;
        await _api.SendHeartbeatAsync(_cfg, GetDeviceId(), eventName);
    }

    /// <summary>
    /// Returns the persisted device id. The first call creates a "mac-" id from a new GUID and
    /// stores it. The file is read on every call. On any file error the fixed "mac-unknown" is
    /// returned and nothing is saved.
    /// </summary>
    private string GetDeviceId()
    {
        try
        {
            if (File.Exists(DevicePath)) return File.ReadAllText(DevicePath).Trim();
            string id = "mac-" + Guid.NewGuid();
            File.WriteAllText(DevicePath, id);
            return id;
        }
        catch
        {
            return "mac-unknown";
        }
    }

    /// <summary>
    /// Appends a line stamped with local time and offset. Errors are swallowed, so logging never
    /// throws into a caller.
    /// </summary>
    private void Log(string text)
    {
        try
        {
            File.AppendAllText(_logPath, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " " + text + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Splits on spaces, dots, hyphens and underscores. Two or more parts give the first letter of
    /// each of the first two ("Front Desk" gives "FD"); one part gives its first two letters
    /// ("reception" gives "RE"); a one-letter part gives just that letter; no parts give "PC".
    /// </summary>
    private static string Initials(string name)
    {
        string[] parts = name.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "PC";
        if (parts.Length == 1)
            return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0].Substring(0, 2).ToUpperInvariant();
        return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant();
    }

    /// <summary>
    /// Writes only to the log; nothing appears on screen.
    /// </summary>
    private void ShowToast(string message) => Log("UI " + message);

    private static Border MakeCard(Control child) => new Border
    {
        Background = Card,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(16),
        Child = child
    };

    private static TextBlock MakeSectionLabel(string text) =>
        new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Muted };

    /// <summary>
    /// A Border that acts as a button through PointerPressed, so it fires on press, not release.
    /// Async lambdas passed as onClick become async void handlers.
    /// </summary>
    private static Border MakePill(string text, IBrush background, IBrush foreground, Action onClick, bool border = false)
    {
        var pill = new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(20),
            Height = 42,
            Padding = new Thickness(18, 0, 18, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderBrush = border ? Line : Brushes.Transparent,
            BorderThickness = new Thickness(border ? 1 : 0),
            Child = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        pill.PointerPressed += (_, _) => onClick();
        return pill;
    }

    private static Border MakeSmallButton(string text, Action onClick)
    {
        var button = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#33FFFFFF")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 3, 9, 3),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeight.SemiBold }
        };
        button.PointerPressed += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A round 72-pixel key with the digit and, when given, a smaller sub-label beneath.
    /// </summary>
    private static Border MakeDialKey(string digit, string letters, Action onClick)
    {
        var face = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = digit,
                    FontSize = 21,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Navy,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        };
        if (letters.Length > 0)
        {
            face.Children.Add(new TextBlock
            {
                Text = letters,
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        var key = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = face
        };
        key.PointerPressed += (_, _) => onClick();
        return key;
    }

    /// <summary>
    /// The caption TextBlock is the Border's direct Child, which SetActionActive depends on to
    /// recolour it.
    /// </summary>
    private static Border MakeRoundAction(string caption, Action onClick)
    {
        var action = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock
            {
                Text = caption,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Navy,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };
        action.PointerPressed += (_, _) => onClick();
        return action;
    }

    /// <summary>
    /// Shared static brushes used by every control in the window.
    /// </summary>
    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#F6F8FB"));
    private static readonly IBrush Card = Brushes.White;
    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#16202C"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#697686"));
    private static readonly IBrush Line = new SolidColorBrush(Color.Parse("#E2E8F0"));
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#1668C4"));
    private static readonly IBrush Teal = new SolidColorBrush(Color.Parse("#12B8BF"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#17A673"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#E5484D"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#D68F0A"));
    private static readonly IBrush Navy = new SolidColorBrush(Color.Parse("#0B2C55"));

    /// <summary>
    /// Worked out once for the class: a Mac App Store build is recognised by a receipt file one
    /// folder above the app's base directory. Such builds skip self-updates.
    /// </summary>
    private static readonly bool IsMacAppStoreBuild =
        File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "_MASReceipt", "receipt"));
}
