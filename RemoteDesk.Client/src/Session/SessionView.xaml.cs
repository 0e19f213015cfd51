/*
 * Displays one remote-control session inside a WPF control. It subscribes to a ViewerSession's
 * events, marshals them onto the UI thread through the Dispatcher, and draws incoming frames on a
 * surface that can be scaled. Local mouse, wheel and keyboard input goes back to the host as
 * normalized coordinates and virtual-key codes, and toolbar controls push new quality, frame-rate
 * and monitor settings. Overlays report the connecting, rejected and ended states, and an ended
 * session counts down to a close request. The session starts on the first Loaded event and is torn
 * down through DisposeSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// A single remote-control session: render area + real toolbar controls.
/// </summary>
public partial class SessionView : UserControl
{
    /// <summary>
    /// Raised by the close button, the overlay cancel handler and the end-of-session countdown; the
    /// owner decides how to remove the view.
    /// </summary>
    public event Action<SessionView>? CloseRequested;
    /// <summary>
    /// Countdown started by OnSessionEnded, kept in a field so OnOverlayCancel can stop it.
    /// </summary>
    private DispatcherTimer? _endTimer;
    public event Action<SessionView>? FullscreenToggleRequested;
    /// <summary>Fired when the user interacts so the session tab can come to front.</summary>
    public event Action<SessionView>? ActivateRequested;
    public event Action<string>? TitleChanged;
    public event Action<bool>? ConnectedChanged;
    public event Action? SessionClosed;

    /// <summary>The peer this session belongs to (set by the owner, used for thumbnails).</summary>
    public string PeerIdForThumbnail { get; set; } = "";

    /// <summary>
    /// Member order matches the SizeModeCombo item indices, because the code casts between this
    /// enum and SelectedIndex in both directions.
    /// </summary>
    private enum SizeMode { Fit, Actual, Custom }

    private bool _isFullscreen;
    /// <summary>
    /// Makes sure the end overlay and its countdown are set up once, even if Ended is raised more
    /// than once.
    /// </summary>
    private bool _endedShown;
    /// <summary>
    /// True while the fullscreen toolbar is slid off-screen; ShowToolbar reads it to skip an
    /// animated show when the toolbar is already visible.
    /// </summary>
    private bool _toolbarHidden;
    private DispatcherTimer? _toolbarHideTimer;
    /// <summary>
    /// Set on the first Loaded event; WPF raises Loaded again each time the control is re-added to
    /// the visual tree.
    /// </summary>
    private bool _started;
    public string PeerLabel => _peerLabel;
    public string Title { get; private set; } = "";

    private readonly ViewerSession _session;
    /// <summary>Put each received file on the local clipboard (the host window's auto-paste toggle).</summary>
    public bool AutoPasteFiles { get; set; }

    private SizeMode _sizeMode = SizeMode.Fit;
    private double _zoom = 1.0;
    /// <summary>
    /// Remote frame size in pixels; both stay zero until screen info or a frame arrives, and
    /// ApplyZoom does nothing while either is zero.
    /// </summary>
    private int _srcW, _srcH;
    /// <summary>
    /// When true, the system cursor is hidden over the surface and CursorGlyph is drawn in its
    /// place.
    /// </summary>
    private bool _showCursor = true;
    private bool _clipboardEnabled = true;
    private int _monitor;
    private readonly FrameCodec _codec;
    /// <summary>
    /// Set while MonitorCombo is rebuilt so that programmatic selection changes do not send
    /// settings.
    /// </summary>
    private bool _suppressMonitor;
    private readonly string _peerLabel;
    private ChatWindow? _chatWindow;
    private bool _disposed;

    /// <summary>
    /// Builds a ViewerSession from the connection parameters and hands it to the main constructor.
    /// </summary>
    public SessionView(string ip, int port, string token, string passwordHash,
        string viewerName, string machineName, SessionSettingsPayload settings,
        string peerLabel, string? authSecret = null)
        : this(new ViewerSession(ip, port, token, passwordHash, viewerName, machineName, settings, authSecret), settings, peerLabel)
    {
    }

    /// <summary>
    /// Builds the view on top of an existing viewer session.
    /// </summary>
    public SessionView(ViewerSession session, SessionSettingsPayload settings, string peerLabel)
    {
        // XAML handlers such as OnClipboardToggle can run inside this call before the fields below
        // are set, which is why several handlers null-check.
        InitializeComponent();
        Title = peerLabel;
        QualitySlider.Value = settings.Quality;
        FpsSlider.Value = settings.TargetFps;
        QualityValue.Text = settings.Quality.ToString();
        FpsValue.Text = settings.TargetFps.ToString();
        // A negative monitor index from the settings is clamped to 0.
        _monitor = Math.Max(0, settings.Monitor);
        _codec = settings.Codec;
        _peerLabel = peerLabel;

        _session = session;
        _session.FrameReceived += OnFrameReceived;
        _session.StatusChanged += OnStatusChanged;
        // Screen info sets the source size before any frame arrives, so the surface can be sized
        // early.
        _session.ScreenInfoReceived += (w, h) => Dispatcher.Invoke(() =>
        {
            _srcW = w; _srcH = h;
            ApplyZoom();
        });
        _session.MonitorsReceived += OnMonitorsReceived;
        _session.ChatReceived += OnChatReceived;
        _session.Connecting += OnConnecting;
        _session.Rejected += OnRejected;
        _session.Ended += OnSessionEnded;
        _session.FileStatus += s => Dispatcher.Invoke(() => SessionStatus.Text = s);
        _session.FileReceived += OnFileReceived;
        // Progress goes straight to FileTransferWindow.Post without being marshalled here.
        _session.FileProgress += p => FileTransferWindow.Post(p);
        // The session syncs the clipboard itself (text both ways, copied files as a lazy offer).
        _session.CursorMoved += OnCursorMoved;
        _session.CursorShapeReceived += OnCursorShape;

        QualitySlider.ValueChanged += OnSettingsChanged;
        FpsSlider.ValueChanged += OnSettingsChanged;

        Loaded += (_, _) =>
        {
            if (_started) return;   // guard against repeated Loaded events
            _started = true;
            LocalizationManager.ApplyDirection(this);
            if (RemoteSessionWindow.DefaultOpenActualSize) SizeModeCombo.SelectedIndex = (int)SizeMode.Actual;
            // Called directly because the selection may not change (Fit is the default), yet
            // scrollbars, the zoom panel and the zoom must still be set up.
            OnSizeModeChanged(SizeModeCombo, null);
            // The session starts only once; later Loaded events return at the _started guard
            // above.
            _session.Start();
            Surface.Cursor = _showCursor ? Cursors.None : Cursors.Arrow;
            BringToFrontAndFocus();
        };
    }

    /// <summary>
    /// Runs once thanks to _disposed. Each step has its own try so that a failure in one still lets
    /// the later steps run, and SessionClosed is raised last.
    /// </summary>
    public void DisposeSession()
    {
        if (_disposed) return;
        _disposed = true;
        try { _session.Dispose(); } catch { }
        try { _chatWindow?.Close(); } catch { }
        try { SessionClosed?.Invoke(); } catch { }
    }

    // ---------------- Chat ----------------

    private void OnOpenChat(object sender, RoutedEventArgs e)
    {
        EnsureChat();
        // EnsureChat always leaves _chatWindow set, so the null-forgiving operator holds.
        _chatWindow!.Activate();
    }

    // ---------------- Secure attention ----------------

    private void OnSendSas(object sender, RoutedEventArgs e)
    {
        _session.SendSas();
        LogEvent("CtrlAltDel");
    }

    /// <summary>
    /// Records an outgoing event with the peer id and label; the id is empty if the owner never set
    /// PeerIdForThumbnail.
    /// </summary>
    private void LogEvent(string type) => EventLogService.Instance.LogSimple(type, PeerIdForThumbnail, _peerLabel, "Outgoing");

    // ---------------- Files ----------------

    private void OnSendFile(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "انتخاب فایل برای ارسال",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and only an explicit true, not a cancel or a closed
        // dialog, continues.
        if (dlg.ShowDialog(HostWindow) != true) return;
        _session.SendFile(dlg.FileName);
        LogEvent("FileSent");
        SessionStatus.Text = "در حال ارسال: " + System.IO.Path.GetFileName(dlg.FileName);
    }

    private void OnOpenFileExplorer(object sender, RoutedEventArgs e)
    {
        // The explorer window works on the same session object and is shown without blocking.
        var win = new FileExplorerWindow(_session) { Owner = HostWindow };
        win.Show();
    }

    private void OnFileReceived(string path)
    {
        Dispatcher.Invoke(() =>
        {
            SessionStatus.Text = "فایل دریافت شد: " + System.IO.Path.GetFileName(path);
            LogEvent("FileReceived");
            // Auto-paste needs both clipboard sync and AutoPasteFiles. A failure is ignored, so
            // the received file is still reported.
            if (_clipboardEnabled && AutoPasteFiles)
            {
                try { _session.SetClipboardFiles(new[] { path }); } catch { }
            }
        });
    }

    // ---------------- Connection state / rejection ----------------

    private void OnConnecting(bool connecting)
    {
        Dispatcher.Invoke(() =>
        {
            if (connecting) ShowConnectingOverlay();
            else ConnStateOverlay.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Puts the overlay in a final state that shows only the close button, with a default message
    /// for a blank reason; unlike an ended session, it starts no countdown.
    /// </summary>
    private void OnRejected(string reason)
    {
        Dispatcher.Invoke(() =>
        {
            OverlayTitle.Text = "اتصال قطع شد";
            OverlayMessage.Text = string.IsNullOrWhiteSpace(reason) ? "اتصال از سمت میزبان بسته شد." : reason;
            OverlayProgress.Visibility = Visibility.Collapsed;
            OverlayCancelButton.Visibility = Visibility.Collapsed;
            OverlayCloseButton.Visibility = Visibility.Visible;
            ConnStateOverlay.Visibility = Visibility.Visible;
        });
    }

    private void OnSessionEnded(string reason)
    {
        Dispatcher.Invoke(() =>
        {
            if (_endedShown) return;
            _endedShown = true;
            // Fullscreen is left first, so the overlay shows in the normal layout and the owner is
            // told of the change.
            if (_isFullscreen) ExitFullscreen();
            OverlayTitle.Text = "جلسه پایان یافت";
            OverlayMessage.Text = string.IsNullOrWhiteSpace(reason) ? "ارتباط با میزبان قطع شد." : reason;
            OverlayProgress.Visibility = Visibility.Collapsed;
            OverlayCancelButton.Visibility = Visibility.Collapsed;
            OverlayCloseButton.Visibility = Visibility.Visible;
            ConnStateOverlay.Visibility = Visibility.Visible;
            // Countdown: left starts at 8 and drops by 1 each second. The label reads 7 after the
            // first tick, and on the eighth tick left reaches 0, the timer stops and
            // CloseRequested is raised, about 8 seconds after the end.
            int left = 8;
            OverlayCloseButton.Content = $"بستن ({left})";
            var t = _endTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            t.Tick += (_, _) =>
            {
                if (--left <= 0) { t.Stop(); CloseRequested?.Invoke(this); }
                else OverlayCloseButton.Content = $"بستن ({left})";
            };
            t.Start();
        });
    }

    private void ShowConnectingOverlay()
    {
        OverlayTitle.Text = "در حال اتصال به میزبان ...";
        OverlayMessage.Text = "اگر ارتباط قطع شده باشد، به‌صورت خودکار دوباره تلاش می‌شود.";
        OverlayProgress.Visibility = Visibility.Visible;
        OverlayCancelButton.Visibility = Visibility.Visible;
        OverlayCloseButton.Visibility = Visibility.Collapsed;
        ConnStateOverlay.Visibility = Visibility.Visible;
    }

    private void OnOverlayCancel(object sender, RoutedEventArgs e)
    {
        // A close before the countdown ends stops it, so CloseRequested is not raised again.
        _endTimer?.Stop();
        // The session is disposed here, before the owner is asked to close the view.
        _session.Dispose();
        CloseRequested?.Invoke(this);
    }

    // ---------------- Chat ----------------

    private void OnChatReceived(string text)
    {
        Dispatcher.Invoke(() =>
        {
            EnsureChat();
            _chatWindow!.AppendIncoming(text);
            LogEvent("ChatReceived");
        });
    }

    /// <summary>
    /// Creates the chat window lazily. The Closed handler clears the field, so the next message or
    /// button click opens a new window, and text typed there is sent through the session and
    /// logged.
    /// </summary>
    private void EnsureChat()
    {
        if (_chatWindow is null)
        {
            _chatWindow = new ChatWindow(_peerLabel, text => { _session.SendChat(text); LogEvent("ChatSent"); });
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Show();
        }
    }

    /// <summary>
    /// Newest frame not yet painted; the session's thread writes it and the UI thread takes it.
    /// </summary>
    private BitmapSource? _pendingFrame;
    /// <summary>
    /// Flag that is 1 while a RenderPending call is queued on the dispatcher and 0 otherwise.
    /// </summary>
    private int _renderQueued;

    private void OnFrameReceived(BitmapSource frame)
    {
        // Coalesce paints: only the newest pending frame is rendered.
        Volatile.Write(ref _pendingFrame, frame);
        // Only the call that flips the flag from 0 to 1 queues a render. If three frames arrive
        // before the dispatcher runs, one RenderPending runs and paints the third.
        if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            Dispatcher.BeginInvoke(new Action(RenderPending), DispatcherPriority.Send);
    }

    private long _lastThumbTick;

    private void RenderPending()
    {
        // The flag is cleared before the frame is taken, so a frame arriving just after this
        // queues a new render instead of being left unpainted.
        Interlocked.Exchange(ref _renderQueued, 0);
        var f = Interlocked.Exchange(ref _pendingFrame, null);
        // Null when an earlier run already took the frame.
        if (f is null) return;

        var prevW = _srcW; var prevH = _srcH;
        _srcW = f.PixelWidth; _srcH = f.PixelHeight;

        RemoteImage.Source = f;
        // Rescaling is needed only when the frame size changes.
        if (_srcW != prevW || _srcH != prevH) ApplyZoom();

        if (PeerIdForThumbnail.Length > 0)
        {
            // Save a thumbnail at most once per 20 s.
            long now = Environment.TickCount64;
            // TickCount64 counts milliseconds, and 0 means no thumbnail has been saved yet. The
            // first frame saves, and the next save happens only once more than 20000 ms have
            // passed.
            if (_lastThumbTick == 0 || now - _lastThumbTick > 20000)
            {
                _lastThumbTick = now;
                // Saving runs on the thread pool with this frame captured.
                Task.Run(() => ThumbnailStore.Save(PeerIdForThumbnail, f));
            }
        }
    }

    private void OnStatusChanged(string status)
    {
        Dispatcher.Invoke(() =>
        {
            SessionStatus.Text = status;
            // The status counts as connected only when the text contains a fixed marker substring;
            // any other status shows the offline brush.
            bool connected = status.Contains("متصل");
            SessionDot.Fill = (Brush)Application.Current.Resources[connected ? "OnlineBrush" : "OfflineBrush"];
            ConnectedChanged?.Invoke(connected);
        });
    }

    private void OnSettingsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        int q = (int)QualitySlider.Value;
        int fps = (int)FpsSlider.Value;
        QualityValue.Text = q.ToString();
        FpsValue.Text = fps.ToString();
        // The payload also carries the current monitor and codec, and StableQuality is the inverse
        // of the global auto-quality default.
        _session.UpdateSettings(new SessionSettingsPayload(q, fps, _monitor, _codec) { StableQuality = !RemoteSessionWindow.AutoQualityDefault });
    }

    // ---------------- Monitors ----------------

    private void OnMonitorsReceived(List<MonitorInfo> monitors)
    {
        Dispatcher.Invoke(() =>
        {
            _suppressMonitor = true;
            MonitorCombo.Items.Clear();
            foreach (var m in monitors)
            {
                // Items show a 1-based number and the size, and the primary monitor gets a star.
                string label = $"مانیتور {m.Index + 1} ({m.Width}×{m.Height})" + (m.IsPrimary ? " ★" : "");
                MonitorCombo.Items.Add(new ComboBoxItem { Content = label });
            }

            // The previous monitor is kept if it is still in range, otherwise the first is chosen;
            // with an empty list SelectedIndex stays -1 and _monitor falls back to 0 below.
            if (_monitor >= 0 && _monitor < MonitorCombo.Items.Count)
                MonitorCombo.SelectedIndex = _monitor;
            else if (MonitorCombo.Items.Count > 0)
                MonitorCombo.SelectedIndex = 0;

            _monitor = MonitorCombo.SelectedIndex < 0 ? 0 : MonitorCombo.SelectedIndex;
            if (MonitorStateText is not null) MonitorStateText.Text = "مانیتور " + (_monitor + 1);

            _suppressMonitor = false;
        });
    }

    private void OnMonitorChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null checks cover calls made while the XAML is still loading, and a -1 index is
        // ignored.
        if (_suppressMonitor || MonitorCombo is null || MonitorCombo.SelectedIndex < 0) return;
        _monitor = MonitorCombo.SelectedIndex;
        if (MonitorStateText is not null) MonitorStateText.Text = "مانیتور " + (_monitor + 1);
        _session.UpdateSettings(new SessionSettingsPayload((int)QualitySlider.Value, (int)FpsSlider.Value, _monitor, _codec) { StableQuality = !RemoteSessionWindow.AutoQualityDefault });
    }

    // ---------------- Size / zoom ----------------

    private void OnSizeModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RemoteImage is null || Scroller is null || ZoomPanel is null || ZoomSlider is null) return;
        // Any other index, including -1, falls back to Fit.
        _sizeMode = SizeModeCombo.SelectedIndex switch
        {
            (int)SizeMode.Actual => SizeMode.Actual,
            (int)SizeMode.Custom => SizeMode.Custom,
            _ => SizeMode.Fit
        };
        ZoomPanel.Visibility = _sizeMode == SizeMode.Custom ? Visibility.Visible : Visibility.Collapsed;

        // Fit turns the scrollbars off so the viewport is exactly the space available; the other
        // modes scroll when the image overflows.
        var scroll = _sizeMode == SizeMode.Fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        Scroller.HorizontalScrollBarVisibility = scroll;
        Scroller.VerticalScrollBarVisibility = scroll;

        // Fit leaves _zoom alone, because ApplyZoom works out its own scale for that mode.
        if (_sizeMode == SizeMode.Actual) _zoom = 1.0;
        if (_sizeMode == SizeMode.Custom) _zoom = ZoomSlider.Value / 100.0;
        ApplyZoom();
    }

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ZoomValue is null || ZoomSlider is null || Scroller is null || Surface is null) return;
        // The percentage label updates in every mode, but the zoom is applied only in Custom.
        ZoomValue.Text = $"{(int)ZoomSlider.Value}%";
        if (_sizeMode != SizeMode.Custom) return;
        _zoom = ZoomSlider.Value / 100.0;
        ApplyZoom();
    }

    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only Fit depends on the viewport size.
        if (_sizeMode == SizeMode.Fit) ApplyZoom();
    }

    /// <summary>
    /// Gives Surface an explicit size equal to the source size times the scale. In Fit mode, a
    /// 1920×1080 source in a 960×600 viewport gets min(0.5, 0.555) = 0.5, so the surface is
    /// 960×540.
    /// </summary>
    private void ApplyZoom()
    {
        if (Surface is null || Scroller is null) return;
        if (_srcW <= 0 || _srcH <= 0) return;

        double scale = _zoom;
        if (_sizeMode == SizeMode.Fit)
        {
            // The viewport size can be 0 before layout, so the control's actual size is used
            // instead.
            double viewW = Scroller.ViewportWidth > 0 ? Scroller.ViewportWidth : Scroller.ActualWidth;
            double viewH = Scroller.ViewportHeight > 0 ? Scroller.ViewportHeight : Scroller.ActualHeight;
            if (viewW <= 0 || viewH <= 0) return;
            scale = Math.Min(viewW / _srcW, viewH / _srcH);
        }

        // Guards against a zero or infinite scale reaching the surface size.
        if (scale <= 0 || double.IsInfinity(scale)) return;
        Surface.Width = _srcW * scale;
        Surface.Height = _srcH * scale;
    }

    /// <summary>
    /// The image fills Surface exactly, so the offset is always zero. Returns false until the
    /// surface is laid out and the source size is known.
    /// </summary>
    private bool GetRenderRect(out double ox, out double oy, out double rw, out double rh)
    {
        ox = oy = 0;
        rw = Surface.ActualWidth;
        rh = Surface.ActualHeight;
        return rw > 0 && rh > 0 && _srcW > 0 && _srcH > 0;
    }

    /// <summary>
    /// Turns a point in surface coordinates into 0..1 fractions and rejects points outside. On a
    /// 960×540 surface, a click at (480,135) gives (0.5, 0.25).
    /// </summary>
    private bool TryMap(Point p, out float nx, out float ny)
    {
        nx = ny = 0;
        if (!GetRenderRect(out double ox, out double oy, out double rw, out double rh)) return false;
        double x = p.X - ox, y = p.Y - oy;
        if (x < 0 || y < 0 || x > rw || y > rh) return false;
        nx = (float)(x / rw);
        ny = (float)(y / rh);
        return true;
    }

    /// <summary>
    /// The remote position comes in as fractions and is scaled back to surface pixels; 0.5 on a
    /// 960-wide surface puts the glyph at x = 480.
    /// </summary>
    private void OnCursorMoved(float x, float y, bool visible)
    {
        Dispatcher.Invoke(() =>
        {
            if (!_showCursor || !visible)
            {
                CursorGlyph.Visibility = Visibility.Collapsed;
                return;
            }
            if (!GetRenderRect(out double ox, out double oy, out double rw, out double rh)) return;
            Canvas.SetLeft(CursorGlyph, ox + x * rw);
            Canvas.SetTop(CursorGlyph, oy + y * rh);
            CursorGlyph.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// The remote cursor's own shape takes the arrow's place: the glyph becomes the picture, drawn so
    /// that its hotspot sits at the cursor position.
    /// </summary>
    private void OnCursorShape(BitmapSource shape, int hotX, int hotY) => Dispatcher.Invoke(() =>
    {
        // The rectangle is shifted by minus the hotspot, so Canvas.Left/Top marks the hotspot. A
        // 32×32 shape with hotspot (4,2) spans from (-4,-2).
        CursorGlyph.Data = new RectangleGeometry(new Rect(-hotX, -hotY, shape.PixelWidth, shape.PixelHeight));
        CursorGlyph.Fill = new ImageBrush(shape);
        // Clearing the stroke removes the outline around the image.
        CursorGlyph.Stroke = null;
    });

    // ---------------- Toggles ----------------

    private void OnCursorToggle(object sender, RoutedEventArgs e)
    {
        // Any sender that is not a checked CheckBox turns the cursor off.
        _showCursor = sender is CheckBox c && c.IsChecked == true;
        if (Surface is not null)
            Surface.Cursor = _showCursor ? Cursors.None : Cursors.Arrow;
        if (CursorGlyph is not null && !_showCursor)
            CursorGlyph.Visibility = Visibility.Collapsed;
        if (CursorStateText is not null) CursorStateText.Text = _showCursor ? "کرسور: روشن" : "کرسور: خاموش";
    }

    private void OnClipboardToggle(object sender, RoutedEventArgs e)
    {
        _clipboardEnabled = sender is CheckBox c && c.IsChecked == true;
        // The XAML's IsChecked raises this inside InitializeComponent, before there is a session.
        if (_session is not null) _session.ClipboardSyncEnabled = _clipboardEnabled;
        if (ClipStateText is not null)
            ClipStateText.Text = _clipboardEnabled ? "کلیپ‌بورد: روشن" : "کلیپ‌بورد: خاموش";
    }

    // ---------------- Input forwarding ----------------

    private void OnImageMouseMove(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(Surface);

        if (_isFullscreen)
        {
            // Counts as the top edge when within 2 units of the control's top.
            bool nearTop = e.GetPosition(this).Y <= 2;
            if (nearTop) ShowToolbar();
            else if (!_toolbarHidden && !Toolbar.IsMouseOver) ScheduleHide();
        }

        if (!GetRenderRect(out double ox, out double oy, out double rw, out double rh)) return;
        // Unlike TryMap, moves are clamped, so a pointer past the edge still sends 0 or 1, while
        // button and wheel events outside the surface are dropped.
        float nx = (float)Math.Clamp((p.X - ox) / rw, 0.0, 1.0);
        float ny = (float)Math.Clamp((p.Y - oy) / rh, 0.0, 1.0);
        _session.SendMouseMove(nx, ny);
        if (_showCursor)
        {
            // The glyph follows the local pointer at once; a later CursorMoved from the host moves
            // it again.
            Canvas.SetLeft(CursorGlyph, p.X);
            Canvas.SetTop(CursorGlyph, p.Y);
            CursorGlyph.Visibility = Visibility.Visible;
        }
    }

    private void OnImageMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focusing the surface lets later key presses reach the preview key handlers below.
        Surface.Focus();
        if (TryMap(e.GetPosition(Surface), out float nx, out float ny) &&
            TryButton(e.ChangedButton, out var btn))
        {
            _session.SendMouseButton(btn, true, nx, ny);
        }
    }

    private void OnImageMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (TryMap(e.GetPosition(Surface), out float nx, out float ny) &&
            TryButton(e.ChangedButton, out var btn))
        {
            _session.SendMouseButton(btn, false, nx, ny);
        }
    }

    private static bool TryButton(MouseButton b, out MouseButtonKind kind)
    {
        // Only the three buttons the wire format knows are sent; XButton1/2 are dropped.
        kind = b switch { MouseButton.Right => MouseButtonKind.Right, MouseButton.Middle => MouseButtonKind.Middle, _ => MouseButtonKind.Left };
        return b is MouseButton.Left or MouseButton.Right or MouseButton.Middle;
    }

    private void OnImageMouseWheel(object sender, MouseWheelEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (ctrl)
        {
            if (_sizeMode != SizeMode.Custom)
            {
                // The slider takes the current zoom first: switching to Custom reads _zoom from it.
                ZoomSlider.Value = Math.Round(_zoom * 100);
                // Setting SelectedIndex raises OnSizeModeChanged at once, and it copies the slider
                // value into _zoom.
                SizeModeCombo.SelectedIndex = (int)SizeMode.Custom;
            }
            // Each wheel event steps 10 points, whatever the size of Delta, clamped to the slider
            // range. OnZoomChanged then applies it, so 100% becomes 110%.
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + (e.Delta > 0 ? 10 : -10), ZoomSlider.Minimum, ZoomSlider.Maximum);
            e.Handled = true;
            return;
        }
        // Without Ctrl, the wheel is forwarded with its raw Delta, and only over the surface.
        if (TryMap(e.GetPosition(Surface), out float nx, out float ny))
            _session.SendMouseWheel(e.Delta, nx, ny);
    }

    /// <summary>
    /// Any exception from the owner's handler or from focusing is swallowed.
    /// </summary>
    private void BringToFrontAndFocus()
    {
        try
        {
            ActivateRequested?.Invoke(this);
            Surface.Focusable = true;
            Keyboard.Focus(Surface);
        }
        catch { }
    }

    // ---------------- Fullscreen ----------------

    private void OnToggleFullscreen(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void OnCloseSession(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this);

    private void ToggleFullscreen()
    {
        if (_isFullscreen) ExitFullscreen();
        else EnterFullscreen();
    }

    public bool IsFullscreen => _isFullscreen;

    private Window? HostWindow => Window.GetWindow(this);

    /// <summary>
    /// Moves the toolbar into a top-centred capsule, hides it at once, then raises the event so the
    /// owner can change the window.
    /// </summary>
    private void EnterFullscreen()
    {
        if (_isFullscreen) return;
        _isFullscreen = true;

        // Centered floating capsule, pinned to the very top edge.
        Grid.SetRow(Toolbar, 1);
        Toolbar.VerticalAlignment = VerticalAlignment.Top;
        Toolbar.CornerRadius = new CornerRadius(0, 0, 10, 10);
        Toolbar.HorizontalAlignment = HorizontalAlignment.Center;
        StatusBar.Visibility = Visibility.Collapsed;
        TopRevealStrip.Visibility = Visibility.Visible;
        FullscreenButton.Content = "🗗";
        FullscreenButton.ToolTip = "خروج از تمام‌صفحه (F11)";

        // Starts hidden; the top reveal strip or the top edge of the surface brings it back.
        HideToolbar(animate: false);

        FullscreenToggleRequested?.Invoke(this);
    }

    private void ExitFullscreen()
    {
        if (!_isFullscreen) return;
        _isFullscreen = false;

        // A pending hide is stopped so it cannot fire after fullscreen ends.
        _toolbarHideTimer?.Stop();
        ShowToolbar(animate: false);
        Grid.SetRow(Toolbar, 0);
        Toolbar.VerticalAlignment = VerticalAlignment.Stretch;
        Toolbar.HorizontalAlignment = HorizontalAlignment.Stretch;
        Toolbar.CornerRadius = new CornerRadius(0);
        StatusBar.Visibility = Visibility.Visible;
        TopRevealStrip.Visibility = Visibility.Collapsed;
        FullscreenButton.Content = "⛶";
        FullscreenButton.ToolTip = "تمام‌صفحه (F11)";

        FullscreenToggleRequested?.Invoke(this);
    }

    private void ShowToolbar(bool animate = true)
    {
        _toolbarHideTimer?.Stop();
        // An animated show is skipped when the toolbar is already visible, but a non-animated call
        // always resets the position.
        if (!_toolbarHidden && animate) return;
        _toolbarHidden = false;
        if (animate)
        {
            var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            ToolbarShift.BeginAnimation(TranslateTransform.YProperty, a);
        }
        else
        {
            // Passing null removes any running animation so the local Y value takes effect.
            ToolbarShift.BeginAnimation(TranslateTransform.YProperty, null);
            ToolbarShift.Y = 0;
        }
    }

    private void HideToolbar(bool animate = true)
    {
        // Hiding happens only in fullscreen.
        if (!_isFullscreen) return;
        _toolbarHidden = true;
        // Unchecks the options button so it does not stay open while the toolbar is off-screen.
        OptionsButton.IsChecked = false;
        // 48 is used while the toolbar has no measured height, and the extra 4 moves it fully past
        // the edge.
        double offset = Toolbar.ActualHeight > 0 ? Toolbar.ActualHeight : 48;
        if (animate)
        {
            var a = new DoubleAnimation(-offset - 4, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            ToolbarShift.BeginAnimation(TranslateTransform.YProperty, a);
        }
        else
        {
            ToolbarShift.BeginAnimation(TranslateTransform.YProperty, null);
            ToolbarShift.Y = -offset - 4;
        }
    }

    /// <summary>
    /// Restarts the 1.2 s timer on each call, so the toolbar hides 1.2 s after the last trigger.
    /// </summary>
    private void ScheduleHide()
    {
        if (!_isFullscreen) return;
        _toolbarHideTimer ??= CreateHideTimer();
        _toolbarHideTimer.Stop();
        _toolbarHideTimer.Start();
    }

    private DispatcherTimer CreateHideTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            if (_isFullscreen && !Toolbar.IsMouseOver)
            {
                // The toolbar stays while the options button is checked.
                if (OptionsButton.IsChecked == true) return;
                HideToolbar();
            }
        };
        return t;
    }

    private void OnTopStripEnter(object sender, MouseEventArgs e)
    {
        if (_isFullscreen) ShowToolbar();
    }

    private void OnToolbarEnter(object sender, MouseEventArgs e)
    {
        _toolbarHideTimer?.Stop();
    }

    private void OnToolbarLeave(object sender, MouseEventArgs e)
    {
        ScheduleHide();
    }

    // ---------------- Injected keyboard ----------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // F11 toggles fullscreen instead of being injected into the remote
        // host -- the key-release is swallowed below too.
        if (e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        // Alt combinations arrive as Key.System with the real key in SystemKey. Keys that map to
        // virtual key 0 are not sent but are still marked handled.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (vk != 0) _session.SendKey(vk, true);
        // Marking every key handled stops WPF from acting on it locally, for example moving focus
        // with Tab.
        e.Handled = true;
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        // F11 key-ups are swallowed, so the host never sees a release without a press.
        if (e.Key == Key.F11) { e.Handled = true; return; }
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (vk != 0) _session.SendKey(vk, false);
        e.Handled = true;
    }
}
