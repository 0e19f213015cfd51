using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using RemoteDesk.Client.Session;
using RemoteDesk.Client.Session.Capture;
using RemoteDesk.Shared.Agent;

namespace RemoteDesk.Client.Services;

/// <summary>
/// عاملِ نشست (--session-agent): با دسترسیِ SYSTEM داخلِ نشستِ کاربر اجرا می‌شود تا ورودی و
/// تصویربرداری روی دسکتاپ‌های Winlogon/UAC هم کار کند. پایپِ <see cref="AgentIpc.PipeName"/> را
/// برای AgentPipeClientِ همان نشست باز می‌کند؛ قاب: [AgentMessageType:1][len:4 BE][payload].
/// Input and capture run on threads attached to the current input desktop.
/// </summary>
public sealed class AgentPipeServer
{
    /// <summary>
    /// When set, a switch of the input desktop ends the process with
    /// <see cref="AgentProtocol.DesktopExitCode"/> of the new desktop, so the service starts an
    /// agent there.
    /// </summary>
    public static bool ExitOnDesktopChange { get; set; }

    /// <summary>
    /// Incoming messages are input events and control commands, so the in-buffer is much smaller
    /// than the out-buffer.
    /// </summary>
    private const int InBufferSize = 64 * 1024;
    private const int OutBufferSize = 2 * 1024 * 1024;   // capture frames go out in one write

    private readonly object _gate = new();
    private readonly List<Connection> _connections = new();
    /// <summary>
    /// Written by the watcher thread and read by the accept and read threads. It keeps "Default"
    /// when the first read of the input desktop fails.
    /// </summary>
    private volatile string _desktop = "Default";

    public void Start()
    {
        // On a null name the previous value stays, and the watcher takes over at its first
        // successful read.
        _desktop = CursorReader.GetInputDesktopSafe() ?? _desktop;
        AppLog.Log("AGENT", $"عامل روی دسکتاپِ «{_desktop}» آماده است — پایپ {AgentIpc.PipeName()}");
        StartThread(WatchDesktop, "AgentDesktopWatch");
        _ = Task.Run(AcceptLoop);
    }

    // ---------------------------------------------------------------- pipe

