using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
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

    private const int InBufferSize = 64 * 1024;
    private const int OutBufferSize = 2 * 1024 * 1024;   // capture frames go out in one write

    private readonly object _gate = new();
    private readonly List<Connection> _connections = new();
    private volatile string _desktop = "Default";

    public void Start()
    {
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
                var user = SessionUser();
                // No one is logged on to this session yet, so no client can come.
                if (user is null) { await Task.Delay(2000); continue; }
                pipe = NamedPipeServerStreamAcl.Create(AgentIpc.PipeName(), PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, InBufferSize, OutBufferSize, PipeAccess(user));
                await pipe.WaitForConnectionAsync();
                var c = new Connection(this, pipe);
                pipe = null;
                lock (_gate) _connections.Add(c);
                c.Start();
            }
            catch (Exception ex)
            {
                try { pipe?.Dispose(); } catch { }
                AppLog.Log("AGENT", "⚠ پایپِ عامل: " + ex.Message);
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
        if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out var token)) return null;
        try
        {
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
            Thread.Sleep(300);
            var now = CursorReader.GetInputDesktopSafe();
            if (string.IsNullOrEmpty(now) || string.Equals(now, _desktop, StringComparison.OrdinalIgnoreCase)) continue;
            _desktop = now;
            AppLog.Log("AGENT", $"دسکتاپِ ورودی عوض شد: {now}");
            Connection[] all;
            lock (_gate) all = _connections.ToArray();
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
        var t = new Thread(() => body()) { IsBackground = true, Name = name };
        t.Start();
        return t;
    }

    /// <summary>Bounds of monitor <paramref name="index"/> in the order the system lists them; the primary when out of range.</summary>
    private static Rectangle MonitorBounds(int index)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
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

        private bool _captureOn;
        private Thread? _captureThread;
        private volatile int _quality = 55, _monitor, _fps = 8, _scale = 100;
        private Rectangle _target;   // under _capGate

        public Connection(AgentPipeServer server, NamedPipeServerStream pipe) { _server = server; _pipe = pipe; }

        public void Start() => StartThread(ReadLoop, "AgentInput");

        private void ReadLoop()
        {
            using var desk = new DesktopBinding();
            try
            {
                // The client learns the agent's desktop at once.
                Send(AgentMessageType.DesktopChanged, AgentPayload.EncodeText(_server._desktop));
                var hdr = new byte[5];
                while (!_closed && ReadExact(hdr))
                {
                    var type = (AgentMessageType)hdr[0];
                    var len = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(1));
                    if (len < 0 || len > AgentProtocol.MaxPayload) break;
                    var body = len == 0 ? Array.Empty<byte>() : new byte[len];
                    if (len > 0 && !ReadExact(body)) break;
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
                    lock (_capGate) _target = new Rectangle(l, t, w, h);
                    break;
                }
                case AgentMessageType.MouseMove:
                {
                    var (nx, ny) = AgentPayload.DecodeMouseMove(body);
                    desk.Follow();
                    Input.Mouse(ToScreen(nx, ny), 0, 0);
                    break;
                }
                case AgentMessageType.MouseButton:
                {
                    var (button, down, nx, ny) = AgentPayload.DecodeMouseButton(body);
                    uint flags = button switch
                    {
                        0 => down ? Input.MOUSEEVENTF_LEFTDOWN : Input.MOUSEEVENTF_LEFTUP,
                        1 => down ? Input.MOUSEEVENTF_RIGHTDOWN : Input.MOUSEEVENTF_RIGHTUP,
                        2 => down ? Input.MOUSEEVENTF_MIDDLEDOWN : Input.MOUSEEVENTF_MIDDLEUP,
                        _ => 0,
                    };
                    if (flags == 0) break;
                    desk.Follow();
                    Input.Mouse(ToScreen(nx, ny), flags, 0);
                    break;
                }
                case AgentMessageType.MouseWheel:
                {
                    var (delta, nx, ny) = AgentPayload.DecodeMouseWheel(body);
                    desk.Follow();
                    Input.Mouse(ToScreen(nx, ny), Input.MOUSEEVENTF_WHEEL, unchecked((uint)delta));
                    break;
                }
                case AgentMessageType.KeyEvent:
                {
                    var (vk, down) = AgentPayload.DecodeKey(body);
                    desk.Follow();
                    Input.Key(vk, down);
                    break;
                }
                case AgentMessageType.TextInput:
                    desk.Follow();
                    Input.Text(AgentPayload.DecodeText(body));
                    break;
                case AgentMessageType.Sas:
                    try { SendSAS(false); AppLog.Log("AGENT", "Ctrl+Alt+Del فرستاده شد."); }
                    catch (Exception ex) { AppLog.Log("AGENT", "⚠ SendSAS: " + ex.Message); }
                    break;
                case AgentMessageType.StartCapture:
                {
                    var (q, mon, fps, scale) = AgentPayload.DecodeStartCapture(body);
                    _quality = q; _monitor = mon; _fps = fps; _scale = scale;
                    lock (_capGate)
                    {
                        _captureOn = true;
                        _captureThread ??= StartThread(CaptureLoop, "AgentCapture");
                    }
                    break;
                }
                case AgentMessageType.StopCapture:
                    lock (_capGate) _captureOn = false;
                    break;
            }
        }

        /// <summary>Normalized 0..1 position on the target rectangle (the captured monitor until SetTarget) in screen pixels.</summary>
        private Point ToScreen(float nx, float ny)
        {
            Rectangle t;
            lock (_capGate) t = _target;
            if (t.Width <= 0 || t.Height <= 0) t = MonitorBounds(_monitor);
            nx = Math.Clamp(nx, 0f, 1f);
            ny = Math.Clamp(ny, 0f, 1f);
            return new Point(t.Left + (int)Math.Round(nx * (t.Width - 1)), t.Top + (int)Math.Round(ny * (t.Height - 1)));
        }

        private void CaptureLoop()
        {
            using var desk = new DesktopBinding();
            IScreenCapturer? cap = null;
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
                            cap = null;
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
                        if (ex.Message != lastError) AppLog.Log("AGENT", "⚠ تصویربرداری: " + ex.Message);
                        lastError = ex.Message;
                        try { cap?.Dispose(); } catch { }
                        cap = null;
                        Thread.Sleep(500);
                    }
                    var wait = 1000 / Math.Clamp(_fps, 1, 60) - (int)(Environment.TickCount64 - started);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            finally { try { cap?.Dispose(); } catch { } }
        }

        private void SendCursor(Rectangle bounds, ref (float, float, bool)? lastPos, ref int lastShape)
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci) || bounds.Width <= 0 || bounds.Height <= 0) return;
            var visible = (ci.flags & CURSOR_SHOWING) != 0;
            var pos = ((ci.ptScreenPos.X - bounds.Left) / (float)bounds.Width,
                       (ci.ptScreenPos.Y - bounds.Top) / (float)bounds.Height, visible);
            if (lastPos != pos)
            {
                Send(AgentMessageType.CursorPos, AgentPayload.EncodeCursorPos(pos.Item1, pos.Item2, visible));
                lastPos = pos;
            }
            var code = CursorCode(ci.hCursor);
            if (visible && code != lastShape)
            {
                Send(AgentMessageType.CursorShape, new[] { (byte)code });
                lastShape = code;
            }
        }

        public void Send(AgentMessageType type, byte[] payload)
        {
            if (_closed) return;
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
        _jpegCodec ??= ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ms = new MemoryStream();
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        bmp.Save(ms, _jpegCodec, ps);
        return ms.ToArray();
    }

    /// <summary>
    /// CursorShape code: the standard cursor's IDC_* id minus IDC_ARROW (0 arrow, 1 I-beam, 2 wait,
    /// …, 137 hand), so the host can load the same cursor; 255 for any other cursor.
    /// </summary>
    private static int CursorCode(nint cursor)
    {
        var map = _cursorCodes;
        if (map is null)
        {
            map = new Dictionary<nint, int>();
            foreach (var id in StandardCursors)
            {
                var h = LoadCursorW(0, id);
                if (h != 0) map.TryAdd(h, id - IDC_ARROW);
            }
            _cursorCodes = map;
        }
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
        private readonly nint _original = GetThreadDesktop(GetCurrentThreadId());
        private nint _desk;
        private string _name = "";

        /// <summary>Moves the thread to the input desktop; true when it moved.</summary>
        public bool Follow()
        {
            var d = OpenInputDesktop(0, false, GENERIC_ALL);
            if (d == 0) return false;
            var name = DesktopName(d);
            if (_desk != 0 && string.Equals(name, _name, StringComparison.OrdinalIgnoreCase)) { CloseDesktop(d); return false; }
            // Fails while the thread owns windows or hooks; these threads own none.
            if (!SetThreadDesktop(d)) { CloseDesktop(d); return false; }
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
            if (!GetUserObjectInformationW(desk, UOI_NAME, buf, buf.Length * sizeof(char), out _)) return "";
            var end = Array.IndexOf(buf, '\0');
            return new string(buf, 0, end < 0 ? buf.Length : end);
        }
    }

    // ---------------------------------------------------------------- SendInput

    private static class Input
    {
        public const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
            MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
            MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_VIRTUALDESK = 0x4000,
            MOUSEEVENTF_ABSOLUTE = 0x8000;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;
        private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
        private const ushort VK_RETURN = 0x0D;

        /// <summary>Moves to <paramref name="p"/> and applies <paramref name="flags"/> there, in one event.</summary>
        public static void Mouse(Point p, uint flags, uint data)
        {
            int vx = GetSystemMetrics(SM_XVIRTUALSCREEN), vy = GetSystemMetrics(SM_YVIRTUALSCREEN);
            int vw = Math.Max(2, GetSystemMetrics(SM_CXVIRTUALSCREEN)), vh = Math.Max(2, GetSystemMetrics(SM_CYVIRTUALSCREEN));
            var mi = new MOUSEINPUT
            {
                // Absolute coordinates run 0..65535 across the whole virtual desktop.
                dx = (int)Math.Round((p.X - vx) * 65535.0 / (vw - 1)),
                dy = (int)Math.Round((p.Y - vy) * 65535.0 / (vh - 1)),
                mouseData = data,
                dwFlags = flags | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK,
            };
            Send(new[] { new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = mi } } });
        }

        public static void Key(int vk, bool down)
        {
            if (vk < 1 || vk > 254) return;
            var flags = down ? 0 : KEYEVENTF_KEYUP;
            if (IsExtended(vk)) flags |= KEYEVENTF_EXTENDEDKEY;
            Send(new[] { KeyInput((ushort)vk, (ushort)MapVirtualKeyW((uint)vk, 0 /* MAPVK_VK_TO_VSC */), flags) });
        }

        /// <summary>Types the text as Unicode keystrokes; a line break (CR, LF or CRLF) becomes Enter.</summary>
        public static void Text(string text)
        {
            var list = new List<INPUT>();
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '\n' && i > 0 && text[i - 1] == '\r') continue;
                if (ch is '\r' or '\n')
                {
                    list.Add(KeyInput(VK_RETURN, 0, 0));
                    list.Add(KeyInput(VK_RETURN, 0, KEYEVENTF_KEYUP));
                    continue;
                }
                list.Add(KeyInput(0, ch, KEYEVENTF_UNICODE));
                list.Add(KeyInput(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            }
            if (list.Count > 0) Send(list.ToArray());
        }

        private static INPUT KeyInput(ushort vk, ushort scan, uint flags) => new()
        {
            type = INPUT_KEYBOARD,
            u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
        };

        /// <summary>Keys that sit in the extended part of the keyboard (right Ctrl/Alt, the navigation block, arrows, …).</summary>
        private static bool IsExtended(int vk) => vk is 0x03 /* CANCEL */ or 0x21 or 0x22 or 0x23 or 0x24  // PgUp PgDn End Home
            or 0x25 or 0x26 or 0x27 or 0x28 /* arrows */ or 0x2C /* SNAPSHOT */ or 0x2D or 0x2E /* INSERT DELETE */
            or 0x5B or 0x5C or 0x5D /* LWIN RWIN APPS */ or 0x6F /* DIVIDE */ or 0x90 /* NUMLOCK */
            or 0xA3 or 0xA5 /* RCONTROL RMENU */;

        private static void Send(INPUT[] inputs)
        {
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
                AppLog.Log("AGENT", $"⚠ SendInput: خطای {Marshal.GetLastWin32Error()}");
        }
    }

    // ---------------------------------------------------------------- Win32

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx; public int dy; public uint mouseData; public uint dwFlags; public uint time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize; public int flags; public nint hCursor; public POINT ptScreenPos; }

    private const int CURSOR_SHOWING = 0x0001;
    private const uint GENERIC_ALL = 0x10000000;
    private const int UOI_NAME = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);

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

    /// <summary>Ctrl+Alt+Del; asUser is FALSE because the agent runs as LocalSystem.</summary>
    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
