/*
 * Runs the viewer side of a remote-desktop session. Start opens either a TCP connection, retried
 * after failures, or an injected channel. It sends a Hello and reads messages in a loop;
 * HandleMessage passes each one to HandleMessageCore, which turns it into events, file-transfer
 * steps or HandlePicture decoding. All outgoing traffic goes through whatever `_channel` holds at
 * that moment. That includes the ReverseMux, which carries this side's screen share and its folder
 * server. Mouse and keyboard input is queued to one background thread, and Dispose tells the host
 * the session is over before tearing everything down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session.Capture;
using RemoteDesk.Client.Session.Tunnel;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// One instance per session. Call Start once after construction and Dispose once at the end; the
/// events are raised from background threads, not from the caller's thread.
/// </summary>
public sealed class ViewerSession : IDisposable
{
    /// <summary>
    /// Empty in injected mode; CurrentQualityStrategy parses it, and an empty value falls back to
    /// the internet strategy.
    /// </summary>
    private readonly string _ip;
    private readonly int _port;
    private readonly string _token;
    private readonly string _passwordHash;
    /// <summary>
    /// Set again on each TCP connection. It is true when there is no token, a password hash exists
    /// and the legacy path has not yet been chosen; the Hello then carries the challenge marker
    /// instead of the hash.
    /// </summary>
    private bool _directChallengeSent;      // edge: Hello خنثی فرستادیم (cr2)
    /// <summary>
    /// Set by a Challenge message. An EndSession that arrives while 26 is true and this is false is
    /// read as a host with no challenge support.
    /// </summary>
    private bool _gotDirectChallenge;       // کنترل: این میزبان چالش فرستاد
    /// <summary>
    /// Once set it stays true for the session, so every later Hello on the TCP path carries the
    /// password hash itself.
    /// </summary>
    private bool _legacyDirect;             // fallback: میزبان قدیمی → hash
    private readonly string _viewerName;
    private readonly string _machineName;
    private readonly bool _injectedMode;
    private readonly bool _plain;           // raw stream (the host's peer-files browser): no SecureChannel, no clipboard
    /// <summary>
    /// Zero means no ping is outstanding. SendPing sets it and the Pong handler clears it.
    /// </summary>
    private long _pingSentTick;             // برای اندازه‌گیری RTT
    // تنظیمات با Lock خوانده/نوشته می‌شود چون هم حلقهٔ دریافتِ نشست و هم رشتهٔ UI به آن دست می‌زنند.
    private readonly object _settingsLock = new();
    /// <summary>
    /// Read and written only through CurrentSettings, which takes `_settingsLock`.
    /// </summary>
    private SessionSettingsPayload _settings;
    /// <summary>
    /// Created in Start. The stall watch and the folder-server loop read it, so Start must run
    /// before either of them.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// On the TCP path this is null between connections, so readers copy it or use `?.` and drop
    /// sends while no connection exists.
    /// </summary>
    private IMessageChannel? _channel;
    private PortForwarder? _forwarder;
    private ReverseMux? _mux;               // کانال‌های معکوس (صفحه/فایل)
    private HostSession? _reverseHost;      // میزبانِ معکوس برای نمایشِ صفحهٔ خودم
    /// <summary>
    /// 0 or 1, switched with Interlocked so StopSharing cannot run twice at once.
    /// </summary>
    private int _stoppingShare;
    /// <summary>
    /// Set only by a non-legacy EndSession. It stops RunTcp from reconnecting and is what
    /// EndedByHost reports.
    /// </summary>
    private volatile bool _rejected;
    private string? _byeReason;             // علت پایان جلسه از زبان خودِ میزبان
    /// <summary>
    /// Reset on each TCP connection. Both the stall watch and the undecodable-video report wait for
    /// it.
    /// </summary>
    private volatile bool _firstFrameSeen;
    /// <summary>
    /// Makes FireEnded raise Ended at most once.
    /// </summary>
    private volatile bool _endedFired;
    /// <summary>
    /// Set first in Dispose so FireEnded and the stall watch stay silent while the session tears
    /// itself down.
    /// </summary>
    private volatile bool _disposing;
    private ClipboardBridge? _clipboard;
    private const long MaxClipboardBytes = 52428800L;
    public event Action<List<RemoteService>>? ServicesReceived;
    public event Action<BitmapSource>? FrameReceived;
    public event Action<string>? StatusChanged;
    public event Action<int, int>? ScreenInfoReceived;
    public event Action<List<MonitorInfo>>? MonitorsReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<float, float, bool>? CursorMoved;
    public event Action<BitmapSource, int, int>? CursorShapeReceived;

    /// <summary>پیام‌های ارتقای اتصال که به کنترل‌کنندهٔ ارتقا سپرده می‌شوند.</summary>
    public event Action<SessionMessageType, byte[]>? UpgradeMessage;
    /// <summary>
    /// Raised with true only on a direct connection with neither token nor password, where the host
    /// must approve the viewer first.
    /// </summary>
    public event Action<bool>? AwaitingFirstFrame;
    public event Action<bool>? InputPermissionChanged;

    /// <summary>مالتی‌پلکسرِ معکوس این جلسه در اولین استفاده ساخته می‌شود.</summary>
    private ReverseMux Mux => _mux ??= new ReverseMux(new CurrentChannel(this));

    /// <summary>The mux writes through the session's channel of the moment: the TCP path makes a new one per connection (and none before it).</summary>
    private sealed class CurrentChannel(ViewerSession s) : IMessageChannel
    {
        /// <summary>
        /// Forwards to whichever channel the session holds at call time; while `_channel` is null
        /// the mux's frames are dropped.
        /// </summary>
        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload) => s._channel?.Send(type, payload);
        /// <summary>
        /// The mux only writes through this adapter. Incoming mux data reaches it through
        /// Mux.Deliver from the ReverseMuxData case.
        /// </summary>
        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct) => throw new NotSupportedException();
        /// <summary>
        /// Does nothing, because the session owns and disposes its real channel.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>آیا این جلسه صفحهٔ خودِ من را به طرفِ مقابل نشان می‌دهد؟</summary>
    public bool IsSharingMyScreen => _reverseHost is not null;
    public event Action<bool>? ShareScreenResponded;
    /// <summary>
    /// نمایشِ صفحهٔ من به طرفِ مقابل — جریانِ میزبان معکوس (جدا از جریانِ گرفتنِ کنترل).
    /// </summary>
    public void SetSharingMyScreen(bool share)
    {
        // Any exception on either path is logged and sharing is stopped. In that case the
        // ReverseScreenState message below is not sent.
        try
        {
            if (share)
            {
                // Already sharing: returns without sending the state again.
                if (_reverseHost is not null) return;
                // The reverse host writes into the mux's screen stream, which becomes
                // ReverseMuxData frames on the session channel.
                var stream = Mux.GetStream(ReverseStream.Screen);
                // The reverse host uses fixed settings with the H.264 codec, separate from the
                // viewer's own CurrentSettings.
                var s = new SessionSettingsPayload(50, 10, 0, FrameCodec.H264);
                _reverseHost = new HostSession(stream, "reverse", s, "طرفِ مقابل", Environment.MachineName, null, false);
                _reverseHost.Log += m => FileStatus?.Invoke(m);
                _reverseHost.ChatReceived += text => ChatReceived?.Invoke(text);
                // Hooked so that a close from the host side goes through OnReverseHostEnded and
                // resets the share button.
                _reverseHost.Ended += OnReverseHostEnded;
                _reverseHost.Start();
            }
            else StopSharing();
            // Sent after both starting and stopping, as a single byte: 1 for sharing and 0 for
            // not.
            Send(SessionMessageType.ReverseScreenState, new byte[] { share ? (byte)1 : (byte)0 });
        }
        catch (Exception ex) { AppLog.Log("SHARE", "خطا در نمایشِ صفحه: " + ex.Message); StopSharing(); }
    }

    private void StopSharing()
    {
        // If another call already holds the flag it returns at once; `finally` clears the flag for
        // the next call.
        if (Interlocked.Exchange(ref _stoppingShare, 1) == 1) return;   // یک بازگشتِ احتمالی از رویدادِ Ended
        try
        {
            // The field is cleared before disposal so IsSharingMyScreen reads false right away and
            // a second caller finds nothing to stop.
            var h = _reverseHost; _reverseHost = null;
            if (h is null) return;
            // Detached before Dispose so that disposing the host cannot raise Ended and with it a
            // ShareScreenResponded(false).
            try { h.Ended -= OnReverseHostEnded; } catch { }
            try { h.Dispose(); } catch { }
            // The mux's screen stream is closed only after the host that wrote to it is gone.
            try { _mux?.CloseStream(ReverseStream.Screen); } catch { }
        }
        catch (Exception ex) { AppLog.Log("SHARE", "خطا در توقفِ نمایشِ صفحه: " + ex.Message); }
        finally { Interlocked.Exchange(ref _stoppingShare, 0); }
    }

    // The host closed its window: it is told, as a stop from the button tells it, and the button unchecks.
    private void OnReverseHostEnded(HostSession h) { SetSharingMyScreen(false); ShareScreenResponded?.Invoke(false); }
    public void SetRemoteInputLock(bool locked)
    {
        // One-byte payload, 1 for locked and 0 for unlocked. Send already swallows channel errors.
        try { Send(SessionMessageType.LockRemoteInput, new byte[] { (byte)(locked ? 1 : 0) }); } catch { }
    }
    public void RequestElevation()
    {
        try { Send(SessionMessageType.RequestElevation, Array.Empty<byte>()); } catch { }
    }
    public event Action<byte>? HostPrivilegeReceived;
    public void SetPrivacyMode(bool on)
    {
        // One-byte payload, 1 for on and 0 for off.
        try { Send(SessionMessageType.PrivacyMode, new byte[] { (byte)(on ? 1 : 0) }); } catch { }
    }
    public event Action<string>? ChatReceived;
    /// <summary>وضعیتِ فعلیِ حالتِ حریمِ خصوصیِ میزبان (آیا صفحه/ورودی واقعاً مخفی است + متنِ نشانگر).</summary>
    public event Action<bool, bool, string>? PrivacyStateReceived;
    public event Action<bool>? Connecting;
    public event Action<string>? Rejected;
    public event Action<string>? Ended;
    public event Action<string>? FileStatus;
    public event Action<string>? FileReceived;
    public event Action<TransferProgress>? FileProgress;
    // ===== فایل‌منیجرِ تک‌پنجره =====
    public event Action<int, string, RemoteFsItem[]>? RemoteDirListing;             // reqId, path, items
    public event Action<int, string>? RemoteFsError;                                // reqId, message
    public event Action<int>? RemoteFsOk;                                           // reqId
    public event Action<int, string>? RemoteFileReceived;                            // reqId, localPath(saved)
    public event Action<int, string, int, long>? RemoteFolderStarted;              // reqId, baseName, totalFiles, totalBytes
    public event Action<int, string>? RemoteFolderMkDir;                            // reqId, relPath (پوشهٔ خالی / پوشهٔ فرعی)
    public event Action<int>? RemoteFolderEnded;
    public bool EndedByHost => _rejected;

    /// <summary>
    /// Null until a SecureChannel reports SecurityChanged. A plain injected session is never
    /// wrapped, so it stays null.
    /// </summary>
    public bool? IsEncrypted { get; private set; }
    public string? SecurityCode { get; private set; }
    public event Action<bool>? EncryptionChanged;
    /// <summary>
    /// Updated from the most recently wrapped channel's AuthStateChanged.
    /// </summary>
    public KeyAuthState KeyAuth { get; private set; }
    public event Action<KeyAuthState>? KeyAuthChanged;
    /// <summary>راز برای تأییدِ کلیدِ کانالِ امن.</summary>
    private string? _authSecret;

    /// <summary>
    /// Each call builds a new SecureChannel over the given channel with `_authSecret`. Its handlers
    /// write session-wide properties, so after a TCP reconnect the newest channel's reports replace
    /// the old ones.
    /// </summary>
    private IMessageChannel WrapSecure(IMessageChannel inner)
    {
        var sc = new SecureChannel(inner, false, _authSecret, false);
        // A peer that cannot encrypt is reported through VideoUndecodable, the same event used
        // when video cannot be decoded.
        sc.PeerCannotEncrypt += () =>
        {
            try { VideoUndecodable?.Invoke("سیستمِ مقابل نمی‌تواند رمزنگاری کند (ویندوزِ قدیمی با نسخه‌ی قبلیِ PeldeNor)، پس تصویرِ آن به‌دلایلِ امنیتی نمایش داده نمی‌شود. PeldeNor ِ آن سیستم را به آخرین نسخه به‌روز کنید."); } catch { }
        };
        // Also reported through VideoUndecodable, with the channel's own reason text included in
        // the message.
        sc.InsecureRefused += reason =>
        {
            try { VideoUndecodable?.Invoke("اتصالِ امن (رمزنگاری‌شده) برقرار نشد و ادامه‌ی بدونِ رمزنگاری تأیید نشد، پس جلسه قطع شد.\nعلت: " + reason + "\nPeldeNor ِ هر دو سیستم را به آخرین نسخه به‌روز کنید. برای ویندوز ۷/۸٫۱ می‌توانید در تنظیمات «حالتِ سازگاریِ ناامن» را آگاهانه روشن کنید."); } catch { }
        };
        sc.SecurityChanged += on =>
        {
            IsEncrypted = on;
            // The security code is kept only while the channel is encrypted and is cleared to null
            // otherwise.
            SecurityCode = on ? sc.SecurityCode : null;
            EncryptionChanged?.Invoke(on);
        };
        sc.AuthStateChanged += s =>
        {
            KeyAuth = s;
            KeyAuthChanged?.Invoke(s);
        };
        return sc;
    }

    public event Action<List<WindowsSessionInfo>>? SessionListReceived;
    /// <summary>
    /// فهرستِ نشست‌هایی که پیش از وصل‌شدنِ رویداد رسیده؛ پنجره آن را با TakePendingSessionList برمی‌دارد.
    /// </summary>
    private List<WindowsSessionInfo>? _pendingSessionList;

    /// <summary>
    /// Hands the stored list over once: it returns the list and clears it, so a second call returns
    /// null.
    /// </summary>
    public List<WindowsSessionInfo>? TakePendingSessionList()
    {
        var l = _pendingSessionList;
        _pendingSessionList = null;
        return l;
    }
    /// <summary>انتخابِ یکی از نشست‌های ویندوزیِ میزبان برای نمایش.</summary>
    public void SelectWindowsSession(int sessionId)
    {
        // Writes straight to the current channel; with no connection the selection is dropped.
        try { _channel?.Send(SessionMessageType.SelectSession, SelectSessionPayload.Encode(sessionId)); } catch { }
    }

    public event Action<bool>? Stalled;
    public event Action<string>? VideoUndecodable;

    /// <summary>تا این مدت داده نیاید وضعیت «در حال قطع» گزارش می‌شود — هنوز پایان جلسه نیست.</summary>
    private const int StallAfterMs = 5000;
    /// <summary>
    /// Starts at construction time. MarkAlive moves it forward on every received message.
    /// </summary>
    private long _lastDataTick = Environment.TickCount64;
    /// <summary>
    /// Called for each received message and by the stall watch when activity resumes.
    /// Stalled(false) is raised only on the change from stalled to alive.
    /// </summary>
    private void MarkAlive()
    {
        _lastDataTick = Environment.TickCount64;
        if (!_isStalled) return;
        _isStalled = false;
        AppLog.Log("VIEWER", "🔄 داده دوباره رسید — ارتباط برقرار است.");
        try { Stalled?.Invoke(false); } catch { }
    }
    private volatile bool _isStalled;
    private int _stallWatchStarted;

    /// <summary>
    /// Runs at most once per session, guarded by Interlocked, and polls every 500 ms until the
    /// token is cancelled or the session ends. For example, if the first frame was seen, the last
    /// data arrived at tick 10000 and it is now 15600, the 5600 ms gap is over 5000, so
    /// Stalled(true) is raised once. A later message then raises Stalled(false) through MarkAlive.
    /// </summary>
    private void StartStallWatch()
    {
        if (Interlocked.Exchange(ref _stallWatchStarted, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Relies on Start having assigned `_cts` before the watch begins.
            while (!_cts!.IsCancellationRequested)
            {
                try { await Task.Delay(500, _cts.Token); } catch { break; }
                if (_endedFired || _disposing) return;
                var lastActivity = _lastDataTick;
                // Uses whichever is later: the last whole message or the channel's own
                // LastActivityTick.
                try { var la = _channel?.LastActivityTick ?? 0; if (la > lastActivity) lastActivity = la; } catch { }
                // Before the first frame nothing counts as a stall, so waiting for host approval
                // or a first picture never reports one.
                bool stalledNow = _firstFrameSeen && Environment.TickCount64 - lastActivity > StallAfterMs;
                if (stalledNow == _isStalled) continue;
                // Activity is back while the session was marked stalled, so MarkAlive resets the
                // state and reports it.
                if (!stalledNow) { MarkAlive(); continue; }
                _isStalled = true;
                AppLog.Log("VIEWER", $"⏸ بیش از {StallAfterMs / 1000} ثانیه داده‌ای از میزبان نرسید — احتمالاً ارتباط قطع شده.");
                try { Stalled?.Invoke(true); } catch { }
            }
        });
    }
    /// <summary>
    /// Raises Ended once, and never during Dispose. A pending stall is cleared first so the window
    /// is not left showing it.
    /// </summary>
    private void FireEnded(string reason)
    {
        if (_endedFired || _disposing) return;
        _endedFired = true;
        // Clears the stalled state and raises Stalled(false) before the session is reported as
        // ended.
        if (_isStalled) { _isStalled = false; try { Stalled?.Invoke(false); } catch { } }
        AppLog.Log("VIEWER", "⏹ جلسه پایان یافت: " + (string.IsNullOrWhiteSpace(reason) ? "(بدونِ علت)" : reason));
        Ended?.Invoke(reason);
    }

    /// <summary>سقفِ سرعتِ فایل (بایت/ثانیه؛ ۰ بدون محدودیت) — هر لحظه بدون قطع جلسه عوض می‌شود.</summary>
    public long FileSpeedLimit { get => _files.MaxBytesPerSecond; set => _files.MaxBytesPerSecond = value; }
    public SessionStats Stats { get; } = new(5);
    /// <summary>
    /// True until the host sends an InputState message.
    /// </summary>
    public bool InputAllowed { get; private set; } = true;
    private readonly FileTransfer _files = new();

    public DeferredClipboard ClipFiles { get; } = new();
    public bool ClipboardSyncEnabled { get; set; } = true;
    /// <summary>پوشه‌های این سمت که به میزبان عرضه شده‌اند (فایل‌منیجرِ دو‌طرفه).</summary>
    public SharedFolders MyShares { get; } = new();
    /// <summary>
    /// Created only on demand by EnsureMyFsServer and never set back to null in this class.
    /// </summary>
    private RemoteFsHandler? _myFs;                     // سرورِ فایل که به درخواست میزبان اجرا می‌شود
    /// <summary>فهرستِ اشتراک‌های سرورِ فایلِ این سمت را با MyShares هماهنگ می‌کند.</summary>
    public void RefreshMyShares()
    {
        // With no shares left, the server's list is cleared without creating a server that does
        // not yet exist.
        if (MyShares.Entries.Count == 0) { _myFs?.Shares.Clear(); return; }
        // Creates the server if needed, then rebuilds its share list from MyShares so the two
        // match.
        EnsureMyFsServer();
        _myFs!.Shares.Clear();
        foreach (var e in MyShares.Entries) _myFs.Shares.Add(e.FullPath, e.DisplayName, e.ReadOnly);
    }

    /// <summary>
    /// Called lazily. The first call opens the mux's files stream, builds a handler that replies
    /// through that stream, copies the current shares into it and starts the request loop.
    /// </summary>
    private void EnsureMyFsServer()
    {
        if (_myFs is not null) return;
        var stream = Mux.GetStream(ReverseStream.Files);
        _myFs = new RemoteFsHandler(_files, (t, p) => stream.Send(t, p));
        foreach (var e in MyShares.Entries) _myFs.Shares.Add(e.FullPath, e.DisplayName, e.ReadOnly);
        // If this runs before Start, `_cts` is null and the loop gets a token that is never
        // cancelled.
        _ = Task.Run(() => RunMyFsLoop(stream, _cts?.Token ?? CancellationToken.None));
    }

    /// <summary>
    /// Serves the peer's requests against this side's shared folders. Each request is passed to the
    /// handler, and uploaded file packets go into the same FileTransfer that the main channel uses.
    /// </summary>
    private void RunMyFsLoop(IMessageChannel stream, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = stream.Read(ct);
                if (_myFs is null) break;
                switch (type)
                {
                    case SessionMessageType.RemoteListDir: _myFs.HandleListDir(payload); break;
                    case SessionMessageType.RemoteGetFile: _myFs.HandleGetFile(payload); break;
                    case SessionMessageType.RemotePutFile: _myFs.HandlePutFile(payload); break;
                    case SessionMessageType.RemoteMkDir: _myFs.HandleMkDir(payload); break;
                    case SessionMessageType.RemoteDelete: _myFs.HandleDelete(payload); break;
                    case SessionMessageType.RemoteRename: _myFs.HandleRename(payload); break;
                    case SessionMessageType.RemoteGetFolder: _myFs.HandleGetFolder(payload); break;
                    // بسته‌های فایلِ آپلودی به این سمت را همین حلقه مصرف می‌کند
                    case SessionMessageType.FileStart: _files.OnStart(payload); break;
                    case SessionMessageType.FileChunk: _files.OnChunk(payload); break;
                    case SessionMessageType.FileEnd: _files.OnEnd(payload); break;
                    // Replies to file-manager requests have no use on this stream and are dropped.
                    case SessionMessageType.RemoteDirListing:
                    case SessionMessageType.RemoteFsError:
                    case SessionMessageType.RemoteFsOk:
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Log("SHARE", "حلقه‌ی سرویس‌دهیِ فایل متوقف شد: " + ex.Message); }
    }

    /// <summary>عرضهٔ یک پوشهٔ این سمت به میزبان (مالک آگاهانه می‌داند چه چیزی به اشتراک گذاشته می‌شود)</summary>
    public bool ShareMyFolder(string path, string? displayName = null, bool readOnly = false)
    {
        // When MyShares refuses the path, the server is left untouched and false is returned.
        if (!MyShares.Add(path, displayName, readOnly)) return false;
        EnsureMyFsServer();
        _myFs!.Shares.Add(path, displayName, readOnly);
        FileStatus?.Invoke($"📂 «{displayName ?? path}» برای طرفِ مقابل به اشتراک گذاشته شد.");
        return true;
    }

    /// <summary>
    /// Removes the entry even if the folder server was never started.
    /// </summary>
    public void UnshareMyFolder(string fullPath)
    {
        MyShares.Remove(fullPath);
        _myFs?.Shares.Remove(fullPath);
        FileStatus?.Invoke($"📂 اشتراکِ مسیر برداشته شد.");
    }

    /// <summary>
    /// Constructor for the TCP path. The key-check secret is the explicit one if given; otherwise
    /// it is the password hash, or null when the hash is empty.
    /// </summary>
    public ViewerSession(string ip, int port, string token, string passwordHash, string viewerName, string machineName, SessionSettingsPayload settings, string? authSecret = null)
    {
        _authSecret = authSecret ?? (string.IsNullOrEmpty(passwordHash) ? null : passwordHash);
        _ip = ip; _port = port; _token = token; _passwordHash = passwordHash;
        _viewerName = viewerName; _machineName = machineName; _settings = settings;
        // False selects RunTcp in Start.
        _injectedMode = false;
        // Both constructors call WireFiles exactly once, so each file-transfer handler is attached
        // a single time.
        WireFiles();
    }
    /// <summary>
    /// Constructor for an already open channel, such as a tunnel. RunInjected uses it once and
    /// never reconnects.
    /// </summary>
    public ViewerSession(IMessageChannel channel, SessionSettingsPayload settings, string viewerName, string machineName, string token = "", string passwordHash = "", string? authSecret = null, bool plain = false)
    {
        _authSecret = authSecret;
        // An injected channel is wrapped once here. The TCP path wraps each new connection in
        // RunTcp. A plain session talks to the peer's raw file-server loop.
        _channel = plain ? channel : WrapSecure(channel);
        _plain = plain;
        _settings = settings; _viewerName = viewerName; _machineName = machineName;
        // Null arguments become empty strings, so the Hello is built from empty values rather than
        // nulls.
        _ip = ""; _port = 0; _token = token ?? ""; _passwordHash = passwordHash ?? "";
        _injectedMode = true;
        WireFiles();
    }

    /// <summary>
    /// Guards the settings shared by the UI thread and the receive loop. The setter also updates
    /// Stats.RequestedFps; it reads back inside the lock it already holds, which works because the
    /// lock is re-entrant.
    /// </summary>
    private SessionSettingsPayload CurrentSettings { get { lock (_settingsLock) return _settings; } set { lock (_settingsLock) _settings = value; Stats.RequestedFps = CurrentSettings.TargetFps; } }

    /// <summary>
    /// Forwards FileTransfer events to the session's own events and to the current virtual
    /// clipboard object.
    /// </summary>
    private void WireFiles()
    {
        _files.Status += m => FileStatus?.Invoke(m);
        _files.FileReceived += p => FileReceived?.Invoke(p);
        _files.Progress += p => FileProgress?.Invoke(p);
        _files.ClipboardFilesReceived += paths =>
        {
            FileStatus?.Invoke($"📋 {paths.Length} فایلِ کلیپ‌بورد کامل رسید.");
            ClipFiles.ClearIncoming();
        };
        // `_virtualClip` is read when the event fires, so progress goes to whichever virtual
        // clipboard object is current at that moment.
        _files.ClipboardFileStarted += (name, dest, size) => _virtualClip?.OnFileStarted(name, dest, size);
        _files.ClipboardFileFinished += (dest, ok) => _virtualClip?.OnFileFinished(dest, ok);
        _files.ClipboardGroupEnded += () => _virtualClip?.OnGroupEnded();
        _files.FileExplorerFileReceived += (rid, p) => RemoteFileReceived?.Invoke(rid, p);
        // Subscribed inside the class, so RemoteFolderMkDir is never null and every
        // RemoteFolderMkDir message creates the subfolder.
        RemoteFolderMkDir += (rid, rel) => _files.CreateFolderSubdir(rid, rel);   // پیغامِ پوشهٔ فرعیِ خالی
    }

    /// <summary>
    /// `_cts` is created first because EnsureMyFsServer and StartStallWatch both read it.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        // اگر پوشه‌ای از قبل اشتراک گذاشته شده باشد، این سمت باید آمادهٔ سرویس‌دهی باشد حتی بدونِ درخواست از سمتِ میزبان
        if (!_plain) try { EnsureMyFsServer(); } catch { }
        FileTransfer.CleanupOldClipTemp();
        // The bridge is created even for a plain session, so clipboard calls find an object; it
        // only watches the clipboard once Start is called on it.
        _clipboard = new ClipboardBridge();
        _clipboard.TextCopied += text =>
        {
            if (!ClipboardSyncEnabled) return;   // کلیپ‌بوردِ همگام می‌تواند برای هر جلسه جداگانه خاموش شود
            try { _channel?.Send(SessionMessageType.ClipboardText, ClipboardPayload.Encode(text)); } catch { }
        };
        _clipboard.FilesCopied += files =>
        {
            if (!ClipboardSyncEnabled) return;
            // Announces copied files to the peer through the current channel and swallows send
            // errors.
            ClipFiles.AnnounceCopy(files, (t, p) => { try { _channel?.Send(t, p); } catch { } });
        };
        ClipFiles.Status += m => FileStatus?.Invoke(m);
        ClipFiles.OfferReceived += (reqId, files) =>      // اعلانِ سبکِ میزبان → کلیپ‌بوردِ مجازی
        {
            if (ClipboardSyncEnabled) PlaceVirtualClipboard(files);
        };
        if (!_plain) _clipboard.Start();
        StartStallWatch();
        if (_injectedMode)
        {
            // Both loops run on the thread pool, so Start returns at once; the end of a session is
            // reported through Ended.
            _ = Task.Run(() => RunInjected(_cts.Token));
        }
        else
        {
            _ = Task.Run(() => RunTcp(_cts.Token));
        }
    }

    /// <summary>Automatic quality (ramp and congestion) for new sessions; RemoteSessionWindow.AutoQualityDefault forwards here.</summary>
    public static bool AutoQualityDefault { get; set; }

    /// <summary>استراتژیِ کیفیت بسته به اینکه میزبان در شبکهٔ داخلی است یا اینترنت.</summary>
    private QualityStrategy CurrentQualityStrategy()
    {
        // An empty address (injected mode) or a host name fails TryParse and is treated as
        // internet.
        bool lan = IPAddress.TryParse(_ip, out var address) && IsPrivateAddress(address);
        var q = QualitySettings.Current.ForConnection(lan);
        if (!AutoQualityDefault)
        {
            // With auto quality off, the ramp and the congestion reduction are both turned off on
            // a copy of the strategy.
            q = q with { Ramp = false, Congestion = false };
        }
        AppLog.Log("QUALITY", "استراتژیِ کیفیت (" + (lan ? "شبکه‌ی داخلی" : "اینترنت") + "): "
            + (q.Ramp ? $"افزایشِ تدریجی از {q.StartScale}٪، هر {q.StepSeconds} ثانیه" : "کیفیتِ کامل از ابتدا")
            + (q.Congestion ? "، کاهشِ خودکار روشن" : "، کاهشِ خودکار خاموش"));
        return q;
    }

    private static bool IsPrivateAddress(IPAddress a)
    {
        if (IPAddress.IsLoopback(a)) return true;
        if (a.AddressFamily == AddressFamily.InterNetworkV6) return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal;
        var b = a.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>حالت تونلِ معکوس: کانال از قبل آماده است و تلاشِ مجددی در کار نیست.</summary>
    private void RunInjected(CancellationToken ct)
    {
        // Used when the session ends with no exception and no rejection.
        string finalReason = "جلسه پایان یافت.";
        try
        {
            Connecting?.Invoke(false);
            StatusChanged?.Invoke("متصل شد");
            // The injected path sends the stored password hash as is; the challenge marker is used
            // only by RunTcp.
            var hello = new HelloPayload(_token, _passwordHash, _viewerName, _machineName, CurrentSettings) { Quality = CurrentQualityStrategy() };
            _channel!.Send(SessionMessageType.Hello, hello.Encode());
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = _channel.Read(ct);
                // HandleMessage returns true only for EndSession, which ends this loop.
                if (HandleMessage(type, payload)) { break; }
            }
            if (_rejected) finalReason = _byeReason ?? "میزبان اتصال را قطع کرد.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { finalReason = "ارتباط قطع شد (" + ex.Message + ")"; StatusChanged?.Invoke($"قطع شد ({ex.Message})"); }
        StatusChanged?.Invoke(_rejected ? "اتصال پایان یافت" : "جلسه پایان یافت");
        // Called on every exit path, so Ended is raised once unless the session is being disposed.
        FireEnded(finalReason);
    }

    /// <summary>برنامهٔ سمت کاربر (مسیر مستقیم TCP): تا ۱۰ بار تلاش مجدد با وقفهٔ کوتاه اگر ارتباط قطع شد.</summary>
    private async Task RunTcp(CancellationToken ct)
    {
        // The counter is reset once a connection sends its Hello, so only ten failures in a row
        // end the session. A host that drops an established connection ten times takes the count
        // from 0 to 1 each time and never reaches the limit.
        int reconnects = 0;
        const int maxReconnects = 10;
        string finalReason = "جلسه پایان یافت.";
        while (!ct.IsCancellationRequested && !_rejected)
        {
            IMessageChannel? channel = null;
            try
            {
                // Reset for each connection so the status and the stall watch wait for that
                // connection's first picture.
                _firstFrameSeen = false;
                Connecting?.Invoke(true);
                StatusChanged?.Invoke($"در حال اتصال به {_ip}:{_port} ...");
                var tcp = new TcpClient();
                await tcp.ConnectAsync(_ip, _port, ct);
                // The local copy is kept so `finally` can dispose this exact channel even after
                // `_channel` has been cleared.
                channel = WrapSecure(new TcpChannel(tcp));
                _channel = channel;
                // Example: token empty, hash non-empty and legacy not chosen, so the marker is
                // sent and the host is expected to send a Challenge. After a legacy fallback the
                // hash itself is sent.
                _directChallengeSent = string.IsNullOrEmpty(_token) && !string.IsNullOrEmpty(_passwordHash) && !_legacyDirect;
                _gotDirectChallenge = false;
                string credential = _directChallengeSent ? PasswordHasher.DirectChallengeMarker : _passwordHash;
                var hello = new HelloPayload(_token, credential, _viewerName, _machineName, CurrentSettings) { Quality = CurrentQualityStrategy() };   // استراتژیِ کیفیت بسته به شبکهٔ داخلی/اینترنت
                _channel.Send(SessionMessageType.Hello, hello.Encode());
                // With neither token nor password, the host has to approve the viewer, so the
                // status says the session is waiting.
                bool direct = string.IsNullOrEmpty(_token) && string.IsNullOrEmpty(_passwordHash);
                StatusChanged?.Invoke(direct ? "در انتظارِ تأییدِ میزبان ... (تا ۴۵ ثانیه)" : "متصل شد");
                AwaitingFirstFrame?.Invoke(direct);
                reconnects = 0;   // اتصال برقرار شد
                while (!ct.IsCancellationRequested)
                {
                    var (type, payload) = _channel.Read(ct);
                    // A legacy fallback also returns true, but `_rejected` stays false, so the
                    // outer loop reconnects after the delay and sends the hash.
                    if (HandleMessage(type, payload)) break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                finalReason = "ارتباط قطع شد (" + ex.Message + ")";
                reconnects++;
                StatusChanged?.Invoke($"قطع شد ({ex.Message}) — تلاش مجدد {reconnects}/{maxReconnects} ...");
            }
            finally
            {
                // Between connections nothing can be sent; Send and the mux adapter drop messages
                // until the next connection is published.
                _channel = null;
                try { channel?.Dispose(); } catch { }
            }
            if (_rejected)
            {
                finalReason = _byeReason ?? "میزبان اتصال را قطع کرد.";
                break;
            }
            // Only connection attempts that fail with exceptions count toward this limit.
            if (reconnects >= maxReconnects)
            {
                finalReason = "ارتباط با میزبان برقرار نشد (تلاش‌ها ناموفق بود).";
                break;
            }
            if (ct.IsCancellationRequested) break;
            // Waits 1.5 s between attempts; a cancellation during the wait ends the loop.
            try { await Task.Delay(1500, ct); } catch { break; }
        }
        Connecting?.Invoke(false);
        StatusChanged?.Invoke(_rejected ? "اتصال پایان یافت" : "جلسه پایان یافت");
        FireEnded(finalReason);
    }

    /// <summary>اگر برای یک پیام استثنا بیاید جلسه بسته نمی‌شود و فقط آن پیام نادیده گرفته می‌شود (خرابی یک فریم ≠ خرابی جلسه).</summary>
    private bool HandleMessage(SessionMessageType type, byte[] payload)
    {
        MarkAlive();
        try { return HandleMessageCore(type, payload); }
        catch (Exception ex)
        {
            AppLog.Log("VIEWER", $"⚠ پیامِ خراب رد شد (نوع={type}، {payload?.Length ?? 0} بایت): {AppLog.Ex(ex)}");
            // برای فریمِ خراب، کی‌فریمِ تازه از میزبان خواسته می‌شود.
            if (type is SessionMessageType.ScreenFrame or SessionMessageType.H264Frame or SessionMessageType.ScreenDelta)
            {
                // Sent without throttling, unlike RequestKeyframeThrottled.
                try { _channel?.Send(SessionMessageType.RequestKeyframe, Array.Empty<byte>()); } catch { }
            }
            return false;
        }
    }

    /// <summary>
    /// Returns true only for EndSession. Every other type returns false; unknown types are ignored.
    /// </summary>
    private bool HandleMessageCore(SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case SessionMessageType.Challenge:
                // Recorded so that a later EndSession is treated as a real refusal and not as a
                // host without challenge support.
                _gotDirectChallenge = true;
                string nonce = System.Text.Encoding.ASCII.GetString(payload);
                // The nonce arrives as ASCII text. The proof is computed from the stored password
                // hash and that nonce, so the hash itself does not cross the wire on this path.
                string proof = PasswordHasher.FormatProof(nonce, PasswordHasher.ComputeProof(_passwordHash, nonce, PasswordHasher.DirectId, PasswordHasher.DirectId));
                _channel?.Send(SessionMessageType.ChallengeResponse, System.Text.Encoding.ASCII.GetBytes(proof));
                break;
            case SessionMessageType.EndSession:
                // از میزبانِ قدیمی cr2 رد شده → یک بار با روشِ قدیمی تلاش (میزبان به‌روز جلوی replay را می‌گیرد)
                // Only with the user's insecure compatibility setting on: the old way sends the
                // reusable hash itself.
                if (_directChallengeSent && !_gotDirectChallenge && !_legacyDirect && SecureChannel.AllowInsecureCompat)
                {
                    _legacyDirect = true;
                    AppLog.Log("SECURE", "⚠ میزبان نسخه‌ی قدیمی است و چالش-پاسخ ندارد — یک بار با روشِ قدیمیِ رمز تلاش می‌شود. برای امنیتِ کامل، برنامه‌ی میزبان را به‌روز کنید.");
                    // Returning true closes this connection without setting `_rejected`, so RunTcp
                    // tries again, this time with the hash.
                    return true;
                }
                _rejected = true;
                // The host's own reason becomes the final reason that RunTcp and RunInjected pass
                // to Ended.
                _byeReason = ByePayload.Decode(payload);
                Rejected?.Invoke(_byeReason);
                return true;
            // Pictures are decoded to WPF bitmaps in their own method, so this one runs without WPF.
            case SessionMessageType.ScreenFrame:
            case SessionMessageType.ScreenDelta:
            case SessionMessageType.H264Frame:
            case SessionMessageType.CursorShape:
                HandlePicture(type, payload);
                break;
            case SessionMessageType.ScreenInfo:
                // Width and height are big-endian 32-bit integers at offsets 0 and 4. A payload
                // shorter than 8 bytes throws, and HandleMessage logs it and skips the message.
                int screenWidth = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(payload);
                int screenHeight = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(4));
                ScreenInfoReceived?.Invoke(screenWidth, screenHeight);
                break;
            case SessionMessageType.MonitorList:
                MonitorsReceived?.Invoke(MonitorListPayload.Decode(payload));
                break;
            case SessionMessageType.SessionList:

                var sessions = SessionListPayload.Decode(payload);
                // A list with one session or none is dropped. With no subscriber yet, the list is
                // stored for TakePendingSessionList and replaces any list stored earlier.
                if (sessions.Count > 1)
                {
                    if (SessionListReceived is null) _pendingSessionList = sessions;   // پنجره هنوز وصل نشده
                    else SessionListReceived.Invoke(sessions);
                }
                break;
            case SessionMessageType.ClipboardText:
                var clip = ClipboardPayload.Decode(payload);
                // The local clipboard is set only when sync is on, but the event is raised either
                // way.
                if (ClipboardSyncEnabled) _clipboard?.SetText(clip);
                ClipboardReceived?.Invoke(clip);
                break;
            case SessionMessageType.CursorPos:
                var (cx, cy, cVisible) = CursorPosPayload.Decode(payload);
                CursorMoved?.Invoke(cx, cy, cVisible);
                break;
            // پیام‌های ارتقا — کنترلرِ ارتقا (که در همین نشست زنده است) تحویل می‌گیرد.
            case SessionMessageType.UpgradeOffer:
            case SessionMessageType.UpgradeAccept:
            case SessionMessageType.UpgradeProbe:
                UpgradeMessage?.Invoke(type, payload);
                break;
            case SessionMessageType.ReverseMuxData:
                // Incoming mux data is split out to the reverse streams: the shared screen and the
                // folder server.
                Mux.Deliver(payload);
                break;
            case SessionMessageType.ReverseScreenResponse:
                {
                    // An empty payload or a zero byte means the peer declined, and sharing stops
                    // on this side.
                    bool wanted = payload.Length > 0 && payload[0] != 0;
                    if (!wanted) StopSharing();
                    ShareScreenResponded?.Invoke(wanted);
                    break;
                }
            case SessionMessageType.InputState:
                // An empty payload counts as input not allowed.
                bool allowed = payload.Length != 0 && payload[0] != 0;
                InputAllowed = allowed;
                InputPermissionChanged?.Invoke(allowed);
                break;
            case SessionMessageType.HostPrivilege:
                if (payload.Length >= 1) HostPrivilegeReceived?.Invoke(payload[0]);
                break;
            case SessionMessageType.PrivacyState:
                // Byte 0 and byte 1 are two flags, and the rest is UTF-8 text. For example, [1, 0,
                // 'A'] gives (true, false, "A"); payloads shorter than 2 bytes are ignored.
                if (payload.Length >= 2) PrivacyStateReceived?.Invoke(payload[0] != 0, payload[1] != 0, System.Text.Encoding.UTF8.GetString(payload, 2, payload.Length - 2));
                break;
            case SessionMessageType.ChatMessage:
                ChatReceived?.Invoke(ChatPayload.Decode(payload));
                break;
            case SessionMessageType.FileStart:
                // File packets on the main channel feed the same FileTransfer as packets arriving
                // through the folder-server loop.
                _files.OnStart(payload);
                break;
            case SessionMessageType.FileChunk:
                _files.OnChunk(payload);
                break;
            case SessionMessageType.FileEnd:
                _files.OnEnd(payload);
                break;
            case SessionMessageType.ClipboardOffer:
                {
                    var (reqId, files) = ClipboardOfferPayload.Decode(payload);
                    ClipFiles.OnOfferReceived(reqId, files);
                    break;
                }
            case SessionMessageType.ClipboardRequest:
                // The peer asks for files this side announced; ClipFiles answers through
                // FileTransfer on the current channel.
                ClipFiles.OnRequestReceived(ClipboardRequestPayload.Decode(payload), _files, (t, p) => { try { _channel?.Send(t, p); } catch { } });
                break;
            case SessionMessageType.ClipboardFilesStart:
                _files.OnClipboardFilesStart(payload);
                break;
            case SessionMessageType.ClipboardFilesEnd:
                _files.OnClipboardFilesEnd(payload);
                break;
            case SessionMessageType.RemoteDirListing:
                {
                    var (reqId, path, items) = RemoteDirListingPayload.Decode(payload);
                    RemoteDirListing?.Invoke(reqId, path, items);
                    break;
                }
            case SessionMessageType.RemoteFsError:
                {
                    var (reqId, message) = RemoteFsErrorPayload.Decode(payload);
                    RemoteFsError?.Invoke(reqId, message);
                    break;
                }
            case SessionMessageType.RemoteFsOk:
                {
                    var reqId = RemoteFsOkPayload.Decode(payload);
                    RemoteFsOk?.Invoke(reqId);
                    break;
                }
            case SessionMessageType.RemoteFolderStart:
                {
                    var (reqId, baseName, totalFiles, totalBytes) = RemoteFolderStartPayload.Decode(payload);
                    RemoteFolderStarted?.Invoke(reqId, baseName, totalFiles, totalBytes);
                    break;
                }
            case SessionMessageType.RemoteFolderMkDir:
                {
                    var (reqId, rel) = RemoteFolderMkDirPayload.Decode(payload);
                    // This event also has the internal WireFiles handler, which creates the
                    // subfolder locally.
                    RemoteFolderMkDir?.Invoke(reqId, rel);
                    break;
                }
            case SessionMessageType.RemoteFolderEnd:
                {
                    var reqId = RemoteFolderEndPayload.Decode(payload);
                    RemoteFolderEnded?.Invoke(reqId);
                    break;
                }
            case SessionMessageType.Pong:
                // اندازه‌گیری تأخیر شبکه از روی رفت‌وبرگشتِ پینگ
                if (_pingSentTick != 0)
                {
                    // The round trip is the receive tick minus the send tick. For example, a ping
                    // at 100000 answered at 100045 gives 45 ms; the mark is then cleared, so a
                    // duplicate Pong is ignored.
                    Stats.NoteRtt((int)(Environment.TickCount64 - _pingSentTick));
                    _pingSentTick = 0;
                }
                break;
            case SessionMessageType.TunnelAck:
            case SessionMessageType.TunnelData:
            case SessionMessageType.TunnelClose:
                {
                    // Tunnel messages are handled without blocking the read loop. Faults are only
                    // logged.
                    Forwarder.HandleMessageAsync(type, payload).ContinueWith(
                        task => AppLog.Log("TUNNEL", $"⚠ پردازشِ {type} شکست خورد: {AppLog.Ex(task.Exception)}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                    break;
                }
            case SessionMessageType.ServiceList:
                ServicesReceived?.Invoke(ServiceListPayload.Decode(payload));
                break;
        }
        return false;
    }

    private void HandlePicture(SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case SessionMessageType.ScreenFrame:
                // A full frame marks the connection as up before it is decoded, unlike H.264,
                // which waits for a successful decode.
                if (!_firstFrameSeen) { _firstFrameSeen = true; Connecting?.Invoke(false); StatusChanged?.Invoke("متصل شد"); }
                var (sw, sh, raw) = ScreenFramePayload.Decode(payload);
                // Only the Zstd setting selects Zstd; any other setting, H.264 included, decodes
                // full frames as Deflate.
                var codec = CurrentSettings.Codec == FrameCodec.Zstd ? FrameCodec.Zstd : FrameCodec.Deflate;
                EnsureDecoder(codec);
                // Full frames always pass true as the keyframe flag, and they are counted as
                // keyframes below.
                var bmp = _decoder!.Decode(raw, true, sw, sh);
                if (bmp is not null) FrameReceived?.Invoke(bmp);
                CountFrame(payload.Length, true);
                break;
            case SessionMessageType.ScreenDelta:
                {
                    var (dw, dh, deltaRaw) = ScreenDeltaPayload.Decode(payload);
                    EnsureDecoder(FrameCodec.Zstd); // دلتا همیشه با Zstd می‌رسد
                    var dbmp = _decoder!.Decode(deltaRaw, false, dw, dh);
                    // A delta that cannot be applied is not counted; a keyframe is requested at
                    // once so the picture can be rebuilt.
                    if (dbmp is not null) { FrameReceived?.Invoke(dbmp); CountFrame(payload.Length, false); }
                    else { try { _channel?.Send(SessionMessageType.RequestKeyframe, Array.Empty<byte>()); } catch { } }   // بازنشانی فوری
                    break;
                }
            case SessionMessageType.H264Frame:
                var (hw, hh, isKey, annexB) = H264FramePayload.Decode(payload);
                EnsureDecoder(FrameCodec.H264);
                // A decoder that throws (no Media Foundation, refused type) counts as a failed decode.
                BitmapSource? hbmp;
                try { hbmp = _decoder!.Decode(annexB, isKey, hw, hh); }
                catch (Exception ex) { if (_decodeFailures == 0) AppLog.Log("VIEWER", $"⚠ H.264: {AppLog.Ex(ex)}"); hbmp = null; }
                if (hbmp is not null)
                {
                    if (!_firstFrameSeen) { _firstFrameSeen = true; Connecting?.Invoke(false); StatusChanged?.Invoke("متصل شد"); }
                    // A successful decode resets the run of failures, so the 1, 10 and 50 logging
                    // points start over.
                    _decodeFailures = 0;
                    FrameReceived?.Invoke(hbmp);
                }
                else
                {
                    NoteDecodeFailure(isKey, annexB.Length);
                    // فریمی که رمزگشایی نشد: کی‌فریمِ تازه با محدودیتِ نرخ خواسته می‌شود.
                    RequestKeyframeThrottled();
                }
                // Counted whether or not it decoded, so the statistics show what arrived, not what
                // was shown.
                CountFrame(payload.Length, isKey);
                break;
            case SessionMessageType.CursorShape:
                // Hotspot x and y are kept; the two other decoded values are discarded.
                var (cHx, cHy, _, _, pngBytes) = CursorShapePayload.Decode(payload);
                if (pngBytes.Length > 0)
                {
                    try
                    {
                        var ci = new BitmapImage();
                        ci.BeginInit();
                        // OnLoad reads the whole stream during EndInit, and Freeze lets the bitmap
                        // be used from the UI thread even though it was built on the receive
                        // thread.
                        ci.CacheOption = BitmapCacheOption.OnLoad;
                        ci.StreamSource = new MemoryStream(pngBytes.ToArray());
                        ci.EndInit(); ci.Freeze();
                        CursorShapeReceived?.Invoke(ci, cHx, cHy);
                    }
                    catch { /* شکلِ بد */ }
                }
                break;
        }
    }

    /// <summary>پینگ برای اندازه‌گیریِ زمانِ رفت‌وبرگشت (RTT).</summary>
    public void SendPing()
    {
        // Only one ping is in flight at a time. A send that throws clears the mark, and one left
        // unanswered for 2 s counts as lost (a dropped packet or a reconnect), so pings keep going.
        if (_pingSentTick != 0 && Environment.TickCount64 - _pingSentTick < 2000) return;   // pong هنوز نرسیده
        // The mark is set before sending; if the send throws it is cleared so the next call can
        // try again. For example, a ping sent at 10000 blocks calls until 12000, and after that a
        // new one goes out even without a Pong.
        _pingSentTick = Environment.TickCount64;
        try { Send(SessionMessageType.Ping, Array.Empty<byte>()); } catch { _pingSentTick = 0; }
    }

    /// <summary>درخواستِ فهرستِ سرویس‌های میزبان.</summary>
    public void QueryServices() => Send(SessionMessageType.ServiceListRequest, Array.Empty<byte>());

    /// <summary>
    /// Counts H.264 failures since the last successful decode.
    /// </summary>
    private int _decodeFailures;
    /// <summary>
    /// Makes sure the undecodable-video message is raised at most once per session.
    /// </summary>
    private bool _undecodableReported;

    /// <summary>
    /// رمزگشایی شکست خورد.
    /// </summary>
    /// <param name="wasKeyframe">آیا فریمِ ناموفق کی‌فریم بود</param>
    private void NoteDecodeFailure(bool wasKeyframe, int bytes)
    {
        _decodeFailures++;
        if (_decodeFailures is 1 or 10 or 50)   // فقط چند بار ثبت کن
            AppLog.Log("VIEWER", $"⚠ رمزگشاییِ فریم ناموفق (کی‌فریم={wasKeyframe}، {bytes} بایت) — شمارش: {_decodeFailures}.");
        if (_firstFrameSeen || _undecodableReported || _decodeFailures < 15) return;
        _undecodableReported = true;
        AppLog.Log("VIEWER", "⛔ هیچ فریمی از این میزبان رمزگشایی نشد — تصویر نمایش داده نمی‌شود. میزبان احتمالاً ویندوزِ قدیمی دارد و باید به آخرین نسخه‌ی PeldeNor به‌روز شود.");
        try { VideoUndecodable?.Invoke("ارتباط برقرار است و ورودیِ ماوس و کیبورد کار می‌کند، ولی تصویرِ میزبان قابلِ رمزگشایی نیست. معمولاً روی ویندوزِ ۷ و ۸٫۱ پیش می‌آید؛ PeldeNor ِ سیستمِ مقابل را به آخرین نسخه به‌روز کنید."); } catch { }
    }

    private long _lastKeyframeRequestTick;
    /// <summary>درخواست کی‌فریم — حداکثر یک بار در ثانیه.</summary>
    private void RequestKeyframeThrottled()
    {
        long now = Environment.TickCount64;
        if (now - _lastKeyframeRequestTick < 1000) return;
        _lastKeyframeRequestTick = now;
        try { _channel?.Send(SessionMessageType.RequestKeyframe, Array.Empty<byte>()); } catch { /* قطع ارتباط — حلقه اصلی مدیریت می‌کند */ }
    }
    private IVideoDecoder? _decoder;

    /// <summary>رمزگشا را هنگامِ تغییرِ codec عوض می‌کند.</summary>
    private void EnsureDecoder(FrameCodec codec)
    {
        if (_decoder is not null && _decoder.Codec == codec) return;
        var old = _decoder?.Codec;
        try { _decoder?.Dispose(); } catch { }
        _decoder = VideoCodecFactory.CreateDecoder(codec);
        if (old is null) AppLog.Log("VIEWER", $"✓ رمزگشا فعال شد: {codec}");
        else AppLog.Log("VIEWER", $"↻ تعویضِ رمزگشا: {old} → {codec}");
        _rxFrameCount = 0; _rxByteCount = 0; _rxKeyframeCount = 0; _rxStatsTick = Environment.TickCount64;
    }

    private long _rxFrameCount, _rxByteCount, _rxKeyframeCount, _rxStatsTick;

    /// <summary>هر ~۵ ثانیه آمارِ دریافت را در لاگ ثبت می‌کند.</summary>
    private void CountFrame(int size, bool isKeyframe)
    {
        Stats.AddFrame(size, isKeyframe);
        _rxFrameCount++;
        _rxByteCount += size;
        // Keyframes are counted only for H.264 and Zstd, the codecs whose frames are not all full
        // frames.
        if (isKeyframe && (_decoder?.Codec == FrameCodec.H264 || _decoder?.Codec == FrameCodec.Zstd)) _rxKeyframeCount++;
        long now = Environment.TickCount64;
        if (_rxStatsTick == 0) _rxStatsTick = now;
        if (now - _rxStatsTick >= 5000)
        {
            double sec = (now - _rxStatsTick) / 1000.0;
            double fps = _rxFrameCount / sec;
            double kbps = _rxByteCount * 8.0 / 1000.0 / sec;
            double avgKb = _rxFrameCount > 0 ? _rxByteCount / 1024.0 / _rxFrameCount : 0;
            string detail = (_decoder?.Codec == FrameCodec.H264 || _decoder?.Codec == FrameCodec.Zstd) ? $"، کی‌فریم={_rxKeyframeCount}" : "";
            AppLog.Log("VIEWER", $"📊 {_decoder?.Codec}: {fps:F1} fps، {kbps:F0} kbps، میانگین فریم={avgKb:F1} KB{detail}");
            _rxFrameCount = 0; _rxByteCount = 0; _rxKeyframeCount = 0; _rxStatsTick = now;
        }
    }

    /// <summary>تنظیمات زنده به میزبان فرستاده می‌شود.</summary>
    public void UpdateSettings(SessionSettingsPayload settings)
    {
        // Stored before sending, so the next full frame is decoded with the codec chosen here.
        CurrentSettings = settings;
        Stats.RequestedFps = settings.TargetFps;
        Send(SessionMessageType.UpdateSettings, settings.EncodeUpdate());
    }

    // ورودی‌ها در یک رشتهٔ پس‌زمینه فرستاده می‌شوند تا رشتهٔ UI فریز نشود؛
    // از حرکت‌های ماوس فقط آخرین موقعیت نگه داشته می‌شود.

    private void EnsureInputThread()
    {
        if (_inputThread is not null) return;
        lock (_inputGate)
        {
            if (_inputThread is not null) return;
            _inputThread = new Thread(InputSendLoop) { IsBackground = true, Name = "PeldeNor-InputSend" };
            _inputThread.Start();
        }
    }

    /// <summary>یک رشتهٔ پس‌زمینه پشت سر هم می‌فرستد؛ شکستِ ارسال هرگز UI را نمی‌اندازد.</summary>
    private void InputSendLoop()
    {
        while (!_inputStop)
        {
            _inputSignal.WaitOne(250);
            while (!_inputStop)
            {
                (SessionMessageType type, byte[] payload) item;
                lock (_inputGate)
                {
                    if (_inputQueue.Count > 0) { item = _inputQueue.Dequeue(); }
                    else if (_pendingMove.has)
                    {
                        item = (SessionMessageType.MouseMove, new MouseMoveData(_pendingMove.x, _pendingMove.y).Encode());
                        _pendingMove = default;
                    }
                    else break;
                }
                // Send swallows channel errors, so a failed send never ends this thread.
                Send(item.type, item.payload);
            }
        }
    }

    /// <summary>
    /// Any pending move is flushed to the queue first. For example, with a move to (10, 20)
    /// pending, a button press queues the move and then the button, so the click lands where the
    /// pointer was.
    /// </summary>
    private void EnqueueInput(SessionMessageType type, byte[] payload)
    {
        EnsureInputThread();
        lock (_inputGate)
        {
            // حرکتِ معلق پیش از هر دکمه/کلید/اسکرول فرستاده می‌شود تا ترتیب حفظ شود
            if (_pendingMove.has) { _inputQueue.Enqueue((SessionMessageType.MouseMove, new MouseMoveData(_pendingMove.x, _pendingMove.y).Encode())); _pendingMove = default; }
            _inputQueue.Enqueue((type, payload));
        }
        _inputSignal.Set();
    }

    /// <summary>جابه‌جایی نشانگر فقط آخرین موقعیت نگه‌داری و ارسال می‌شود.</summary>
    public void SendMouseMove(float x, float y)
    {
        EnsureInputThread();
        lock (_inputGate) { _pendingMove = (true, x, y); }
        _inputSignal.Set();
    }
    public void SendMouseButton(MouseButtonKind b, bool down, float x, float y) => EnqueueInput(SessionMessageType.MouseButton, new MouseButtonData(b, down, x, y).Encode());
    public void SendMouseWheel(int delta, float x, float y) => EnqueueInput(SessionMessageType.MouseWheel, new MouseWheelData(delta, x, y).Encode());
    public void SendKey(int virtualKey, bool down)
    {
        // Tracks which keys this viewer has sent as down; a repeated key-down adds nothing,
        // because this is a set.
        lock (_heldKeys) { if (down) _heldKeys.Add(virtualKey); else _heldKeys.Remove(virtualKey); }
        EnqueueInput(SessionMessageType.KeyEvent, new KeyEventData(virtualKey, down).Encode());
    }
    public void ReleaseHeldKeys(IEnumerable<int> candidates)
    {
        // هر آنچه این نما فرستاده و هنوز «پایین» مانده — وگرنه میزبان روی کلیدِ نگه‌داشته گیر می‌کند.
        List<int> stuck;
        // The matching keys are copied under the lock first, because SendKey removes entries from
        // the same set.
        lock (_heldKeys) stuck = candidates.Where(_heldKeys.Contains).ToList();
        foreach (var v in stuck) { try { SendKey(v, false); } catch { } }
    }
    public void SendText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        EnqueueInput(SessionMessageType.TextInput, new TextInputData(text).Encode());
    }
    /// <summary>
    /// Sent directly, bypassing both ClipboardSyncEnabled and the input queue.
    /// </summary>
    public void SendClipboard(string text) => Send(SessionMessageType.ClipboardText, ClipboardPayload.Encode(text));
    /// <summary>Puts files on the local clipboard through the session's own bridge, so they are not offered back.</summary>
    public void SetClipboardFiles(string[] paths) => _clipboard?.SetFiles(paths);
    public void SendChat(string text) => Send(SessionMessageType.ChatMessage, ChatPayload.Encode(text));
    public void SendSas() => Send(SessionMessageType.SendSas, Array.Empty<byte>());

    /// <summary>ارسال فایل از طرف بیننده به میزبان.</summary>
    public void SendFile(string path) => _files.SendFile(path, Send, tag: null);

    // ===== فایل‌منیجرِ تک‌پنجره (سمت بیننده) =====
    private static int _nextReqId;
    public static int NextRequestId() => Interlocked.Increment(ref _nextReqId);
    public int RequestRemoteListDir(string path) { var id = NextRequestId(); Send(SessionMessageType.RemoteListDir, RemoteListDirPayload.Encode(id, path)); return id; }

    /// <summary>
    /// The destination is registered before the request goes out, so the incoming file can be
    /// placed and reported under the same id.
    /// </summary>
    public int RequestRemoteGetFile(string sourcePath, string destinationLocalDir)
    {
        var id = NextRequestId();
        _files.RegisterFileExplorerDestination(id, destinationLocalDir);
        var baseName = Path.GetFileName(sourcePath);
        Send(SessionMessageType.RemoteGetFile, RemoteGetFilePayload.Encode(id, sourcePath, baseName));
        return id;
    }

    /// <summary>
    /// The PutFile request goes before the data so the receiver has the folder recorded for the id.
    /// For example, id 7, folder D:\in and file a.txt give the tag "FEput7|D:\in|a.txt".
    /// </summary>
    public int RequestRemotePutFile(string localPath, string remoteDir)
    {
        var id = NextRequestId();
        var fileName = Path.GetFileName(localPath);
        var tag = $"FEput{id}|{remoteDir}|{fileName}";
        Send(SessionMessageType.RemotePutFile, RemotePutFilePayload.Encode(id, remoteDir));
        _files.SendFile(localPath, Send, tag: tag);
        return id;
    }

    public int RequestRemoteMkDir(string path) { var id = NextRequestId(); Send(SessionMessageType.RemoteMkDir, RemoteMkDirPayload.Encode(id, path)); return id; }
    public int RequestRemoteDelete(string path) { var id = NextRequestId(); Send(SessionMessageType.RemoteDelete, RemoteDeletePayload.Encode(id, path)); return id; }
    public int RequestRemoteRename(string path, string newName) { var id = NextRequestId(); Send(SessionMessageType.RemoteRename, RemoteRenamePayload.Encode(id, path, newName)); return id; }

    /// <param name="destinationLocalDir">پوشهٔ مقصد در سمت بیننده</param>
    public int RequestRemoteGetFolder(string sourcePath, string destinationLocalDir)
    {
        // The local root is registered first so the folder's messages, which carry this id, land
        // under it.
        var id = NextRequestId();
        _files.RegisterFolderRoot(id, destinationLocalDir);
        Send(SessionMessageType.RemoteGetFolder, RemoteGetFolderPayload.Encode(id, sourcePath));
        return id;
    }

    /// <summary>آپلود پوشه به میزبان: پوشه‌ای با همان نام زیرِ مسیرِ مقصد ساخته می‌شود، سپس پوشه‌های فرعی و بعد فایل‌ها با تگِ مسیرِ مقصد فرستاده می‌شوند.</summary>
    /// <param name="localSourceDir">پوشهٔ محلی انتخابی</param>
    public int RequestRemotePutFolder(string localSourceDir, string remoteDestParent)
    {
        var id = NextRequestId();
        _ = Task.Run(() =>
        {
            try
            {
                var rootInfo = new DirectoryInfo(localSourceDir);
                var localFolderPath = rootInfo.FullName;
                var remoteFolderName = rootInfo.Name;
                var remoteFolderPath = Path.Combine(remoteDestParent, remoteFolderName);
                var mkDirReq = NextRequestId();
                // The top folder, each subfolder and each file get their own request ids.
                Send(SessionMessageType.RemoteMkDir, RemoteMkDirPayload.Encode(mkDirReq, remoteFolderPath));
                var dirList = new List<string>();       // نسبت به پوشهٔ ریشه
                var fileList = new List<FileInfo>();
                long totalBytes = 0;
                CollectRecursive(rootInfo, "", dirList, fileList, ref totalBytes);
                foreach (var relDir in dirList)
                {
                    var remoteChildPath = Path.Combine(remoteFolderPath, relDir);
                    var r = NextRequestId();
                    Send(SessionMessageType.RemoteMkDir, RemoteMkDirPayload.Encode(r, remoteChildPath));
                }
                foreach (var fi in fileList)
                {
                    var fullSrc = fi.FullName;
                    // Example: the source is C:\src and the file is C:\src\a\b.txt. The relative
                    // path a\b.txt gives the directory a, so the file goes under
                    // remoteFolderPath\a; a file at the top gives an empty string and goes
                    // directly in remoteFolderPath.
                    var relDir = Path.GetDirectoryName(Path.GetRelativePath(localFolderPath, fullSrc)) ?? "";
                    var remoteParent = string.IsNullOrEmpty(relDir) ? remoteFolderPath : Path.Combine(remoteFolderPath, relDir);
                    var name = Path.GetFileName(fullSrc);
                    // The receiver places an FEput file only in a folder a PutFile request recorded,
                    // once per id, so each file gets its own request.
                    var putId = NextRequestId();
                    Send(SessionMessageType.RemotePutFile, RemotePutFilePayload.Encode(putId, remoteParent));
                    var tag = $"FEput{putId}|{remoteParent}|{name}";
                    _files.SendFile(fullSrc, Send, tag: tag);
                }
            }
            // The caller holds the id: a failure is reported under it.
            catch (Exception ex) { RemoteFsError?.Invoke(id, "ارسالِ پوشه ناموفق بود: " + ex.Message); }
        });
        return id;
    }

    /// <summary>
    /// Walks the tree depth-first, recording each folder before descending into it, with paths
    /// relative to the root. A file or folder that throws is skipped and the rest of the walk goes
    /// on.
    /// </summary>
    private static void CollectRecursive(DirectoryInfo dir, string relBase, List<string> dirs, List<FileInfo> files, ref long total)
    {
        try
        {
            foreach (var f in dir.EnumerateFiles()) { try { files.Add(f); total += f.Length; } catch { } }
            foreach (var d in dir.EnumerateDirectories())
            {
                try { var rel = string.IsNullOrEmpty(relBase) ? d.Name : Path.Combine(relBase, d.Name); dirs.Add(rel); CollectRecursive(d, rel, dirs, files, ref total); } catch { }
            }
        }
        catch { }
    }

    // ===== کلیپ‌بورد مجازی: فایل‌ها فقط در لحظهٔ چسباندن از میزبان آورده می‌شوند =====
    private VirtualFileDataObject? _virtualClip;
    /// <summary>
    /// Virtual clipboard objects that have been replaced are kept here until Dispose fails their
    /// pending files and removes their temporary folders.
    /// </summary>
    private readonly List<VirtualFileDataObject> _oldVirtuals = new();

    /// <summary>
    /// Recursively deletes each temporary directory the object reports; any error is ignored.
    /// </summary>
    internal static void CleanupTemp(VirtualFileDataObject obj)
    {
        foreach (var dir in obj.TempDirectories())
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }
    }
    /// <summary>
    /// An empty offer, or no clipboard bridge, leaves the clipboard unchanged. Otherwise a new
    /// object goes on the clipboard, fetches the files through RequestClipboardFiles, and the
    /// previous object is kept for cleanup.
    /// </summary>
    private void PlaceVirtualClipboard(IReadOnlyList<(string Rel, long Length)> files)
    {
        if (files.Count == 0 || _clipboard is null) return;
        var old = _virtualClip;
        var obj = new VirtualFileDataObject(files, RequestClipboardFiles, m => FileStatus?.Invoke(m));
        _virtualClip = obj;
        try { _clipboard.SetVirtualFiles(obj); } catch { }
        if (old is not null) { lock (_oldVirtuals) _oldVirtuals.Add(old); }
    }

    /// <summary>هنگامِ چسباندن، فایل‌های اعلام‌شدهٔ کلیپ‌بورد از میزبان درخواست می‌شوند.</summary>
    /// <returns>اگر درخواست فرستاده شد true</returns>
    public bool RequestClipboardFiles() => ClipFiles.RequestPendingFiles((t, p) => Send(t, p));

    /// <summary>
    /// Guards `_inputQueue`, `_pendingMove` and the creation of the input thread.
    /// </summary>
    private readonly object _inputGate = new();
    private readonly Queue<(SessionMessageType type, byte[] payload)> _inputQueue = new();
    private readonly AutoResetEvent _inputSignal = new(false);
    /// <summary>
    /// Locked on itself; SendKey and ReleaseHeldKeys both use it.
    /// </summary>
    private readonly HashSet<int> _heldKeys = new();
    private (bool has, float x, float y) _pendingMove;
    private Thread? _inputThread;
    private volatile bool _inputStop;

    /// <summary>
    /// ارسال ایمن: خطا هرگز جلسه را نمی‌اندازد؛ نبودِ کانال و شکستِ ارسال در مسیرِ تونل ثبت می‌شود.
    /// </summary>
    private long _lastSendFailLog;
    /// <summary>
    /// Takes one snapshot of `_channel`, so RunTcp clearing the field cannot change it between the
    /// check and the send. Missing channels and failed sends are logged only for tunnel types, and
    /// failures at most once every 2 s.
    /// </summary>
    private void Send(SessionMessageType type, byte[] payload)
    {
        var channel = _channel;
        if (channel is null) { if (IsTunnel(type)) AppLog.Log("TUNNEL", $"⚠ {type} فرستاده نشد — کانال وجود ندارد."); return; }
        try { channel.Send(type, payload); }
        catch (Exception ex)
        {
            if (IsTunnel(type) && Environment.TickCount64 - _lastSendFailLog > 2000)
            { _lastSendFailLog = Environment.TickCount64; AppLog.Log("TUNNEL", $"⚠ ارسالِ {type} شکست خورد: {ex.Message}"); }
        }
    }
    private static bool IsTunnel(SessionMessageType t) => t is SessionMessageType.TunnelOpen
        or SessionMessageType.TunnelData or SessionMessageType.TunnelClose or SessionMessageType.ServiceListRequest;

    public void Dispose()
    {
        // Set before anything else so no Ended event or stall report comes out of the teardown.
        _disposing = true;
        _inputStop = true;
        // Wakes the input thread so it sees the stop flag; the thread is not joined.
        try { _inputSignal.Set(); } catch { }
        // Sharing my screen ends with the session. StopSharing detaches OnReverseHostEnded first,
        // so no ShareScreenResponded follows.
        StopSharing();
        try
        {
            var bye = ByePayload.Encode("بیننده جلسه را بست");
            // EndSession is sent three times, and any exception stops the remaining sends.
            for (int i = 0; i < 3; i++) _channel?.Send(SessionMessageType.EndSession, bye);
        }
        catch { }
        try { Thread.Sleep(120); } catch { }   // فرصتِ کوتاه برای رسیدنِ پیامِ پایان پیش از بستنِ کانال
        // Cancelling ends the read loops and the stall watch; the channel is disposed afterwards.
        try { _cts?.Cancel(); } catch { }
        try { _channel?.Dispose(); } catch { }
        try { _files.DisposeAll(); } catch { }
        try { _decoder?.Dispose(); } catch { }
        try { _clipboard?.ClearVirtualFiles(); } catch { }
        // کلیپ‌بوردهای مجازی رها و پوشه‌های موقتشان پاک می‌شوند
        var all = new List<VirtualFileDataObject>();
        lock (_oldVirtuals) { all.AddRange(_oldVirtuals); _oldVirtuals.Clear(); }
        if (_virtualClip is not null) all.Add(_virtualClip);
        foreach (var obj in all)
        {
            // Pending pastes are failed before their temporary folders are deleted.
            try { obj.FailAll(); } catch { }
            try { CleanupTemp(obj); } catch { }
        }
        try { _clipboard?.Dispose(); } catch { }
        try { _forwarder?.Dispose(); } catch { }
    }

    /// <summary>
    /// Created on first use. It sends through Send, so tunnel failures are logged.
    /// </summary>
    public PortForwarder Forwarder => _forwarder ??= new PortForwarder((t, p) => Send(t, p));
}
