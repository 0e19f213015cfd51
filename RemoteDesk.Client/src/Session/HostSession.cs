using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session.Capture;
using RemoteDesk.Client.Session.Tunnel;
using RemoteDesk.Shared.Session;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Threading.Timer;

namespace RemoteDesk.Client.Session;

/// <summary>
/// جلسهٔ میزبان: طرفِ مقابلِ <see cref="ViewerSession"/>.
/// Runs the secure channel as host, answers every viewer message on one read thread, streams the
/// screen at the viewer's codec, quality and fps (clamped by the account limits the hub offers),
/// and sends a keep-alive whenever nothing else went out for a second. A capture failure never
/// ends the session: the other jobs go on and capture is tried again.
/// Ended is raised once, never on the thread that calls Kick or Dispose.
/// </summary>
public sealed class HostSession : IDisposable
{
    private const string PrivacyText = "🔒 این رایانه در حالِ پشتیبانی از راه دور است — صفحه برای حفظِ حریمِ خصوصی پوشانده شده.";

    private readonly SecureChannel _channel;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private SessionSettingsPayload _requested;
    private bool _stable;
    private Limits? _limits;
    private readonly FileTransfer _files = new();
    private readonly DeferredClipboard _clipFiles = new();
    private readonly RemoteFsHandler _fs;
    private readonly TunnelHandler _tunnels;
    private readonly ReverseMux _mux;
    private ClipboardBridge? _clipboard;
    private VirtualFileDataObject? _virtualClip;
    private readonly List<VirtualFileDataObject> _oldVirtuals = new();
    private ViewerSession? _reverseViewer;
    private ViewerSession? _peerFiles;
    private AgentPipeClient? _agent;
    private readonly bool _serviceHost = PrivilegeContext.IsSystemAgent;
    private volatile bool _inputAllowed = true;
    private long _lastRefusalTick;
    private bool _privacy, _inputBlocked;
    private volatile bool _keyframe = true;
    private long _lastSendTick, _startTick;
    private Timer? _keepAlive, _endTimer;
    private int _started, _closing, _ended;
    private string? _endReason;

    // Capture state, touched by the capture thread only (bounds also read by input).
    private IScreenCapturer? _capturer;
    private IVideoEncoder? _encoder;
    private volatile bool _agentCapturing;
    private Rectangle _bounds;
    private int _capMonitor = -1, _capScale = -1, _scale = 100;
    private long _lastStepTick;
    private List<MonitorInfo> _monitors = new();
    private (float, float, bool) _lastCursor = (-1, -1, false);
    private nint _lastCursorHandle;
    private bool _captureFailLogged;

