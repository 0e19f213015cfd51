using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// The viewer window: hosts a <see cref="SessionView"/> (picture, input, quality, monitors, chat,
/// files) and adds the session controls only it offers: screenshot and recording, sharing my
/// screen and folders, tunnels, remote printing, the Windows session picker, privacy mode, input
/// lock, elevation, security code, link figures and the stall/undecodable notices.
/// </summary>
public partial class RemoteSessionWindow : Window
{
    /// <summary>Automatic quality (ramp and congestion) for new viewer sessions; the main window sets it from the settings.</summary>
    public static bool AutoQualityDefault { get => ViewerSession.AutoQualityDefault; set => ViewerSession.AutoQualityDefault = value; }
    /// <summary>Starting value of <see cref="OpenFullscreen"/>.</summary>
    public static bool DefaultOpenFullscreen { get; set; }
    /// <summary>New sessions start in actual size instead of fit; the main window sets it from the settings.</summary>
    public static bool DefaultOpenActualSize { get; set; }
    /// <summary>Saved view toggles by key ("cursor", "clipboard"); null keeps the view's default.</summary>
    public static Func<string, bool?>? LoadPreference { get; set; }
    public static Action<string, bool>? SavePreference { get; set; }
    public static Func<bool>? LoadAutoPastePreference { get; set; }
    public static Action<bool>? SaveAutoPastePreference { get; set; }

    public string PeerIdForThumbnail { get => _view.PeerIdForThumbnail; set => _view.PeerIdForThumbnail = value ?? ""; }
    /// <summary>File send limit in bytes per second; 0 = none.</summary>
    public long FileSpeedLimit { get => _session.FileSpeedLimit; set => _session.FileSpeedLimit = value; }
    /// <summary>Folder for screenshots and recordings; empty = My Pictures.</summary>
    public string ScreenshotSaveDir { get; set; } = "";
    /// <summary>Raised once, after the window closed and the session was disposed.</summary>
    public event Action? SessionClosed;
    /// <summary>Asked when the session ends without the host ending it; false keeps the window's end notice.</summary>
    public Func<bool>? ReconnectAllowed { get; set; }
    public event Action? ReconnectRequested;
    public bool IsSharingScreen => _session.IsSharingMyScreen;
    public bool OpenFullscreen { get; set; } = DefaultOpenFullscreen;
    /// <summary>With <see cref="SessionTabs.Enabled"/>, the session opens as a tab of the shared tab window.</summary>
    public bool JoinTabs { get; set; } = true;

    private readonly ViewerSession _session;
    private readonly SessionView _view;
    private readonly int _requestedFps;
    private readonly DispatcherTimer _linkTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private BitmapSource? _lastFrame;
    private readonly object _recordGate = new();
    private AviMjpegRecorder? _recorder;
    private int _recordW, _recordH;
    private string _recordPath = "";
    private PrinterBridge? _printer;
    private PrinterWindow? _printerWindow;
    private string _printerName = "";
    private TunnelWindow? _tunnelWindow;
    private readonly Dictionary<string, int> _tunnelPorts = new();   // "host:port" → local port
    private List<WindowsSessionInfo>? _windowsSessions;
    private bool _inTab, _closed, _fullscreenApplied;
    private WindowStyle _savedStyle;
    private WindowState _savedState;
    private bool _savedTopmost;

    public RemoteSessionWindow(string ip, int port, string token, string passwordHash, string viewerName, string machineName,
                               SessionSettingsPayload settings, string peerLabel, string? authSecret = null)
        : this(new ViewerSession(ip, port, token, passwordHash, viewerName, machineName, settings, authSecret), settings, peerLabel)
    {
    }

