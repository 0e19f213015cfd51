using System.Buffers.Binary;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using RemoteDesk.Shared.Agent;

namespace RemoteDesk.Client.Services;

/// <summary>پروکسی سشن به عاملِ کپچر داخل سشن (مثل AgentPipeClient میزبان — همان پیام‌های AgentMessageType).</summary>
public sealed class AgentPipeClient : IDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeClientStream? _pipe;
    private Task? _connector;
    private volatile bool _connected;
    private readonly int? _targetSession;
    private bool _wrongSessionLogged;
    public bool IsAvailable => _connected;
    private Rectangle _target;
    private bool _haveTarget;
    private int _capQuality = 55, _capMonitor, _capFps = 8, _capScale = 100;
    private bool _captureOn;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    public AgentPipeClient(int? targetSession = null)
    {
        _targetSession = targetSession;
    }

    // نشستِ پروسهٔ سرورِ پایپ (عامل) را با نشستِ همین پروسه مقایسه می‌کند.
    // اگر خواندنِ نشست ممکن نباشد ⇒ true.
    private static bool IsSameSession(NamedPipeClientStream pipe, out int agentSession, out int mySession)
    {
        agentSession = -1; mySession = -1;
        try
        {
            mySession = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var srvPid)) return true;
            if (!ProcessIdToSessionId(srvPid, out var s)) return true;
            agentSession = (int)s;
            return agentSession == mySession;
        }
        catch { return true; }
    }

    public event Action<int, int, byte[]>? FrameReceived;
    public event Action<float, float, bool>? CursorPosReceived;
    public event Action<byte[]>? CursorShapeReceived;
    public event Action<string>? DesktopChanged;

    /// <summary>آیا عاملِ این نشست روی Desktopِ فعالِ ورودی است؟</summary>
    public bool IsOnActiveDesktop
    {
        get
        {
            var ad = _agentDesktop;
            if (string.IsNullOrEmpty(ad)) return false;
            var input = RemoteDesk.Client.Session.Capture.CursorReader.GetInputDesktopSafe();
            // If the input desktop can't be read, the agent counts as active only when it reports
            // Winlogon or Screen-saver.
            if (string.IsNullOrEmpty(input)) return IsSecureDesktopName(ad);
            return string.Equals(ad, input, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// آیا عاملِ این نشست یک Desktopِ ناامن/دیگرِ معتبر دارد؟
    /// قطعاً فقط وقتی مطمئنیم عامل جای دیگری است (نباید با تشخیصِ خطا کپچر را قبل از «سر زدن»
    /// کنار بزنیم). اگر Desktopِ ورودی را نخوانیم (مثلاً Winlogon/UAC خودش) ⇒ false.
    /// </summary>
    public bool IsOnOtherDesktop
    {
        get
        {
            var ad = _agentDesktop;
            if (string.IsNullOrEmpty(ad)) return false;
            var input = RemoteDesk.Client.Session.Capture.CursorReader.GetInputDesktopSafe();
            if (string.IsNullOrEmpty(input)) return false;
            return !string.Equals(ad, input, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>نام Desktopِ گزارش‌شده از سمت عامل (برای دسترسیِ فوری بی‌نیاز به للهٔ GetInputDesktop).</summary>
    public string AgentDesktop => _agentDesktop;
    private volatile string _agentDesktop = "";

    /// <summary>آیا این نام Desktopِ امنِ ویندوز است؟</summary>
    public static bool IsSecureDesktopName(string? desk)
    {
        return string.Equals(desk, "Winlogon", StringComparison.OrdinalIgnoreCase)
            || string.Equals(desk, "Screen-saver", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>روشن‌کردن/به‌روزرسانی کپچر عامل. کیفیت/مانیتور/نرخ/مقیاس با هر تغییری فرستاده می‌شوند.</summary>
    public void SetCapture(bool on, int quality = 55, int monitor = 0, int fps = 8, int scale = 100)
    {
        // Calling with on=true while capture is already on sends changed values as a live update.
        if (on && _captureOn) { UpdateCapture(quality, monitor, fps, scale); return; }
        // Settings are stored only when turning on. Turning off leaves the last values in place.
        if (on) { _capQuality = quality; _capMonitor = monitor; _capFps = fps; _capScale = scale; }
        if (_captureOn == on) return;
        _captureOn = on;
        if (on) Send(AgentMessageType.StartCapture, AgentPayload.EncodeStartCapture(_capQuality, _capMonitor, _capFps, _capScale));
        else Send(AgentMessageType.StopCapture, Array.Empty<byte>());
    }
    /// <summary>تغییر زندهٔ تنظیمات کپچر بدون قطع/وصل مجدد (زیر کپچر فعال).</summary>
    public void UpdateCapture(int quality, int monitor, int fps, int scale)
    {
        if (!_captureOn) return;
        // Identical settings send no message.
        if (_capQuality == quality && _capMonitor == monitor && _capFps == fps && _capScale == scale) return;
        _capQuality = quality; _capMonitor = monitor; _capFps = fps; _capScale = scale;
        Send(AgentMessageType.StartCapture, AgentPayload.EncodeStartCapture(quality, monitor, fps, scale));
    }

    // ---------------------------------------------------------------- connect + read

    /// <summary>
    /// اتصال پیوسته به عاملِ داخلِ سشن (در پس‌زمینه).
    /// </summary>
    public void Start()
    {
        // Repeated calls start only one connect loop.
        if (_connector != null) return;
        _connector = Task.Run(() => ConnectLoop(_cts.Token));
    }

    private async Task ConnectLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var pipe = new NamedPipeClientStream(
                    ".", _targetSession is int ts ? AgentProtocol.PipeNameFor(ts) : AgentIpc.PipeName(), PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                    System.Security.Principal.TokenImpersonationLevel.None);
                await pipe.ConnectAsync(5000, ct);
                // حفاظ: مطمئن شو عاملِ متصل از همین نشست است و نشست 0 نیست.
                int askSess;
                // Only a proven mismatch rejects the pipe, because IsSameSession returns true when
                // it cannot read a session. mySession starts at -1 and is set first, so if even
                // that fails, askSess stays -1 and the pipe is dropped. Session 0 is also refused.
                bool same = IsSameSession(pipe, out var agentSess, out askSess);
                // A chosen session (the service host in session 0) wants that session's agent.
                if (_targetSession is int want) { same = agentSess == want; askSess = want; }
                if (!same || askSess <= 0)
                {
                    try { pipe.Dispose(); } catch { }
                    await Task.Delay(250, ct);
                    continue;
                }
                // The pipe and the connected flag are published together under the lock, so Send
                // never sees the flag set with a stale or null pipe.
                lock (_gate) { _pipe = pipe; _connected = true; }
                AppLog.Log("AGENT", $"به عاملِ داخلِ سشن {askSess} وصل شد");
                _ = Task.Run(() => ReadLoop(pipe, ct));
                // اگر Target قبلاً ست شده بوده (بعد از قطع/جایگزینی) بازفرست تا فعالیت از سمت عامل قطع نشود
                if (_haveTarget)
                    Send(AgentMessageType.SetTarget, AgentPayload.EncodeTarget(_target.Left, _target.Top, _target.Width, _target.Height));
                // Nothing sent on an earlier pipe carries over, so the last target and the current
                // capture settings are sent again on every new connection.
                if (_captureOn) Send(AgentMessageType.StartCapture, AgentPayload.EncodeStartCapture(_capQuality, _capMonitor, _capFps, _capScale));
                // A drop is noticed within about 500 ms. The loop then clears the state and tries
                // again.
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                    await Task.Delay(500, ct);
                lock (_gate) { _connected = false; _pipe = null; }
                AppLog.Log("AGENT", "اتصال به عامل قطع شد — تلاشِ مجدد ...");
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Connect timeouts (5 s) and other errors wait 800 ms before the next try.
                try { await Task.Delay(800, ct); } catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>هر فرمِ خوانده از عامل → Raise به لایهٔ UI.</summary>
    private async Task ReadLoop(Stream pipe, CancellationToken ct)
    {
        try
        {
            var hdr = new byte[5];
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactAsync(pipe, hdr, ct)) break;
                var type = (AgentMessageType)hdr[0];
                // Header is 5 bytes: a type byte, then a big-endian Int32 body length. For
                // example, 07 00 00 01 00 gives length 256.
                var len = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(1));
                // A negative length or one over 8 MiB (8,388,608) stops reading, since the stream
                // can no longer be split into messages.
                if (len < 0 || len > AgentProtocol.MaxPayload) break;
                var body = new byte[len];
                if (len > 0 && !await ReadExactAsync(pipe, body, ct)) break;

                // Unknown types fall through with their body already read, so the next header
                // stays aligned.
                switch (type)
                {
                    case AgentMessageType.ScreenFrame:
                        {
                            var (mon, kind, data) = AgentPayload.DecodeFrame(body);
                            if (data.Length > 0)
                                FrameReceived?.Invoke(mon, kind, data.ToArray());
                            break;
                        }
                    case AgentMessageType.CursorPos:
                        {
                            var (nx, ny, show) = AgentPayload.DecodeCursorPos(body);
                            CursorPosReceived?.Invoke(nx, ny, show);
                            break;
                        }
                    case AgentMessageType.CursorShape:
                        if (body.Length > 0) CursorShapeReceived?.Invoke(body);
                        break;
                    case AgentMessageType.DesktopChanged:
                        {
                            var dn = AgentPayload.DecodeText(body);
                            // The name is stored before the event is raised, so handlers reading
                            // IsOnActiveDesktop or IsOnOtherDesktop see the new value.
                            _agentDesktop = dn;
                            DesktopChanged?.Invoke(dn);
                            break;
                        }
                }
                body = null;
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Closing the pipe lets the connect loop see the drop and connect again, also when
            // reading stopped on a bad length or a handler's exception while the pipe was still open.
            lock (_gate) { _connected = false; _pipe = null; try { pipe.Dispose(); } catch { } }
            // An empty name makes both desktop checks return false while no agent is connected.
            _agentDesktop = "";
        }
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await s.ReadAsync(buffer.AsMemory(read), ct);
            // Zero bytes means the pipe closed, and any part of a message read so far is dropped.
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    // ---------------------------------------------------------------- controls

    public void SetTarget(Rectangle bounds)
    {
        // The bounds are kept even when no pipe is open, so the reconnect path can send them
        // later.
        _target = bounds;
        _haveTarget = true;
        Send(AgentMessageType.SetTarget, AgentPayload.EncodeTarget(bounds.Left, bounds.Top, bounds.Width, bounds.Height));
    }
    public void MouseMove(float nx, float ny) => Send(AgentMessageType.MouseMove, AgentPayload.EncodeMouseMove(nx, ny));
    public void MouseButton(byte button, bool down, float nx, float ny) => Send(AgentMessageType.MouseButton, AgentPayload.EncodeMouseButton(button, down, nx, ny));
    public void MouseWheel(int delta, float nx, float ny) => Send(AgentMessageType.MouseWheel, AgentPayload.EncodeMouseWheel(delta, nx, ny));
    public void Key(int virtualKey, bool down) => Send(AgentMessageType.KeyEvent, AgentPayload.EncodeKey(virtualKey, down));
    public void SendText(string text) => Send(AgentMessageType.TextInput, AgentPayload.EncodeText(text));
    public void SendSas() => Send(AgentMessageType.Sas, Array.Empty<byte>());

    private void Send(AgentMessageType type, byte[] payload)
    {
        NamedPipeClientStream? p;
        lock (_gate) p = _connected ? _pipe : null;
        // With no connection the message is dropped without error. Only the target and capture
        // state are replayed later.
        if (p == null) return;
        try
        {
            // Same 5-byte header layout that ReadLoop parses.
            var buf = new byte[5 + payload.Length];
            buf[0] = (byte)type;
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(1), payload.Length);
            payload.CopyTo(buf, 5);
            // Writes are serialised under the gate, so messages from different threads never
            // interleave on the pipe.
            lock (_gate)
            {
                p.Write(buf, 0, buf.Length);
                p.Flush();
            }
        }
        catch
        {
            // اگر عاملِ نشستِ قبلی جای خودش را به نشستِ جدید داده بود، بستنِ فوری تا اتصال مجدد
            // پایپ جدید را بگیرد (ماندن به یک نشستِ خرابِ یتیم).
            lock (_gate) { _connected = false; try { _pipe?.Dispose(); } catch { } _pipe = null; }
            AppLog.Log("AGENT", "اتصال به عامل قطع شد — تلاشِ مجدد ...");
        }
    }

    public void Dispose()
    {
        // Cancelling first stops both loops before the pipe is disposed.
        try { _cts.Cancel(); } catch { }
        lock (_gate)
        {
            try { _pipe?.Dispose(); } catch { }
            _pipe = null;
            _connected = false;
        }
        try { _cts.Dispose(); } catch { }
    }
}
