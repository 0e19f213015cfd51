using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session;

/// <summary>
/// همگام‌سازی دوطرفهٔ کلیپ‌بورد با Win32:
/// - یک پنجرهٔ پیام پنهان و AddClipboardFormatListener؛
/// - کپیِ محلی → رویداد <see cref="TextCopied"/> یا <see cref="FilesCopied"/>؛
/// - نوشتنِ متن یا فایل روی کلیپ‌بوردِ محلی (<see cref="SetText"/> / <see cref="SetFiles"/>)
///   با بایپس حلقهٔ بازخورد.
/// </summary>
/// <remarks>
/// بازکردنِ کلیپ‌بورد با OpenClipboard چند بار تلاش مجدد می‌شود؛ متن‌های بزرگ‌تر از
/// <see cref="MaxTextBytes"/> منتقل نمی‌شوند تا مصرف حافظه محدود بماند.
/// </remarks>
public sealed class ClipboardBridge : IDisposable
{
    /// <summary>سقف اندازهٔ متنی که از کلیپ‌بورد منتقل می‌شود (بایت؛ UTF-8).</summary>
    public const int MaxTextBytes = 1_000_000;
    // ── Win32 ────────────────────────────────────────────────────────────
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint filterMin, uint filterMax);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string className, nint instance);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
    [DllImport("user32.dll")]
    private static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint hMem);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(nint pvReserved);
    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();
    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard([MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IDataObject? pDataObj);
    [DllImport("ole32.dll")]
    private static extern int OleIsCurrentClipboard([MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IDataObject pDataObj);

    // ── شناسهٔ نوشتن‌های خودمان ──────────────────────────────────────────
    // نوشتنِ متن/فایل روی کلیپ‌بورد توسط خودمان هم پیام WM_CLIPBOARDUPDATE
    // می‌فرستد؛ اگر آن را هم به مقابل بفرستیم حلقهٔ بازخورد ساخته می‌شود.
    // هر نوشتنِ خودمان را با شمارهٔ توالیِ کلیپ‌بورد ثبت می‌کنیم و آن تغییر را
    // نادیده می‌گیریم.
    private static readonly object s_seqLock = new();

    // ── تبادل فایل (CF_HDROP) ────────────────────────────────────────────
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint hDrop, uint iFile,
        System.Text.StringBuilder? lpszFile, int cch);

    private const uint WM_DESTROY = 0x0002;
    private const uint WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// These private messages carry no data; each handler reads the value that is pending under
    /// _setLock when it runs, so only the most recent request is applied.
    /// </summary>
    private const uint WM_APP_SET_TEXT = 0x8001;
    private const uint WM_APP_SET_FILES = 0x8002;
    private const uint WM_APP_OFFER_DELAYED = 0x8003;
    private const uint WM_APP_SET_VIRTUAL = 0x8004;
    private const uint WM_APP_CLEAR_VIRTUAL = 0x8005;
    private const uint WM_APP_QUIT = 0x8006;          // DestroyWindow must run on the window's own thread
    private const uint WM_RENDERFORMAT = 0x0305;       // WM_RENDERFORMAT/WM_RENDERALLFORMATS
    private const uint WM_RENDERALLFORMATS = 0x0306;   // درخواست رندر تأخیری
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    // GMEM_MOVEABLE — حافظهٔ قابل جابجایی که پس از SetClipboardData مالکیتش با سیستم است
    private const uint GMEM_MOVEABLE = 0x0002;
    // HWND_MESSAGE: والدِ پنجره‌های «فقط پیام».
    private static readonly nint HWND_MESSAGE = new(-3);

    /// <summary>
    /// Header of a CF_HDROP block. pFiles is the byte offset from the start of the block to the
    /// first path, and fWide = 1 marks the paths as UTF-16.
    /// </summary>
    private struct DROPFILES
    {
        public uint pFiles; public int ptX; public int ptY;
        public int fNC; public int fWide;
    }

    private Thread? _thread;
    private nint _hwnd;
    private volatile bool _running;
    /// <summary>
    /// Only the latest text or file request is kept. SetText clears the pending files, and SetFiles
    /// clears the pending text.
    /// </summary>
    private string _pendingText = "";
    private string[]? _pendingFiles;
    private VirtualFileDataObject? _pendingVirtual;
    private VirtualFileDataObject? _currentVirtual;
    private readonly object _setLock = new();

    /// <summary>نام منحصربه‌فرد کلاس پنجرهٔ پیام این نمونه (چند نشست هم‌زمان تداخل نکنند).</summary>
    private readonly string _className = "RDClip_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Held in a field because a function pointer given to Win32 does not keep the delegate alive.
    /// </summary>
    private WndProcDelegate? _wndProc;

    /// <summary>فراخوانی باید ایمن‌برای‌نخ باشد (مثل InvokeAsync).</summary>
    public event Action<string>? TextCopied;

    /// <summary>کپی فایل/پوشه در سمت محلی (مسیرهای کامل).</summary>
    public event Action<string[]>? FilesCopied;

    /// <summary>
    /// شیء فایل‌های مجازی را در نخ پیام (همان نخِ OleInitialize) روی کلیپ‌بورد بگذارد.
    /// </summary>
    public void SetVirtualFiles(VirtualFileDataObject obj)
    {
        // _hwnd is set on the message thread, so a call made right after Start can arrive before
        // the window exists and is dropped.
        if (!_running || _hwnd == IntPtr.Zero) return;
        // The object is handed over rather than set here because OleSetClipboard must run on the
        // STA thread that called OleInitialize.
        lock (_setLock) { _pendingVirtual = obj; }
        PostMessage(_hwnd, WM_APP_SET_VIRTUAL, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>آزاد کردن کلیپ‌بوردِ مجازی در نخ پیام.</summary>
    public void ClearVirtualFiles()
    {
        if (!_running || _hwnd == IntPtr.Zero) return;
        PostMessage(_hwnd, WM_APP_CLEAR_VIRTUAL, IntPtr.Zero, IntPtr.Zero);
    }

    // اگر شیء مجازی هنوز صاحب کلیپ‌بورد است کلیپ‌بورد را رها می‌کند و
    // خوانندگانِ در جریانِ آن را ناموفق اعلام می‌کند.
    private void ClearVirtualNow()
    {
        // The field is taken and cleared first, so a second call finds nothing and returns.
        var v = _currentVirtual;
        _currentVirtual = null;
        if (v is null) return;
        try
        {
            // S_OK (0) means this object is still on the clipboard. If another program has
            // replaced it, that program's data is left alone.
            if (OleIsCurrentClipboard(v) == 0)
            {
                // OleSetClipboard(null) empties the clipboard and raises an update, which must not
                // be forwarded.
                BeginOwnWrite();
                try { OleSetClipboard(null); }
                finally { EndOwnWrite(); }
            }
        }
        catch { /* پاکسازی */ }
        try { v.FailAll(); } catch { /* پاکسازی */ }
    }

    public void Start()
    {
        // Only Windows has this clipboard; off Windows the bridge stays idle.
        if (_running || !OperatingSystem.IsWindows()) return;
        _running = true;
        _thread = new Thread(ThreadMain) { IsBackground = true, Name = "ClipboardBridge" };
        // OLE clipboard calls need a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>کلیپ‌بورد محلی را با متن جایگزین کند (بدون بازخورد به مقابل).</summary>
    public void SetText(string text)
    {
        if (!_running || _hwnd == IntPtr.Zero) return;
        // Null is stored as an empty string.
        lock (_setLock) { _pendingText = text ?? ""; _pendingFiles = null; }
        PostMessage(_hwnd, WM_APP_SET_TEXT, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>فایل/پوشهٔ دریافتی را روی کلیپ‌بورد محلی بگذارد.</summary>
    public void SetFiles(string[] paths)
    {
        // An empty path list is ignored.
        if (!_running || _hwnd == IntPtr.Zero || paths.Length == 0) return;
        lock (_setLock) { _pendingFiles = paths; _pendingText = ""; }
        PostMessage(_hwnd, WM_APP_SET_FILES, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// setOnly has no effect. The caller must already hold the clipboard open: the requesting
    /// program does this for WM_RENDERFORMAT, and this window does it for WM_RENDERALLFORMATS.
    /// </summary>
    private void RenderNow(bool setOnly)
    {
        try
        {
            // A missing callback, an empty result or an exception leaves CF_HDROP unrendered.
            var paths = RenderFilesOnDemand?.Invoke() ?? [];
            if (paths.Length == 0) return;
            nint h = BuildHDrop(paths);
            if (h != IntPtr.Zero) SetClipboardData(CF_HDROP, h);
        }
        catch { /* رندر تنبل */ }
    }

    /// <summary>درخواستِ رندر از مقصد: فایل‌هایی که باید همین اکنون روی CF_HDROP گذاشته شوند.</summary>
    public Func<string[]>? RenderFilesOnDemand { get; set; }

    /// <summary>
    /// CF_HDROP را به‌صورت تأخیری (بدون داده) روی کلیپ‌بورد پیشنهاد می‌کند؛
    /// داده فقط هنگام Paste با <see cref="RenderFilesOnDemand"/> ساخته می‌شود.
    /// </summary>
    public void OfferDelayedFiles()
    {
        if (!_running || _hwnd == IntPtr.Zero) return;
        PostMessage(_hwnd, WM_APP_OFFER_DELAYED, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// نخ پیام: پنجرهٔ فقط‌پیام + ثبت شنوندهٔ کلیپ‌بورد و پمپ پیام.
    /// OleInitialize برای OleSetClipboard(IDataObject) لازم است.
    /// </summary>
    private void ThreadMain()
    {
        // The result is ignored. If initialisation failed, OleSetClipboard later fails and the
        // HRESULT is logged.
        try { OleInitialize(IntPtr.Zero); } catch { }
        _wndProc = WndProc; // گیرنده تا زنده بودن نخ (جلوگیری از GC)
        var wc = new WNDCLASS
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            lpszClassName = _className,
            hInstance = GetModuleHandle(null)
        };
        RegisterClass(ref wc);
        // HWND_MESSAGE makes this a message-only window. It is never shown but can still receive
        // clipboard update messages.
        _hwnd = CreateWindowEx(0, _className, "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        // Clearing _running turns every public setter into a no-op.
        if (_hwnd == IntPtr.Zero) { _running = false; return; }
        AddClipboardFormatListener(_hwnd);
        // _running is checked only between messages. The loop ends when GetMessage returns 0
        // (WM_QUIT from WM_DESTROY) or -1.
        while (_running && GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        // Cleanup runs here because the virtual object was set on this thread.
        try { ClearVirtualNow(); } catch { /* خروج */ }
        try { OleUninitialize(); } catch { }
        // The window may still exist if the loop stopped on _running before WM_APP_QUIT came.
        try { DestroyWindow(_hwnd); UnregisterClass(_className, wc.hInstance); } catch { }
    }

    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_CLIPBOARDUPDATE:
                {
                    // Updates caused by this process's own writes are not sent back to the other
                    // side.
                    if (!IsOwnChange())
                    {
                        // اگر روی کلیپ‌بورد فایل باشد، متن را از آن نمی‌خوانیم.
                        var files = ReadClipboardFiles(hwnd);
                        if (files is not null && files.Length > 0) FilesCopied?.Invoke(files);
                        else
                        {
                            var text = ReadClipboardText(hwnd);
                            if (!string.IsNullOrEmpty(text))
                            {
                                // The limit is counted in UTF-8 bytes, not characters. For
                                // example, 400,000 CJK characters at 3 bytes each come to 1.2 MB
                                // and are not sent.
                                if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxTextBytes)
                                    RemoteDesk.Client.Services.AppLog.Log("CLIP",
                                        $"⚠ متنِ کپی‌شده بزرگ‌تر از {MaxTextBytes / 1_000_000} مگابایت است — منتقل نشد.");
                                else
                                    TextCopied?.Invoke(text);
                            }
                        }
                    }
                    break;
                }

            case WM_APP_SET_TEXT:
                {
                    string text;
                    // The value is copied under the lock, and the write happens outside it, so
                    // callers are not blocked by open retries.
                    lock (_setLock) { text = _pendingText; }
                    // BeginOwnWrite comes before the clipboard is opened, so IsOwnChange waits for
                    // the sequence number this write records.
                    BeginOwnWrite();
                    bool wrote = false;
                    try { wrote = WriteClipboardText(hwnd, text); } finally { EndOwnWrite(wrote); }
                    break;
                }

            case WM_APP_SET_FILES:
                {
                    string[]? files;
                    lock (_setLock) { files = _pendingFiles; }
                    if (files is not null && files.Length > 0)
                    {
                        BeginOwnWrite();
                        try { WriteClipboardFiles(hwnd, files); }
                        finally { EndOwnWrite(); }
                    }
                    break;
                }

            case WM_APP_SET_VIRTUAL:
                {
                    VirtualFileDataObject? obj;
                    // Taking and clearing the field makes a repeated post with nothing pending a
                    // no-op.
                    lock (_setLock) { obj = _pendingVirtual; _pendingVirtual = null; }
                    if (obj is null) break;
                    var previous = _currentVirtual;
                    // The replaced object fails its readers. Setting the same object again keeps
                    // its readers.
                    if (previous is not null && !ReferenceEquals(previous, obj))
                        try { previous.FailAll(); } catch { /* جایگزین کلیپ‌بورد */ }
                    BeginOwnWrite();
                    int hr; try { hr = OleSetClipboard(obj); } finally { EndOwnWrite(); }
                    if (hr == 0) _currentVirtual = obj;
                    else
                    {
                        _currentVirtual = null;
                        RemoteDesk.Client.Services.AppLog.Log(
                            "CLIP", $"⚠ OleSetClipboard ناموفق (0x{hr:X8}) — کلیپ‌بوردِ مجازی قرار نگرفت.");
                    }
                    break;
                }

            case WM_APP_CLEAR_VIRTUAL:
                ClearVirtualNow();
                break;

            // EmptyClipboard makes this window the owner, which is what lets it receive the render
            // requests. A null handle from SetClipboardData means the data is rendered later.
            case WM_APP_OFFER_DELAYED:
                // در نخ پنجرهٔ پیام — CF_HDROP تأخیری (بدون داده) پیشنهاد می‌شود
                BeginOwnWrite();
                try
                {
                    if (OpenClipboardRetry(hwnd))
                    {
                        try { EmptyClipboard(); SetClipboardData(CF_HDROP, IntPtr.Zero); }
                        finally { CloseClipboard(); }
                    }
                }
                finally { EndOwnWrite(); }
                break;

            case WM_RENDERFORMAT:
                // رندرِ تأخیریِ CF_HDROP به درخواستِ برنامهٔ مقصد
                if ((uint)wParam == CF_HDROP) RenderNow(setOnly: true);
                break;

            case WM_RENDERALLFORMATS:
                // This message is sent while the owner window is being destroyed, so the owner
                // must open the clipboard itself. It uses a single attempt with no retry.
                if (OpenClipboard(hwnd))
                {
                    try { RenderNow(setOnly: true); }
                    finally { CloseClipboard(); }
                }
                break;

            case WM_APP_QUIT:
                DestroyWindow(hwnd);
                break;

            case WM_DESTROY:
                PostQuitMessage(0);
                break;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// متن جاری کلیپ‌بورد را می‌خواند. OpenClipboard می‌تواند به‌خاطر یک
    /// کاربرد دیگر ناموفق شود، بنابراین چند بار تلاش می‌کند.
    /// </summary>
    private static string? ReadClipboardText(nint hwnd)
    {
        // If the clipboard stays busy through all retries, the result is null and the caller sends
        // nothing.
        if (!OpenClipboardRetry(hwnd)) return null;
        try
        {
            nint handle = GetClipboardData(CF_UNICODETEXT);
            if (handle == IntPtr.Zero) return null;
            nint ptr = GlobalLock(handle);
            if (ptr == IntPtr.Zero) return null;
            // The string is read up to its first NUL.
            try { return Marshal.PtrToStringUni(ptr); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>
    /// مسیرهای فایل روی کلیپ‌بورد (مثلاً Ctrl+C از Explorer) را می‌خواند.
    /// وقتی خبری از فایل نیست null — فراخواننده به متن برمی‌گردد.
    /// </summary>
    private static string[]? ReadClipboardFiles(nint hwnd)
    {
        if (!OpenClipboardRetry(hwnd)) return null;
        try
        {
            nint handle = GetClipboardData(CF_HDROP);
            if (handle == IntPtr.Zero) return null;
            // Index 0xFFFFFFFF asks for the number of files instead of a path.
            uint count = DragQueryFile(handle, 0xFFFFFFFF, null, 0);
            if (count == 0) return null;
            var paths = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                // The returned length excludes the terminating NUL, which is why one extra
                // character is added.
                uint len = DragQueryFile(handle, i, null, 0);
                if (len == 0) continue;
                var sb = new System.Text.StringBuilder((int)len + 1);
                if (DragQueryFile(handle, i, sb, sb.Capacity) > 0)
                    paths.Add(sb.ToString());
            }
            // An empty result returns null so the caller falls back to reading text.
            return paths.Count > 0 ? [.. paths] : null;
        }
        catch { return null; }
        finally { CloseClipboard(); }
    }

    private static bool WriteClipboardText(nint hwnd, string text)
    {
        if (!OpenClipboardRetry(hwnd)) return false;
        try
        {
            EmptyClipboard();
            // CF_UNICODETEXT must end in a NUL. For example, "ab" plus the NUL becomes 6 bytes.
            var bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
            nint handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
            if (handle == IntPtr.Zero) return true;
            nint ptr = GlobalLock(handle);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            GlobalUnlock(handle);
            // Once SetClipboardData succeeds, the system owns the memory block, so it is not freed
            // here.
            SetClipboardData(CF_UNICODETEXT, handle);
        }
        finally { CloseClipboard(); }
        return true;
    }

    /// <summary>
    /// فایل/پوشه را روی کلیپ‌بورد محلی می‌گذارد تا با Ctrl+V در Explorer قابل
    /// الصاق شود. CF_HDROP قالب استاندارد برای «فایل روی کلیپ‌بورد» است.
    /// </summary>
    private static void WriteClipboardFiles(nint hwnd, string[] paths)
    {
        if (!OpenClipboardRetry(hwnd)) return;
        try
        {
            EmptyClipboard();
            nint hDrop = BuildHDrop(paths);
            if (hDrop != IntPtr.Zero) SetClipboardData(CF_HDROP, hDrop);
        }
        catch { }
        finally { CloseClipboard(); }
    }

    /// <summary>داده CF_HDROP (ساختار فهرست فایل Explorer) را می‌سازد.</summary>
    private static nint BuildHDrop(string[] paths)
    {
        int headerSize = Marshal.SizeOf<DROPFILES>();
        var list = new System.Text.StringBuilder();
        // Paths are NUL-separated, and the list ends with an extra NUL. For example, one path
        // "C:\x" gives 4 + 1 + 1 = 6 chars, or 12 bytes, after the 20-byte header, for 32 bytes in
        // total.
        foreach (var p in paths) { list.Append(p); list.Append('\0'); }
        list.Append('\0');
        var bytes = System.Text.Encoding.Unicode.GetBytes(list.ToString());
        int total = headerSize + bytes.Length;
        nint handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)total);
        if (handle == IntPtr.Zero) return IntPtr.Zero;
        nint ptr = GlobalLock(handle);
        if (ptr == IntPtr.Zero) return IntPtr.Zero;
        var header = new DROPFILES
        {
            pFiles = (uint)headerSize, fWide = 1, ptX = 0, ptY = 0, fNC = 0
        };
        Marshal.StructureToPtr(header, ptr, false);
        Marshal.Copy(bytes, 0, IntPtr.Add(ptr, headerSize), bytes.Length);
        GlobalUnlock(handle);
        return handle;
    }

    /// <summary>
    /// Worst case is 10 × 15 ms = 150 ms spent blocking the message thread.
    /// </summary>
    private const int MaxOpenRetries = 10;
    private const int OpenRetryDelayMs = 15;

    private static bool OpenClipboardRetry(nint hwnd)
    {
        for (int i = 0; i < MaxOpenRetries; i++)
        {
            if (OpenClipboard(hwnd)) return true;
            Thread.Sleep(OpenRetryDelayMs);
        }
        return false;
    }

    // ── تشخیص تغییرِ خودی ─────────────────────────────────────────────
    // پس از هر نوشتنِ خودمان شمارهٔ توالیِ کلیپ‌بورد ثبت می‌شود. تا ۶۴ شمارهٔ
    // آخر نگه داشته می‌شود تا نوشتن‌های نزدیک به هم نادیده نمانند؛ کهنه‌ها به
    // ترتیب FIFO حذف می‌شوند.
    private static readonly System.Collections.Generic.LinkedList<uint> s_ownSeqs = [];
    /// <summary>
    /// These fields are static, so a write by any bridge instance in the process is treated as its
    /// own by every instance.
    /// </summary>
    private static int s_writers;   // تعداد نوشتن‌های جاری

    private static void BeginOwnWrite() => System.Threading.Interlocked.Increment(ref s_writers);

    private static void EndOwnWrite(bool wrote = true)
    {
        // The number is read after the write has finished, so it is the value the write produced.
        // A write that never opened the clipboard records nothing: the number is then another
        // program's.
        uint seq = GetClipboardSequenceNumber();
        if (wrote) lock (s_seqLock)
        {
            // A repeated number is not added twice.
            if (s_ownSeqs.Last?.Value != seq) s_ownSeqs.AddLast(seq);
            while (s_ownSeqs.Count > 64) s_ownSeqs.RemoveFirst();
        }
        System.Threading.Interlocked.Decrement(ref s_writers);
    }

    private static bool IsOwnChange()
    {
        // اگر نوشتنِ خودمان در جریان است تا پایانش صبر می‌کنیم تا شمارهٔ
        // ثبت‌شده خوانده شود.
        for (int i = 0; i < 30 && System.Threading.Volatile.Read(ref s_writers) > 0; i++)
            Thread.Sleep(10);
        uint seq = GetClipboardSequenceNumber();
        lock (s_seqLock) return s_ownSeqs.Contains(seq);
    }

    public void Dispose()
    {
        // The message thread destroys its window (WM_DESTROY then ends the loop) and unregisters
        // the class. The thread is not joined.
        _running = false;
        if (_hwnd != IntPtr.Zero)
        {
            RemoveClipboardFormatListener(_hwnd);
            PostMessage(_hwnd, WM_APP_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
    }

    // ── ساختارها و Delegateهای Win32 ─────────────────────────────────────

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Field order must match the Win32 WNDCLASS. CharSet.Unicode marshals the strings as UTF-16,
    /// which RegisterClassW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    /// <summary>
    /// Field order must match the Win32 MSG, with the POINT member flattened into ptX and ptY.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public int ptX, ptY;
    }
}