    private async Task AcceptLoop()
    {
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // The user is looked up for every new pipe instance, so each instance's ACL names
                // whoever is logged on at that moment.
                var user = SessionUser();
                // No one is logged on to this session yet, so no client can come.
                if (user is null) { await Task.Delay(2000); continue; }
                // Allowing many instances lets the loop create the next one while earlier clients
                // are still connected.
                pipe = NamedPipeServerStreamAcl.Create(AgentIpc.PipeName(), PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, InBufferSize, OutBufferSize, PipeAccess(user));
                await pipe.WaitForConnectionAsync();
                var c = new Connection(this, pipe);
                // From here the Connection owns the stream. Clearing the local keeps the catch
                // below from disposing it.
                pipe = null;
                lock (_gate) _connections.Add(c);
                c.Start();
            }
            catch (Exception ex)
            {
                try { pipe?.Dispose(); } catch { }
                AppLog.Log("AGENT", "⚠ پایپِ عامل: " + ex.Message);
                // The pause keeps a failure that repeats from spinning the loop and flooding the
                // log.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// This process's account may create and use the pipe; the user logged on to this session may
    /// read and write. The default DACL would give that user read access only.
    /// </summary>
    private static PipeSecurity PipeAccess(SecurityIdentifier user)
    {
        var ps = new PipeSecurity();
        using (var me = WindowsIdentity.GetCurrent())
            ps.AddAccessRule(new PipeAccessRule(me.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return ps;
    }

    /// <summary>The user logged on to this session, or null while there is none.</summary>
    private static SecurityIdentifier? SessionUser()
    {
        using (var me = WindowsIdentity.GetCurrent())
        {
            // Started by the user rather than the service: the client is this same account.
            if (!me.IsSystem) return me.User;
        }
        // This fails while nobody is logged on to this session, and the caller then retries two
        // seconds later.
        if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out var token)) return null;
        try
        {
            // The token is closed in the finally even when building the identity throws.
            using var id = new WindowsIdentity(token);
            return id.User;
        }
        finally { CloseHandle(token); }
    }

    private void Remove(Connection c) { lock (_gate) _connections.Remove(c); }

    // ---------------------------------------------------------------- desktop

    private void WatchDesktop()
    {
        while (true)
        {
            // The desktop is polled every 300 ms, so a switch away and back inside one interval is
            // not seen.
            Thread.Sleep(300);
            var now = CursorReader.GetInputDesktopSafe();
            // An unreadable or empty name is not a change. Names are compared ignoring case.
            if (string.IsNullOrEmpty(now) || string.Equals(now, _desktop, StringComparison.OrdinalIgnoreCase)) continue;
            _desktop = now;
            AppLog.Log("AGENT", $"دسکتاپِ ورودی عوض شد: {now}");
            Connection[] all;
            // Sending happens on a snapshot outside _gate, so a slow or failing write does not
            // hold up the accept loop or Remove.
            lock (_gate) all = _connections.ToArray();
            // Clients are told the new name before a possible exit below.
            foreach (var c in all) c.Send(AgentMessageType.DesktopChanged, AgentPayload.EncodeText(now));
            if (ExitOnDesktopChange)
            {
                var code = AgentProtocol.DesktopExitCode(now);
                AppLog.Log("AGENT", $"خروج با کد {code} تا سرویس عامل را روی «{now}» اجرا کند.");
                Environment.Exit(code);
            }
        }
    }

    private static Thread StartThread(Action body, string name)
    {
        // Background threads do not keep the process alive after the main thread ends.
        var t = new Thread(() => body()) { IsBackground = true, Name = name };
        t.Start();
        return t;
    }

    /// <summary>Bounds of monitor <paramref name="index"/> in the order the system lists them; the primary when out of range.</summary>
    private static Rectangle MonitorBounds(int index)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // An out-of-range index, including a negative one, falls back to the primary monitor. If
        // none is reported, the first screen is used.
        return (index >= 0 && index < screens.Length ? screens[index] : System.Windows.Forms.Screen.PrimaryScreen ?? screens[0]).Bounds;
    }

    // ---------------------------------------------------------------- one client

    private sealed class Connection
    {
        private readonly AgentPipeServer _server;
        private readonly NamedPipeServerStream _pipe;
        private readonly object _writeLock = new();
        private readonly object _capGate = new();
        private volatile bool _closed;

        /// <summary>
        /// _captureOn and _captureThread are only touched under _capGate.
        /// </summary>
        private bool _captureOn;
        private Thread? _captureThread;
        /// <summary>
        /// These are set by the read thread and read by the capture thread without a lock. One
        /// frame may mix old and new values from a single StartCapture.
        /// </summary>
        private volatile int _quality = 55, _monitor, _fps = 8, _scale = 100;
        private Rectangle _target;   // under _capGate

        public Connection(AgentPipeServer server, NamedPipeServerStream pipe) { _server = server; _pipe = pipe; }

        public void Start() => StartThread(ReadLoop, "AgentInput");

        private void ReadLoop()
        {
            // A desktop binding is per thread, so the read and capture threads each keep their
            // own.
            using var desk = new DesktopBinding();
            try
            {
                // The client learns the agent's desktop at once.
                Send(AgentMessageType.DesktopChanged, AgentPayload.EncodeText(_server._desktop));
                var hdr = new byte[5];
                // Each frame is 1 type byte plus a 4-byte big-endian length. A 300-byte payload
                // has the length bytes 00 00 01 2C.
                while (!_closed && ReadExact(hdr))
                {
                    var type = (AgentMessageType)hdr[0];
                    var len = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(1));
                    // After a bad length the stream cannot be realigned, so the connection ends.
                    if (len < 0 || len > AgentProtocol.MaxPayload) break;
                    var body = len == 0 ? Array.Empty<byte>() : new byte[len];
                    if (len > 0 && !ReadExact(body)) break;
                    // The body is read before dispatch, so unknown types fall through the switch
                    // and the stream stays aligned.
                    Handle(type, body, desk);
                }
            }
            catch (Exception ex) { if (!_closed) AppLog.Log("AGENT", "⚠ خواندن از پایپ: " + ex.Message); }
            finally { Close(); }
        }