    public HostSession(IMessageChannel channel, string remoteEndpoint, SessionSettingsPayload settings,
                       string? viewerName, string? machineName, string? authSecret, bool requireAuth)
    {
        _channel = new SecureChannel(channel, true, authSecret, requireAuth);
        _requested = settings;
        _stable = settings.StableQuality ?? false;
        Info = new ActiveSessionInfo(Id, viewerName ?? "", machineName ?? "", remoteEndpoint);
        _mux = new ReverseMux(_channel);
        _tunnels = new TunnelHandler(Send);
        _fs = new RemoteFsHandler(_files, Send);
        // An empty share list means no limit (the main window says so when the owner clears it).
        Shares.AllowEverything();
        Shares.Changed += () => { if (Shares.Entries.Count == 0 && !Shares.ShareEverything) Shares.AllowEverything(); };
        _files.Status += m => Log?.Invoke(m);
        _files.Progress += p => FileProgress?.Invoke(p);
        _files.FileReceived += p =>
        {
            Log?.Invoke("📥 فایل رسید: " + p);
            LogEvent("FileReceived", new() { ["file"] = Path.GetFileName(p) });
        };
        _files.ClipboardFilesReceived += _ => _clipFiles.ClearIncoming();
        _files.ClipboardFileStarted += (name, dest, size) => _virtualClip?.OnFileStarted(name, dest, size);
        _files.ClipboardFileFinished += (dest, ok) => _virtualClip?.OnFileFinished(dest, ok);
        _files.ClipboardGroupEnded += () => _virtualClip?.OnGroupEnded();
        _clipFiles.Status += m => Log?.Invoke(m);
        _clipFiles.OfferReceived += (_, files) => PlaceVirtualClipboard(files);
        _tunnels.Log += m => Log?.Invoke(m);
        _channel.SecurityChanged += on => Log?.Invoke(on ? "🔒 اتصالِ این جلسه رمزنگاری شد. کدِ امنیتی: " + _channel.SecurityCode : "⚠ این جلسه بدونِ رمزنگاری ادامه می‌یابد.");
        _channel.InsecureRefused += r => Log?.Invoke("⛔ " + r);
        _channel.PeerCannotEncrypt += () => Log?.Invoke("⚠ بیننده نمی‌تواند رمزنگاری کند.");
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public ActiveSessionInfo Info { get; private set; }
    /// <summary>How the picture starts (ramp, start scale, step) and whether congestion lowers it; from the viewer's Hello.</summary>
    public QualityStrategy? StartStrategy { get; set; }
    /// <summary>File send limit in bytes per second; 0 = none.</summary>
    public long FileSpeedLimit { get => _files.MaxBytesPerSecond; set => _files.MaxBytesPerSecond = value; }
    /// <summary>This host's folders the viewer may browse; everything until the owner picks some.</summary>
    public SharedFolders Shares => _fs.Shares;

    public event Action<string>? Log;
    public event Action<HostSession>? Ended;
    public event Action<string>? ChatReceived;
    public event Action<TransferProgress>? FileProgress;
    /// <summary>The viewer started (a session to show) or stopped (null) sharing its own screen.</summary>
    public event Action<ViewerSession?>? ReverseSessionChanged;
    /// <summary>Relay-to-direct upgrade messages for the UpgradeCoordinator.</summary>
    public event Action<SessionMessageType, byte[]>? UpgradeMessage;

    /// <summary>Set by the app: restarts it with administrator rights (App.RestartElevated); true when the restart is under way.</summary>
    public static Func<bool>? RestartElevated { get; set; }

    /// <summary>Length of one minute of an account's time limit.</summary>
    internal static TimeSpan Minute { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>The settings the picture is made with: the viewer's, clamped by the account limits.</summary>
    internal SessionSettingsPayload Settings
    {
        get
        {
            lock (_gate)
            {
                var s = _requested;
                if (_limits is { } l)
                    s = s with
                    {
                        Quality = l.MaxQuality > 0 ? Math.Min(s.Quality, l.MaxQuality) : s.Quality,
                        TargetFps = l.MaxFps > 0 ? Math.Min(s.TargetFps, l.MaxFps) : s.TargetFps,
                    };
                return s;
            }
        }
    }

    /// <summary>
    /// The viewer's shared folders, browsed from this side: a plain ViewerSession on the reverse
    /// Files stream, talking to the viewer's file server. Made and started on first use.
    /// </summary>
    public ViewerSession PeerFilesSession
    {
        get
        {
            lock (_gate)
            {
                if (_peerFiles is null)
                {
                    _peerFiles = new ViewerSession(_mux.GetStream(ReverseStream.Files), _requested,
                        Environment.UserName, Environment.MachineName, plain: true);
                    _peerFiles.Start();
                }
                return _peerFiles;
            }
        }
    }

    /// <summary>Starts the handshake and the session's threads; call once every handler is attached.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _startTick = _lastStepTick = Environment.TickCount64;
        lock (s_live) s_live.Add(this);
        TakePendingLimits();
        _scale = StartStrategy is { Ramp: true } q && !_stable ? q.StartScale : 100;
        _channel.BeginHandshake();
        // Queued by the SecureChannel until encryption is up.
        Send(SessionMessageType.InputState, [1]);
        Send(SessionMessageType.HostPrivilege, [PrivilegeLevel]);
        StartAgent();
        StartClipboard();
        new Thread(ReadLoop) { IsBackground = true, Name = "HostSession-Read" }.Start();
        new Thread(CaptureLoop) { IsBackground = true, Name = "HostSession-Capture" }.Start();
        // MigratingChannel falls back after 3 s without traffic; the viewer marks a stall after 5 s.
        _keepAlive = new Timer(_ => KeepAlive(), null, 500, 500);
    }

    public void SendChat(string text) => Send(SessionMessageType.ChatMessage, ChatPayload.Encode(text));

    public void SendFile(string path) => _files.SendFile(path, Send);

    public void ForceKeyframeNow() => _keyframe = true;

    /// <summary>View-only (false): the viewer sees the screen but no mouse or key reaches this machine.</summary>
    public void SetViewerInputAllowed(bool allowed)
    {
        _inputAllowed = allowed;
        Send(SessionMessageType.InputState, [(byte)(allowed ? 1 : 0)]);
        Log?.Invoke(allowed ? "کنترل به بیننده داده شد." : "جلسه فقط‌نمایشی شد.");
    }

    /// <summary>Ends the session and tells the viewer why.</summary>
    public void Kick(string reason) => Close(reason);

    public void Dispose() => Close("میزبان جلسه را بست.");

    private void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closing, 1) == 1) return;
        _endReason ??= reason;
        try
        {
            if (_channel.CanSendNow)
            {
                _channel.Send(SessionMessageType.EndSession, ByePayload.Encode(reason));
                Thread.Sleep(120);   // a moment for the goodbye to leave before the channel closes
            }
        }
        catch { }
        try { _cts.Cancel(); } catch { }
        try { _channel.Dispose(); } catch { }
        // Never raised on the caller's thread (SessionListener.Dispose holds its list while disposing).
        _ = Task.Run(() => Finish(reason));
    }

    // ───── Reading ─────

    private void ReadLoop()
    {
        string reason = "ارتباط با بیننده قطع شد.";
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var (type, payload) = _channel.Read(_cts.Token);
                if (type == SessionMessageType.EndSession)
                {
                    var bye = ByePayload.Decode(payload);
                    reason = string.IsNullOrWhiteSpace(bye) ? "بیننده جلسه را بست." : bye;
                    break;
                }
                // A message that fails is dropped; the session goes on.
                try { Handle(type, payload); }
                catch (Exception ex) { AppLog.Log("HOST", $"⚠ پیامِ {type} ({payload.Length} بایت) رد شد: {AppLog.Ex(ex)}"); }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { reason = "ارتباط با بیننده قطع شد (" + ex.Message + ")"; }
        catch (OperationCanceledException) { }
        // BlockInput can only be lifted by the thread that set it.
        if (_inputBlocked) { try { InputInjector.BlockLocalInput(false); } catch { } }
        Finish(reason);
    }

    private void Handle(SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case SessionMessageType.UpdateSettings:
                {
                    var s = SessionSettingsPayload.Read(payload);
                    lock (_gate)
                    {
                        _requested = s;
                        if (s.StableQuality is { } stable) _stable = stable;
                    }
                    Log?.Invoke($"تنظیماتِ بیننده: کیفیت {s.Quality}، {s.TargetFps} fps، مانیتور {s.Monitor + 1}، {s.Codec}");
                    _keyframe = true;
                    break;
                }
            case SessionMessageType.RequestKeyframe:
                ForceKeyframeNow();
                break;
            case SessionMessageType.Ping:
                Send(SessionMessageType.Pong, []);
                break;
            case SessionMessageType.MouseMove:
            case SessionMessageType.MouseButton:
            case SessionMessageType.MouseWheel:
            case SessionMessageType.KeyEvent:
            case SessionMessageType.TextInput:
                if (_inputAllowed) Inject(type, payload);
                else if (Environment.TickCount64 - _lastRefusalTick > 1000)
                {
                    // View-only: the input is dropped and the viewer reminded, at most once a second.
                    _lastRefusalTick = Environment.TickCount64;
                    Send(SessionMessageType.InputState, [0]);
                }
                break;
            case SessionMessageType.SendSas:
                SendSas();
                break;
            case SessionMessageType.LockRemoteInput:
                SetLocalInputBlocked(payload.Length > 0 && payload[0] != 0);
                SendPrivacyState();
                break;
            case SessionMessageType.PrivacyMode:
                SetPrivacy(payload.Length > 0 && payload[0] != 0);
                SendPrivacyState();
                break;
            case SessionMessageType.RequestElevation:
                if (!PrivilegeContext.IsElevated && RestartElevated is { } restart)
                {
                    Log?.Invoke("بیننده دسترسیِ مدیر خواست — اجرای مجدد با دسترسیِ مدیر ...");
                    try { restart(); } catch (Exception ex) { Log?.Invoke("⚠ " + ex.Message); }
                }
                Send(SessionMessageType.HostPrivilege, [PrivilegeLevel]);
                break;
            case SessionMessageType.SelectSession:
                SelectWindowsSession(SelectSessionPayload.Decode(payload));
                break;
            case SessionMessageType.ClipboardText:
                _clipboard?.SetText(ClipboardPayload.Decode(payload));
                break;
            case SessionMessageType.ClipboardOffer:
                {
                    var (offerId, files) = ClipboardOfferPayload.Decode(payload);
                    _clipFiles.OnOfferReceived(offerId, files);
                    break;
                }
            case SessionMessageType.ClipboardRequest:
                _clipFiles.OnRequestReceived(ClipboardRequestPayload.Decode(payload), _files, Send);
                break;
            case SessionMessageType.ClipboardFilesStart: _files.OnClipboardFilesStart(payload); break;
            case SessionMessageType.ClipboardFilesEnd: _files.OnClipboardFilesEnd(payload); break;
            case SessionMessageType.FileStart: _files.OnStart(payload); break;
            case SessionMessageType.FileChunk: _files.OnChunk(payload); break;
            case SessionMessageType.FileEnd: _files.OnEnd(payload); break;
            case SessionMessageType.ChatMessage:
                {
                    var text = ChatPayload.Decode(payload);
                    LogEvent("ChatReceived", null);
                    ChatReceived?.Invoke(text);
                    break;
                }
            case SessionMessageType.RemoteListDir: _fs.HandleListDir(payload); break;
            case SessionMessageType.RemoteGetFile: _fs.HandleGetFile(payload); break;
            case SessionMessageType.RemotePutFile: _fs.HandlePutFile(payload); break;
            case SessionMessageType.RemoteMkDir: _fs.HandleMkDir(payload); break;
            case SessionMessageType.RemoteDelete: _fs.HandleDelete(payload); break;
            case SessionMessageType.RemoteRename: _fs.HandleRename(payload); break;
            case SessionMessageType.RemoteGetFolder: _fs.HandleGetFolder(payload); break;
            case SessionMessageType.TunnelOpen:
            case SessionMessageType.TunnelData:
            case SessionMessageType.TunnelClose:
            case SessionMessageType.ServiceListRequest:
                // Tunnels are served without holding up the read loop; faults are only logged.
                _tunnels.HandleMessageAsync(type, payload).ContinueWith(
                    t => AppLog.Log("TUNNEL", $"⚠ پردازشِ {type} شکست خورد: {AppLog.Ex(t.Exception)}"),
                    TaskContinuationOptions.OnlyOnFaulted);
                break;
            case SessionMessageType.ReverseMuxData:
                _mux.Deliver(payload);
                break;
            case SessionMessageType.ReverseScreenState:
                if (payload.Length > 0 && payload[0] != 0) StartReverse();
                else StopReverse();
                break;
            case SessionMessageType.UpgradeOffer:
            case SessionMessageType.UpgradeAccept:
            case SessionMessageType.UpgradeProbe:
                UpgradeMessage?.Invoke(type, payload);
                break;
            // Hello (a reverse viewer sends one) and KeepAlive need no answer.
        }
    }

    // ───── Input ─────

    /// <summary>0 = user, 1 = administrator, 2 = SYSTEM (service host).</summary>
    private byte PrivilegeLevel => (byte)(_serviceHost ? 2 : PrivilegeContext.IsElevated ? 1 : 0);

    /// <summary>
    /// Input goes through the session agent (SYSTEM) while it is on the input desktop, so
    /// administrator windows and the UAC/Winlogon desktop answer too; the service host, in
    /// session 0, has no desktop of its own and always uses it.
    /// </summary>
    private AgentPipeClient? AgentForInput =>
        _agent is { IsAvailable: true } a && (_serviceHost || a.IsOnActiveDesktop) ? a : null;

    private void Inject(SessionMessageType type, byte[] payload)
    {
        var agent = AgentForInput;
        var b = _bounds;
        switch (type)
        {
            case SessionMessageType.MouseMove:
                {
                    var m = MouseMoveData.Decode(payload);
                    if (agent is not null) agent.MouseMove(m.X, m.Y); else InputInjector.MouseMove(m.X, m.Y, b);
                    break;
                }
            case SessionMessageType.MouseButton:
                {
                    var m = MouseButtonData.Decode(payload);
                    if (agent is not null) agent.MouseButton((byte)m.Button, m.Down, m.X, m.Y);
                    else InputInjector.MouseButton(m.Button, m.Down, m.X, m.Y, b);
                    break;
                }
            case SessionMessageType.MouseWheel:
                {
                    var m = MouseWheelData.Decode(payload);
                    if (agent is not null) agent.MouseWheel(m.Delta, m.X, m.Y); else InputInjector.MouseWheel(m.Delta, m.X, m.Y, b);
                    break;
                }
            case SessionMessageType.KeyEvent:
                {
                    var k = KeyEventData.Decode(payload);
                    if (agent is not null) agent.Key(k.VirtualKey, k.Down); else InputInjector.Key(k.VirtualKey, k.Down);
                    break;
                }
            case SessionMessageType.TextInput:
                {
                    var text = TextInputData.Decode(payload).Text;
                    if (agent is not null) agent.SendText(text); else InputInjector.Text(text);
                    break;
                }
        }
    }

    private void SendSas()
    {
        // SendSAS works only as SYSTEM: the session agent, else this process when it is the service host.
        bool ok;
        if (_agent is { IsAvailable: true } a) { a.SendSas(); ok = true; }
        else ok = InputInjector.SendSas();
        Log?.Invoke(ok ? "Ctrl+Alt+Del فرستاده شد." : "⚠ Ctrl+Alt+Del ممکن نشد (عاملِ سیستمیِ PeldeNor در دسترس نیست).");
        if (ok) LogEvent("CtrlAltDel", null);
    }

    /// <summary>Blocks this machine's own keyboard and mouse (BlockInput; needs administrator rights).</summary>
    private void SetLocalInputBlocked(bool block)
    {
        bool blocked;
        try { blocked = InputInjector.BlockLocalInput(block) && block; }
        catch { blocked = false; }
        _inputBlocked = blocked;
        Log?.Invoke(block ? (blocked ? "ورودیِ محلیِ این رایانه قفل شد." : "⚠ قفلِ ورودیِ محلی ممکن نشد (دسترسیِ مدیر لازم است).") : "قفلِ ورودیِ محلی برداشته شد.");
    }

    /// <summary>Privacy mode: the screen here is covered (the viewer still sees it) and local input is blocked.</summary>
    private void SetPrivacy(bool on)
    {
        try
        {
            if (on) PrivacyScreen.Show(PrivacyText); else PrivacyScreen.Hide();
            _privacy = PrivacyScreen.IsShown;
        }
        catch { _privacy = false; }
        SetLocalInputBlocked(on);
    }

    private void SendPrivacyState()
    {
        var text = System.Text.Encoding.UTF8.GetBytes(_privacy ? PrivacyText : "");
        Send(SessionMessageType.PrivacyState, [(byte)(_privacy ? 1 : 0), (byte)(_inputBlocked ? 1 : 0), .. text]);
    }

    // ───── Session agent (secure desktop, service host) ─────

    private void StartAgent()
    {
        int? target = null;
        if (_serviceHost)
        {
            // The service host shows the console session unless the viewer picks another.
            try
            {
                var sessions = WindowsSessions.List(Process.GetCurrentProcess().SessionId);
                target = sessions.FirstOrDefault(s => s.IsConsole)?.SessionId;
                if (sessions.Count > 1) Send(SessionMessageType.SessionList, SessionListPayload.Encode(sessions));
            }
            catch (Exception ex) { Log?.Invoke("⚠ فهرستِ نشست‌های ویندوز: " + ex.Message); }
        }
        UseAgent(target);
    }

    private void UseAgent(int? targetSession)
    {
        var agent = new AgentPipeClient(targetSession);
        agent.FrameReceived += (w, h, jpeg) => { if (_agentCapturing) Send(SessionMessageType.ScreenFrame, ScreenFramePayload.Encode(w, h, jpeg)); };
        agent.CursorPosReceived += (x, y, visible) => { if (_agentCapturing) Send(SessionMessageType.CursorPos, CursorPosPayload.Encode(x, y, visible)); };
        agent.DesktopChanged += d => Log?.Invoke("دسکتاپِ ورودی: " + d);
        var old = _agent;
        _agent = agent;
        try { old?.Dispose(); } catch { }
        agent.Start();
    }

    private void SelectWindowsSession(int sessionId)
    {
        Log?.Invoke($"بیننده نشستِ ویندوزیِ {sessionId} را برای نمایش انتخاب کرد.");
        _agentCapturing = false;
        UseAgent(sessionId);
        _keyframe = true;
    }

    // ───── Picture ─────

    private void CaptureLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            int wait;
            if (!_channel.CanSendNow) wait = 50;   // nothing is encoded until encryption is up
            else
            {
                try { wait = CaptureOnce(); }
                catch (Exception ex)
                {
                    // No capture here (no desktop, DXGI and GDI both failing, not Windows): the
                    // session keeps its other jobs and capture is tried again.
                    if (!_captureFailLogged)
                    {
                        _captureFailLogged = true;
                        Log?.Invoke("⚠ تصویربرداری از صفحه ممکن نیست: " + ex.Message);
                    }
                    DisposeCapture();
                    wait = 2000;
                }
            }
            try { Task.Delay(wait, _cts.Token).Wait(); } catch { break; }
        }
        DisposeCapture();
        try { _encoder?.Dispose(); } catch { }
    }

    /// <summary>One frame (or one agent-capture check); returns the wait until the next.</summary>
    private int CaptureOnce()
    {
        var s = Settings;
        int fps = Math.Clamp(s.TargetFps, 1, 60);
        int interval = 1000 / fps;
        var screens = System.Windows.Forms.Screen.AllScreens;
        var monitors = screens.Select((m, i) => new MonitorInfo(i, m.Bounds.Width, m.Bounds.Height, m.Primary)).ToList();
        if (!monitors.SequenceEqual(_monitors))
        {
            _monitors = monitors;
            Send(SessionMessageType.MonitorList, MonitorListPayload.Encode(monitors));
        }
        int mon = s.Monitor >= 0 && s.Monitor < screens.Length ? s.Monitor : 0;
        var bounds = screens[mon].Bounds;
        int scale = NextScale();
        if (bounds != _bounds)
        {
            _bounds = bounds;
            Send(SessionMessageType.ScreenInfo, [.. BigEndian(bounds.Width), .. BigEndian(bounds.Height)]);
            if (!_serviceHost) _agent?.SetTarget(bounds);
            _keyframe = true;
        }

        // The secure desktop (UAC, Winlogon) is out of this process's reach: the agent captures it.
        var agent = _agent;
        bool useAgent = agent is { IsAvailable: true } a && (_serviceHost || AgentPipeClient.IsSecureDesktopName(a.AgentDesktop) && a.IsOnActiveDesktop);
        if (useAgent != _agentCapturing)
        {
            _agentCapturing = useAgent;
            agent?.SetCapture(useAgent, s.Quality, mon, fps, scale);
            _keyframe = true;
        }
        if (useAgent) { agent!.UpdateCapture(s.Quality, mon, fps, scale); return interval; }

        if (_capturer is null || mon != _capMonitor || bounds != _capBounds || scale != _capScale)
        {
            DisposeCapture();
            _capturer = ScreenCapturerFactory.Create(bounds, scale);
            (_capMonitor, _capBounds, _capScale) = (mon, bounds, scale);
            _keyframe = true;
        }

        if (_encoder is null || _encoder.Codec != s.Codec)
        {
            try { _encoder?.Dispose(); } catch { }
            _encoder = VideoCodecFactory.CreateEncoder(s.Codec);
            _encoder.Log = m => AppLog.Log("HOST", m);
            _keyframe = true;
        }
        _encoder.TargetFps = fps;
        if (_keyframe) { _keyframe = false; _encoder.ForceKeyframe(); }

        long t0 = Environment.TickCount64;
        var frame = _encoder.Encode(_capturer.CaptureFrame(), s.Quality);
        SendFrame(frame);
        SendCursor(bounds);
        long spent = Environment.TickCount64 - t0;
        // Congestion: a frame that takes two intervals to get out lowers the scale a step.
        if (spent > 2 * interval && StartStrategy is { Congestion: true } && !_stable && _scale > 25)
        {
            _scale = Math.Max(25, _scale - 25);
            _lastStepTick = Environment.TickCount64;
        }
        return (int)Math.Max(1, interval - spent);
    }

    private Rectangle _capBounds;

    /// <summary>The scale climbs a step (25 %) every StepSeconds until 100 %; a stable-quality session stays at 100 %.</summary>
    private int NextScale()
    {
        if (_stable) return _scale = 100;
        int step = (StartStrategy?.StepSeconds ?? QualityStrategy.Default.StepSeconds) * 1000;
        long now = Environment.TickCount64;
        if (_scale < 100 && now - _lastStepTick >= step)
        {
            _scale = Math.Min(100, _scale + 25);
            _lastStepTick = now;
        }
        return _scale;
    }

    private void SendFrame(EncodedFrame f)
    {
        if (f.Data.Length == 0) return;   // an unchanged picture
        var payload = f.Type switch
        {
            SessionMessageType.H264Frame => H264FramePayload.Encode(f.Width, f.Height, f.IsKeyframe, f.Data),
            SessionMessageType.ScreenDelta => ScreenDeltaPayload.Encode(f.Width, f.Height, f.Data),
            _ => ScreenFramePayload.Encode(f.Width, f.Height, f.Data),
        };
        Send(f.Type, payload);
    }

    private void SendCursor(Rectangle bounds)
    {
        if (CursorReader.TryGetPosition(bounds, out var x, out var y, out var visible) && (x, y, visible) != _lastCursor)
        {
            _lastCursor = (x, y, visible);
            Send(SessionMessageType.CursorPos, CursorPosPayload.Encode(x, y, visible));
        }
        var handle = CursorReader.CurrentCursorHandle();
        if (handle == 0 || handle == _lastCursorHandle) return;
        _lastCursorHandle = handle;
        if (CursorReader.GetShapePng() is { } shape)
            Send(SessionMessageType.CursorShape, CursorShapePayload.Encode(shape.HotX, shape.HotY, shape.Width, shape.Height, shape.Png));
    }

    private static byte[] BigEndian(int v)
    {
        var b = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b, v);
        return b;
    }

    private void DisposeCapture()
    {
        try { _capturer?.Dispose(); } catch { }
        _capturer = null;
        _capScale = -1;
    }

    // ───── Reverse streams ─────

    private void StartReverse()
    {
        ViewerSession? rv = null;
        lock (_gate)
        {
            if (_reverseViewer is null)
                rv = _reverseViewer = new ViewerSession(_mux.GetStream(ReverseStream.Screen),
                    new SessionSettingsPayload(50, 10, 0, FrameCodec.Jpeg), Environment.UserName, Environment.MachineName);
        }
        // The window that shows it starts it.
        if (rv is not null) ReverseSessionChanged?.Invoke(rv);
        Send(SessionMessageType.ReverseScreenResponse, [1]);
    }

    private void StopReverse()
    {
        ViewerSession? rv;
        lock (_gate) { rv = _reverseViewer; _reverseViewer = null; }
        if (rv is null) return;
        try { ReverseSessionChanged?.Invoke(null); } catch { }
        try { rv.Dispose(); } catch { }
    }

    // ───── Clipboard ─────

    private void StartClipboard()
    {
        var cb = new ClipboardBridge();
        cb.TextCopied += text => Send(SessionMessageType.ClipboardText, ClipboardPayload.Encode(text));
        cb.FilesCopied += files => _clipFiles.AnnounceCopy(files, Send);
        _clipboard = cb;
        cb.Start();
    }

    /// <summary>The viewer copied files: a virtual clipboard here fetches them only when pasted.</summary>
    private void PlaceVirtualClipboard(IReadOnlyList<(string Rel, long Length)> files)
    {
        if (files.Count == 0 || _clipboard is null) return;
        var old = _virtualClip;
        var obj = new VirtualFileDataObject(files, () => _clipFiles.RequestPendingFiles(Send), m => Log?.Invoke(m));
        _virtualClip = obj;
        try { _clipboard.SetVirtualFiles(obj); } catch { }
        if (old is not null) lock (_oldVirtuals) _oldVirtuals.Add(old);
    }

    private void DisposeClipboard()
    {
        try { _clipboard?.ClearVirtualFiles(); } catch { }
        var all = new List<VirtualFileDataObject>();
        lock (_oldVirtuals) { all.AddRange(_oldVirtuals); _oldVirtuals.Clear(); }
        if (_virtualClip is not null) all.Add(_virtualClip);
        foreach (var obj in all)
        {
            try { obj.FailAll(); } catch { }
            ViewerSession.CleanupTemp(obj);
        }
        try { _clipboard?.Dispose(); } catch { }
    }

    // ───── Sending, keep-alive, end ─────

    /// <summary>Send failures never throw: the read loop notices a dead channel.</summary>
    private void Send(SessionMessageType type, byte[] payload)
    {
        try
        {
            _channel.Send(type, payload);
            Volatile.Write(ref _lastSendTick, Environment.TickCount64);
        }
        catch { }
    }

    private void KeepAlive()
    {
        if (_ended != 0 || !_channel.CanSendNow) return;
        if (Environment.TickCount64 - Volatile.Read(ref _lastSendTick) >= 900) Send(SessionMessageType.KeepAlive, []);
    }

    private void Finish(string reason)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        reason = _endReason ?? reason;
        try { _cts.Cancel(); } catch { }
        try { _channel.Dispose(); } catch { }
        try { _keepAlive?.Dispose(); } catch { }
        try { _endTimer?.Dispose(); } catch { }
        lock (s_live) s_live.Remove(this);
        if (_privacy) { try { PrivacyScreen.Hide(); } catch { } }
        StopReverse();
        ViewerSession? peerFiles;
        lock (_gate) peerFiles = _peerFiles;
        try { peerFiles?.Dispose(); } catch { }
        try { _mux.Dispose(); } catch { }
        try { _tunnels.Dispose(); } catch { }
        try { _files.DisposeAll(); } catch { }
        try { _agent?.Dispose(); } catch { }
        DisposeClipboard();
        Info = Info with { Ended = true };
        Log?.Invoke("جلسهٔ میزبان پایان یافت: " + reason);
        LogEvent("SessionEnd", new() { ["reason"] = reason });
        try { Ended?.Invoke(this); } catch (Exception ex) { AppLog.Log("HOST", "⚠ Ended: " + AppLog.Ex(ex)); }
    }

    private void LogEvent(string type, Dictionary<string, string>? details)
    {
        try { EventLogService.Instance.LogSimple(type, Info.RemoteEndpoint, Info.ViewerName, "Incoming", Id, details); } catch { }
    }

    // ───── Account limits (hub SessionLimits) ─────

    private sealed record Limits(int MaxQuality, int MaxFps, string Tier, int MaxMinutes, long Tick);

    private static readonly ConcurrentDictionary<string, Limits> s_pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<HostSession> s_live = new();
    private const int PendingMs = 120_000;   // like connection tokens, about two minutes

    /// <summary>
    /// The hub's limits for the session with <paramref name="peerId"/> (often before that session
    /// exists): applied to live sessions whose endpoint names the peer, else kept two minutes for
    /// the next session that starts. Quality and fps are capped; after maxMinutes (if &gt; 0) the
    /// session ends.
    /// </summary>
    public static void OfferLimits(string peerId, int maxQuality, int maxFps, string tier, int maxMinutes)
    {
        var l = new Limits(maxQuality, maxFps, tier ?? "", maxMinutes, Environment.TickCount64);
        AppLog.Log("TIER", $"محدودیتِ جلسه با {peerId} ({tier}): کیفیت ≤ {maxQuality}، fps ≤ {maxFps}" + (maxMinutes > 0 ? $"، حداکثر {maxMinutes} دقیقه." : "."));
        HostSession[] live;
        lock (s_live) live = s_live.Where(s => s.Info.RemoteEndpoint.Contains(peerId.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var s in live) s.ApplyLimits(l);
        if (live.Length == 0) s_pending[peerId.Trim()] = l;
    }

    /// <summary>
    /// The endpoint names the peer only on the relay; a direct (TCP/UDP) session takes the newest
    /// limits still pending, as the hub sends them right before such a session connects.
    /// </summary>
    private void TakePendingLimits()
    {
        long now = Environment.TickCount64;
        foreach (var kv in s_pending) if (now - kv.Value.Tick > PendingMs) s_pending.TryRemove(kv.Key, out _);
        var all = s_pending.ToArray();
        var pick = all.Where(kv => Info.RemoteEndpoint.Contains(kv.Key, StringComparison.OrdinalIgnoreCase))
                      .Concat(all.OrderByDescending(kv => kv.Value.Tick)).FirstOrDefault();
        if (pick.Key is not null && s_pending.TryRemove(pick.Key, out var l)) ApplyLimits(l);
    }

    private void ApplyLimits(Limits l)
    {
        lock (_gate) _limits = l;
        Log?.Invoke($"محدودیتِ حساب ({l.Tier}): کیفیت ≤ {l.MaxQuality}، fps ≤ {l.MaxFps}" + (l.MaxMinutes > 0 ? $"، حداکثر {l.MaxMinutes} دقیقه." : "."));
        if (l.MaxMinutes <= 0) return;
        var left = Minute * l.MaxMinutes - TimeSpan.FromMilliseconds(Environment.TickCount64 - _startTick);
        var timer = new Timer(_ => Kick($"زمانِ جلسه طبقِ حسابِ کاربری ({l.MaxMinutes} دقیقه) به پایان رسید."),
            null, left > TimeSpan.Zero ? left : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        var old = Interlocked.Exchange(ref _endTimer, timer);
        try { old?.Dispose(); } catch { }
    }
}