    public RemoteSessionWindow(ViewerSession session, SessionSettingsPayload settings, string peerLabel)
    {
        InitializeComponent();
        LocalizationManager.ApplyDirection(this);
        Title = peerLabel;
        _session = session;
        _requestedFps = settings.TargetFps;
        // The view starts the session on its Loaded.
        _view = new SessionView(session, settings, peerLabel);
        ViewHost.Child = _view;
        ApplyPreferences();

        _view.CloseRequested += _ => { if (!_closed) Close(); };
        _view.FullscreenToggleRequested += OnFullscreenToggle;
        _view.ActivateRequested += _ => { if (_inTab) SessionTabs.Select(this); };
        _view.Loaded += (_, _) =>
        {
            if (_fullscreenApplied) return;
            _fullscreenApplied = true;
            // The view's own fullscreen button, so its layout and this frame switch together.
            if (OpenFullscreen && !_view.IsFullscreen) _view.FullscreenButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };

        // Session events arrive on background threads.
        _session.FrameReceived += OnFrame;
        _session.Ended += _ => Ui(OnEnded);
        _session.ShareScreenResponded += wanted => Ui(() =>
        {
            ShareScreenButton.IsChecked = _session.IsSharingMyScreen;
            if (!wanted) _view.SessionStatus.Text = "طرفِ مقابل نمایشِ صفحه‌ی شما را نپذیرفت.";
        });
        _session.HostPrivilegeReceived += level => Ui(() => ShowPrivilege(level));
        _session.PrivacyStateReceived += (hidden, blocked, text) => Ui(() =>
        {
            PrivacyButton.IsChecked = hidden;
            InputLockButton.IsChecked = blocked;
            if (text.Length > 0) PrivacyButton.ToolTip = text;
        });
        _session.InputPermissionChanged += allowed => Ui(() => ViewOnlyNotice.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible);
        _session.EncryptionChanged += _ => Ui(ShowSecurity);
        _session.KeyAuthChanged += _ => Ui(ShowSecurity);
        _session.Stalled += stalled => Ui(() => StallNotice.Visibility = stalled ? Visibility.Visible : Visibility.Collapsed);
        _session.VideoUndecodable += message => Ui(() => { VideoNotice.Text = "⛔ " + message; VideoNotice.Visibility = Visibility.Visible; });
        _session.ServicesReceived += OnServices;
        _session.Forwarder.Log += m => AppLog.Log("TUNNEL", m);
        _session.SessionListReceived += list => Ui(() => OnSessionList(list));
        // A list that came before the handler above is parked in the session.
        if (_session.TakePendingSessionList() is { } pending) Ui(() => OnSessionList(pending));
        ShowSecurity();

        // Pings measure the round trip and keep the link busy: the host's direct link falls back
        // to the relay after 3 s without traffic from this side.
        _linkTimer.Tick += (_, _) => { _session.SendPing(); ShowLinkStats(); };
        _linkTimer.Start();
        Deactivated += (_, _) => ReleaseHeldKeys();
    }

    private void Ui(Action a) => Dispatcher.BeginInvoke(a);

    /// <summary>The window the view is shown in: this one, or the tab window.</summary>
    private Window HostFrame => GetWindow(_view) ?? this;