        private bool ReadExact(byte[] buf)
        {
            var read = 0;
            while (read < buf.Length)
            {
                var n = _pipe.Read(buf, read, buf.Length - read);
                // A return of 0 means the client closed its end.
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Handle(AgentMessageType type, byte[] body, DesktopBinding desk)
        {
            switch (type)
            {
                case AgentMessageType.Hello: Send(AgentMessageType.Ready, Array.Empty<byte>()); break;
                case AgentMessageType.Ping: Send(AgentMessageType.Pong, Array.Empty<byte>()); break;
                case AgentMessageType.SetTarget:
                {
                    var (l, t, w, h) = AgentPayload.DecodeTarget(body);
                    // A width or height of zero or less makes Target fall back to the captured
                    // monitor.
                    lock (_capGate) _target = new Rectangle(l, t, w, h);
                    break;
                }
                case AgentMessageType.MouseMove:
                {
                    var (nx, ny) = AgentPayload.DecodeMouseMove(body);
                    // The thread moves before each injection, so input reaches whichever desktop
                    // takes input at that moment.
                    desk.Follow();
                    InputInjector.MouseMove(nx, ny, Target());
                    break;
                }
                case AgentMessageType.MouseButton:
                {
                    var (button, down, nx, ny) = AgentPayload.DecodeMouseButton(body);
                    desk.Follow();
                    InputInjector.MouseButton((RemoteDesk.Shared.Session.MouseButtonKind)button, down, nx, ny, Target());
                    break;
                }
                case AgentMessageType.MouseWheel:
                {
                    var (delta, nx, ny) = AgentPayload.DecodeMouseWheel(body);
                    desk.Follow();
                    InputInjector.MouseWheel(delta, nx, ny, Target());
                    break;
                }
                case AgentMessageType.KeyEvent:
                {
                    var (vk, down) = AgentPayload.DecodeKey(body);
                    desk.Follow();
                    InputInjector.Key(vk, down);
                    break;
                }
                case AgentMessageType.TextInput:
                    desk.Follow();
                    InputInjector.Text(AgentPayload.DecodeText(body));
                    break;
                case AgentMessageType.Sas:
                    // The result is only logged. The client gets no reply.
                    AppLog.Log("AGENT", InputInjector.SendSas() ? "Ctrl+Alt+Del فرستاده شد." : "⚠ Ctrl+Alt+Del از این‌جا فرستاده نمی‌شود.");
                    break;
                case AgentMessageType.StartCapture:
                {
                    var (q, mon, fps, scale) = AgentPayload.DecodeStartCapture(body);
                    // The settings are stored before the thread starts, so its first frame already
                    // uses them.
                    _quality = q; _monitor = mon; _fps = fps; _scale = scale;
                    lock (_capGate)
                    {
                        _captureOn = true;
                        // Each connection has at most one capture loop. The loop clears
                        // _captureThread under this same lock when it exits, so a later
                        // StartCapture starts a fresh one.
                        _captureThread ??= StartThread(CaptureLoop, "AgentCapture");
                    }
                    break;
                }
                case AgentMessageType.StopCapture:
                    // The loop notices at the top of its next pass. A frame already in progress is
                    // still sent.
                    lock (_capGate) _captureOn = false;
                    break;
            }
        }

        /// <summary>The rectangle normalized input positions refer to: the captured monitor until SetTarget, in screen pixels.</summary>
        private Rectangle Target()
        {
            Rectangle t;
            lock (_capGate) t = _target;
            return t.Width <= 0 || t.Height <= 0 ? MonitorBounds(_monitor) : t;
        }

        private void CaptureLoop()
        {
            using var desk = new DesktopBinding();
            IScreenCapturer? cap = null;
            // The -1 values force a capturer to be built on the first pass.
            int capMonitor = -1, capScale = -1;
            var bounds = Rectangle.Empty;
            (float, float, bool)? lastPos = null;
            var lastShape = -1;
            string? lastError = null;
            try
            {
                while (true)
                {
                    lock (_capGate)
                    {
                        // The check and the clearing of _captureThread share StartCapture's lock.
                        // A start either finds the loop still running or starts a new one, with no
                        // gap between the two.
                        if (!_captureOn || _closed) { _captureThread = null; return; }
                    }
                    var started = Environment.TickCount64;
                    try
                    {
                        int mon = _monitor, scale = _scale;
                        // A new desktop needs a new capturer: the old one still points at the previous one.
                        if (desk.Follow() || cap is null || mon != capMonitor || scale != capScale)
                        {
                            cap?.Dispose();
                            // Clearing first means a throwing Create leaves no disposed capturer
                            // to be reused.
                            cap = null;
                            // These bounds also normalize the cursor position sent after each
                            // frame.
                            bounds = MonitorBounds(mon);
                            cap = ScreenCapturerFactory.Create(bounds, scale);
                            capMonitor = mon; capScale = scale;
                        }
                        var frame = cap.CaptureFrame();
                        var jpeg = EncodeJpeg(frame, _quality);
                        Send(AgentMessageType.ScreenFrame, AgentPayload.EncodeFrame(frame.Width, frame.Height, jpeg));
                        SendCursor(bounds, ref lastPos, ref lastShape);
                        lastError = null;
                    }
                    catch (Exception ex)
                    {
                        // A message that repeats is logged once, until a frame succeeds.
                        if (ex.Message != lastError) AppLog.Log("AGENT", "⚠ تصویربرداری: " + ex.Message);
                        lastError = ex.Message;
                        try { cap?.Dispose(); } catch { }
                        // After any failure the capturer is rebuilt on the next pass.
                        cap = null;
                        Thread.Sleep(500);
                    }
                    // At 8 fps the budget is 125 ms, so a frame that took 40 ms waits 85 ms. The
                    // clamp to 1..60 keeps 0 from dividing by zero.
                    var wait = 1000 / Math.Clamp(_fps, 1, 60) - (int)(Environment.TickCount64 - started);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            finally { try { cap?.Dispose(); } catch { } }
        }

        private void SendCursor(Rectangle bounds, ref (float, float, bool)? lastPos, ref int lastShape)
        {
            if (!CursorReader.TryGetPosition(bounds, out var nx, out var ny, out var visible)) return;
            var pos = (nx, ny, visible);
            // The position is sent only when it or its visibility changes.
            if (lastPos != pos)
            {
                Send(AgentMessageType.CursorPos, AgentPayload.EncodeCursorPos(pos.Item1, pos.Item2, visible));
                lastPos = pos;
            }
            var code = CursorCode(CursorReader.CurrentCursorHandle());
            // While the cursor is hidden, lastShape is not updated. A shape changed meanwhile is
            // therefore sent once the cursor shows again.
            if (visible && code != lastShape)
            {
                Send(AgentMessageType.CursorShape, new[] { (byte)code });
                lastShape = code;
            }
        }

        public void Send(AgentMessageType type, byte[] payload)
        {
            if (_closed) return;
            // A whole frame is written in one call under _writeLock, so frames from the read and
            // capture threads never interleave.
            var buf = new byte[5 + payload.Length];
            buf[0] = (byte)type;
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(1), payload.Length);
            payload.CopyTo(buf, 5);
            try
            {
                lock (_writeLock)
                {
                    _pipe.Write(buf, 0, buf.Length);
                    _pipe.Flush();
                }
            }
            catch { Close(); }
        }

        private void Close()
        {
            if (_closed) return;
            // After this, Send drops everything. Disposing the pipe ends a Read blocked in
            // ReadLoop, and clearing _captureOn stops the capture loop on its next pass.
            _closed = true;
            lock (_capGate) _captureOn = false;
            try { _pipe.Dispose(); } catch { }
            _server.Remove(this);
        }
    }

    // ---------------------------------------------------------------- capture helpers

    private static ImageCodecInfo? _jpegCodec;

    private static byte[] EncodeJpeg(Bitmap bmp, int quality)
    {
        // The encoder is looked up once. First throws if the system has no JPEG encoder.
        _jpegCodec ??= ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ms = new MemoryStream();
        using var ps = new EncoderParameters(1);
        // The quality parameter takes a long, clamped here to 1..100.
        ps.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        bmp.Save(ms, _jpegCodec, ps);
        return ms.ToArray();
    }

    /// <summary>
    /// CursorShape code: the standard cursor's IDC_* id minus IDC_ARROW (0 arrow, 1 I-beam, 2 wait,
    /// …, 137 hand), so the host can load the same cursor; 255 for any other cursor.
    /// </summary>
    private static int CursorCode(nint cursor)
    {
        // Two threads may both build the map. Both build the same content, and the last assignment
        // wins.
        var map = _cursorCodes;
        if (map is null)
        {
            map = new Dictionary<nint, int>();
            foreach (var id in StandardCursors)
            {
                // A null instance with an integer id loads a shared system cursor. That handle can
                // be matched against the current cursor's handle.
                var h = LoadCursorW(0, id);
                // When two ids share a handle, the first id is kept.
                if (h != 0) map.TryAdd(h, id - IDC_ARROW);
            }
            _cursorCodes = map;
        }
        // For example, the I-beam 32513 gives 1 and the hand 32649 gives 137. Every code fits in
        // one byte.
        return map.TryGetValue(cursor, out var code) ? code : 255;
    }

    private static Dictionary<nint, int>? _cursorCodes;
    private const int IDC_ARROW = 32512;
    // IDC_ARROW, IBEAM, WAIT, CROSS, UPARROW, SIZE, ICON, SIZENWSE, SIZENESW, SIZEWE, SIZENS, SIZEALL,
    // NO, HAND, APPSTARTING, HELP, PIN, PERSON (winuser.h).
    private static readonly int[] StandardCursors =
        { 32512, 32513, 32514, 32515, 32516, 32640, 32641, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651, 32671, 32672 };

    // ---------------------------------------------------------------- input desktop

    /// <summary>Keeps the calling thread on the desktop that receives input.</summary>
    private sealed class DesktopBinding : IDisposable
    {
        /// <summary>
        /// This captures the constructing thread's desktop, so each instance must be created on the
        /// thread it binds.
        /// </summary>
        private readonly nint _original = GetThreadDesktop(GetCurrentThreadId());
        private nint _desk;
        private string _name = "";

        /// <summary>Moves the thread to the input desktop; true when it moved.</summary>
        public bool Follow()
        {
            // When the input desktop cannot be opened, the thread stays where it is.
            var d = OpenInputDesktop(0, false, GENERIC_ALL);
            if (d == 0) return false;
            var name = DesktopName(d);
            // On the same desktop, the new handle is closed and the current one kept.
            if (_desk != 0 && string.Equals(name, _name, StringComparison.OrdinalIgnoreCase)) { CloseDesktop(d); return false; }
            // Fails while the thread owns windows or hooks; these threads own none.
            if (!SetThreadDesktop(d)) { CloseDesktop(d); return false; }
            // The old handle is closed only after the thread has left it.
            if (_desk != 0) CloseDesktop(_desk);
            _desk = d;
            _name = name;
            return true;
        }

        public void Dispose()
        {
            if (_desk == 0) return;
            // A desktop a thread still uses cannot be closed.
            SetThreadDesktop(_original);
            CloseDesktop(_desk);
            _desk = 0;
        }

        private static string DesktopName(nint desk)
        {
            var buf = new char[256];
            // The length is in bytes: 256 chars are 512 bytes.
            if (!GetUserObjectInformationW(desk, UOI_NAME, buf, buf.Length * sizeof(char), out _)) return "";
            var end = Array.IndexOf(buf, '\0');
            // With no terminator found, the whole buffer is the name.
            return new string(buf, 0, end < 0 ? buf.Length : end);
        }
    }

    // ---------------------------------------------------------------- Win32

    private const uint GENERIC_ALL = 0x10000000;
    private const int UOI_NAME = 2;

    [DllImport("user32.dll")]
    private static extern nint LoadCursorW(nint hInstance, nint lpCursorName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetThreadDesktop(uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint hObj, int nIndex, [Out] char[] pvInfo, int nLength, out int lpnLengthNeeded);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);
}