    /// <summary>Key-ups for modifiers still held when focus leaves, so none sticks on the host.</summary>
    internal void ReleaseHeldKeys() => _session.ReleaseHeldKeys(new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 });

    /// <summary>Route label (direct/relay); may be called from any thread.</summary>
    public void SetTransport(bool direct, string label, bool fallback = false) => Ui(() =>
        TransportText.Text = (direct ? "⚡ مستقیم" : "🛰 رله") + (string.IsNullOrEmpty(label) ? "" : ": " + label) + (fallback ? " (مسیرِ پشتیبان)" : ""));

    private void ApplyPreferences()
    {
        if (LoadPreference?.Invoke("cursor") is bool cursor) _view.CursorCheck.IsChecked = cursor;
        if (LoadPreference?.Invoke("clipboard") is bool clipboard) _view.ClipboardCheck.IsChecked = clipboard;
        // Click is raised only by the user, not by the settings applied above.
        _view.CursorCheck.Click += (_, _) => SavePreference?.Invoke("cursor", _view.CursorCheck.IsChecked == true);
        _view.ClipboardCheck.Click += (_, _) => SavePreference?.Invoke("clipboard", _view.ClipboardCheck.IsChecked == true);
        AutoPasteCheck.IsChecked = LoadAutoPastePreference?.Invoke() == true;
        _view.AutoPasteFiles = AutoPasteCheck.IsChecked == true;
    }

    private void OnAutoPasteClick(object sender, RoutedEventArgs e)
    {
        _view.AutoPasteFiles = AutoPasteCheck.IsChecked == true;
        SaveAutoPastePreference?.Invoke(_view.AutoPasteFiles);
    }

    // ---------------- Tabs, fullscreen, close ----------------

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (!SessionTabs.Enabled || !JoinTabs) return;
        // The content moves to a tab; this window stays open, off screen and hidden, so its
        // members and events keep working for the main window.
        _inTab = true;
        ShowInTaskbar = false;
        Left = Top = -32000;
        var content = (UIElement)Content;
        Content = null;
        SessionTabs.Join(this, content, _view);
        Dispatcher.BeginInvoke(new Action(() => { if (!_closed) { Hide(); SessionTabs.Select(this); } }), DispatcherPriority.Send);
    }

    private void OnFullscreenToggle(SessionView view)
    {
        var w = HostFrame;
        if (view.IsFullscreen)
        {
            _savedStyle = w.WindowStyle; _savedState = w.WindowState; _savedTopmost = w.Topmost;
            SessionBar.Visibility = Visibility.Collapsed;
            w.WindowStyle = WindowStyle.None;
            // Maximizing again after the style change makes the borderless window cover the taskbar.
            if (w.WindowState == WindowState.Maximized) w.WindowState = WindowState.Normal;
            w.WindowState = WindowState.Maximized;
            w.Topmost = true;
        }
        else
        {
            SessionBar.Visibility = Visibility.Visible;
            w.WindowStyle = _savedStyle; w.WindowState = _savedState; w.Topmost = _savedTopmost;
        }
    }

    private void OnEnded()
    {
        // An end the host did not cause goes to the main window's reconnect when it allows one;
        // otherwise the view shows the reason and closes after its countdown.
        if (_closed || _session.EndedByHost || ReconnectRequested is null || ReconnectAllowed?.Invoke() == false) return;
        ReconnectRequested.Invoke();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _closed = true;
        _linkTimer.Stop();
        StopRecording();
        try { _printer?.Dispose(); } catch { }
        try { _printerWindow?.Close(); } catch { }
        try { _tunnelWindow?.Close(); } catch { }
        if (_inTab) SessionTabs.Leave(this);
        _view.DisposeSession();
        SessionClosed?.Invoke();
    }

    // ---------------- Screenshot and recording ----------------

    private void OnFrame(BitmapSource frame)
    {
        // Receive thread: keep the newest frame and append it to a running recording.
        Volatile.Write(ref _lastFrame, frame);
        lock (_recordGate)
        {
            if (_recorder is null) return;
            if (frame.PixelWidth != _recordW || frame.PixelHeight != _recordH)
            {
                // The AVI header fixes the size, so a resolution change ends the recording.
                Ui(() => { StopRecording(); RecordButton.IsChecked = false; });
                return;
            }
            try { _recorder.WriteFrame(AviMjpegRecorder.BitmapToJpeg(frame)); }
            catch (Exception ex) { AppLog.Log("RECORD", "⚠ نوشتنِ فریم ناموفق بود: " + ex.Message); }
        }
    }

    private string NewMediaPath(string extension)
    {
        var dir = string.IsNullOrWhiteSpace(ScreenshotSaveDir) ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : ScreenshotSaveDir;
        Directory.CreateDirectory(dir);
        var invalid = Path.GetInvalidFileNameChars();
        var peer = new string((PeerIdForThumbnail.Length > 0 ? PeerIdForThumbnail : "session").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(dir, $"PeldeNor_{peer}_{DateTime.Now:yyyyMMdd_HHmmss}{extension}");
    }

    private void LogEvent(string type, string path) =>
        EventLogService.Instance.LogSimple(type, PeerIdForThumbnail, _view.PeerLabel, "Outgoing", details: new Dictionary<string, string> { ["path"] = path });

    private void OnScreenshot(object sender, RoutedEventArgs e)
    {
        var frame = Volatile.Read(ref _lastFrame);
        if (frame is null) { _view.SessionStatus.Text = "هنوز تصویری از میزبان نرسیده است."; return; }
        try
        {
            var path = NewMediaPath(".png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(frame));
            using (var fs = File.Create(path)) enc.Save(fs);
            LogEvent("Screenshot", path);
            _view.SessionStatus.Text = "📸 ذخیره شد: " + path;
        }
        catch (Exception ex) { _view.SessionStatus.Text = "⚠ ذخیره‌ی تصویر ممکن نشد: " + ex.Message; }
    }

    private void OnRecordClick(object sender, RoutedEventArgs e)
    {
        if (_recorder is null) StartRecording(); else StopRecording();
        RecordButton.IsChecked = _recorder is not null;
    }

    private void StartRecording()
    {
        var frame = Volatile.Read(ref _lastFrame);
        if (frame is null) { _view.SessionStatus.Text = "هنوز تصویری از میزبان نرسیده است."; return; }
        // The file plays at the rate frames arrive now; the requested rate before any figures exist.
        int fps = (int)Math.Round(_session.Stats.Fps);
        if (fps <= 0) fps = _requestedFps;
        try
        {
            var path = NewMediaPath(".avi");
            var rec = new AviMjpegRecorder(path, frame.PixelWidth, frame.PixelHeight, fps);
            lock (_recordGate) { _recorder = rec; _recordW = frame.PixelWidth; _recordH = frame.PixelHeight; _recordPath = path; }
            LogEvent("RecordingStarted", path);
            _view.SessionStatus.Text = "🎥 ضبط شروع شد: " + path;
        }
        catch (Exception ex) { _view.SessionStatus.Text = "⚠ ضبط شروع نشد: " + ex.Message; }
    }

    private void StopRecording()
    {
        AviMjpegRecorder? rec;
        lock (_recordGate) { rec = _recorder; _recorder = null; }
        if (rec is null) return;
        try { rec.Dispose(); }
        catch (Exception ex) { _view.SessionStatus.Text = $"⚠ ضبط درست بسته نشد: {ex.Message}"; return; }
        LogEvent("RecordingStopped", _recordPath);
        _view.SessionStatus.Text = $"⏹ ضبط پایان یافت ({rec.FrameCount} فریم): {_recordPath}";
    }

    // ---------------- My screen and folders ----------------

    private void OnShareScreenClick(object sender, RoutedEventArgs e)
    {
        _session.SetSharingMyScreen(ShareScreenButton.IsChecked == true);
        ShareScreenButton.IsChecked = _session.IsSharingMyScreen;
        // While my screen is shown, this window stays out of the capture (no picture loop).
        if (_session.IsSharingMyScreen) CaptureExclusion.SetExcluded(HostFrame, true);
    }

    private void OnSharedFolders(object sender, RoutedEventArgs e)
    {
        new SharedFoldersWindow(_session.MyShares) { Owner = HostFrame }.ShowDialog();
        _session.RefreshMyShares();
    }

    // ---------------- Tunnels ----------------

    private static string ServiceKey(RemoteService s) => s.Host + ":" + s.Port;

    private void OnTunnels(object sender, RoutedEventArgs e)
    {
        if (_tunnelWindow is null)
        {
            var w = new TunnelWindow(OpenForward, _session.QueryServices) { Owner = HostFrame };
            w.Closed += (_, _) => _tunnelWindow = null;
            _tunnelWindow = w;
            w.Show();
        }
        _tunnelWindow.Activate();
        _session.QueryServices();
    }

    private int OpenForward(RemoteService service)
    {
        // A free loopback port from the system, then the forward listens on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _session.Forwarder.AddForward(port, service.Host, service.Port);
        _tunnelPorts[ServiceKey(service)] = port;
        return port;
    }

    private void OnServices(List<RemoteService> services) => Ui(() =>
        _tunnelWindow?.SetEntries(services.Select(s => new TunnelEntry { Service = s, LocalPort = _tunnelPorts.GetValueOrDefault(ServiceKey(s)) })));

    // ---------------- Remote printing ----------------

    private void OnPrinting(object sender, RoutedEventArgs e)
    {
        if (_printer is null)
        {
            _printer = new PrinterBridge();
            _printer.DocumentReady += path => Ui(() => _printer?.Print(path, _printerWindow?.SelectedPrinter ?? _printerName));
            // The remote side reaches the watched folder through the viewer's shares.
            _session.ShareMyFolder(PrinterBridge.SpoolFolder, "چاپ");
        }
        if (_printerWindow is null)
        {
            var w = new PrinterWindow(_printer) { Owner = HostFrame };
            w.Closed += (_, _) => { _printerName = w.SelectedPrinter; _printerWindow = null; };
            _printerWindow = w;
            w.Show();
            _printer.StartWatching();
        }
        _printerWindow.Activate();
    }

    // ---------------- Host-side controls ----------------

    private void OnSessionList(List<WindowsSessionInfo> sessions)
    {
        _windowsSessions = sessions;
        SessionPickButton.Visibility = Visibility.Visible;
        PickWindowsSession();
    }

    private void OnPickSession(object sender, RoutedEventArgs e) => PickWindowsSession();

    private void PickWindowsSession()
    {
        if (_windowsSessions is null || _closed) return;
        var dlg = new SessionPickerDialog(_windowsSessions) { Owner = HostFrame };
        if (dlg.ShowDialog() == true && dlg.SelectedSessionId is int id) _session.SelectWindowsSession(id);
    }

    private void OnPrivacyClick(object sender, RoutedEventArgs e) => _session.SetPrivacyMode(PrivacyButton.IsChecked == true);

    private void OnInputLockClick(object sender, RoutedEventArgs e) => _session.SetRemoteInputLock(InputLockButton.IsChecked == true);

    private void OnElevate(object sender, RoutedEventArgs e)
    {
        _session.RequestElevation();
        ElevateButton.IsEnabled = false;
        _view.SessionStatus.Text = "درخواستِ دسترسیِ مدیر فرستاده شد؛ برنامه‌ی میزبان با دسترسیِ مدیر دوباره اجرا می‌شود ...";
    }

    /// <summary>HostPrivilege byte: 0 user, 1 administrator, 2 SYSTEM (service).</summary>
    private void ShowPrivilege(byte level)
    {
        PrivilegeText.Text = level switch { 0 => "👤 میزبان: کاربرِ عادی", 1 => "🛡 میزبان: مدیر", _ => "⚙ میزبان: SYSTEM" };
        ElevateButton.IsEnabled = level == 0;
    }

    // ---------------- Security and link ----------------

    private void ShowSecurity()
    {
        SecurityButton.Content = _session.IsEncrypted == true ? (_session.KeyAuth == KeyAuthState.Verified ? "🔒" : "🔐") : "🔓";
        SecurityButton.ToolTip = SecurityText();
    }

    private string SecurityText()
    {
        if (_session.IsEncrypted is null) return "اتصالِ امن هنوز برقرار نشده است.";
        if (_session.IsEncrypted == false) return "🔓 این ارتباط رمزنگاری نشده است.";
        var auth = _session.KeyAuth switch
        {
            KeyAuthState.Verified => "کلیدِ ارتباط با رازِ مشترک تأیید شد.",
            KeyAuthState.NotApplicable => "طرفِ مقابل کلید را تأیید کرد، ولی این سمت رازی برای بررسیِ آن ندارد.",
            KeyAuthState.PeerNoSecret => "این سمت راز دارد، ولی طرفِ مقابل بدونِ راز تأیید کرد.",
            KeyAuthState.NoSecret => "هیچ‌کدام رازی ندارند (تأییدِ دستی).",
            _ => "کلیدِ ارتباط تأیید نشده است.",
        };
        return $"🔒 ارتباط رمزنگاری شده است.\n{auth}\nکدِ امنیتی: {_session.SecurityCode}\nاین کد را از راهی دیگر (مثلاً تلفن) با طرفِ مقابل مقایسه کنید؛ اگر یکی نبود، کسی میانِ راه است.";
    }

    private void OnSecurity(object sender, RoutedEventArgs e) =>
        MessageBox.Show(HostFrame, SecurityText(), "امنیتِ ارتباط", MessageBoxButton.OK, MessageBoxImage.Information);

    private void ShowLinkStats()
    {
        var s = _session.Stats;
        var rtt = s.RttMs is int ms ? ms + " ms" : "—";
        LinkStatsText.Text = $"{s.Fps:F0} fps · {s.Kbps:F0} kbps · پینگ {rtt}";
    }
}
