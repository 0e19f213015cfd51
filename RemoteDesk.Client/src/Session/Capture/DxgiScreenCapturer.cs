using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// ضبط صفحه با DXGI Desktop Duplication — سریع و سبک‌مصرف.
///
/// چرا این از GDI بهتر است؟  GDI همواره کل صفحه را روی CPU کپی می‌کند؛
/// ولی Desktop Duplication تنها قاب‌بعدی + ناحیه‌های به‌روز را می‌گیرد و تصویر را دست‌نخورده
/// و سخت‌افزاری نگه می‌دارد؛ بنابراین هم برداشت سریع‌تر است و هم CPU کمتری مصرف می‌شود.
///
/// در دسترس نبودن DXGI (RDP سیاه/بدون خروجی، درایور قدیمی، نشست SYSTEM) با GDI جبران می‌شود —
/// هرگز اتصال به خاطر ضبط نمی‌افتد.
/// </summary>
public sealed partial class DxgiScreenCapturer : IScreenCapturer
{
    /// <summary>
    /// The buffers use this 32-bit format; GdiScreenCapturer declares the same value.
    /// </summary>
    public const PixelFormat BufferFormat = PixelFormat.Format32bppRgb;
    public int ScalePercent { get; private set; }

    // تصاویر داخلی ضبط (بی‌تغییر بین فراخوانی‌ها؛ خروجی مقیاس‌شده نیز بافر دارد).
    private readonly Rectangle _bounds;
    private readonly Bitmap _full;
    private Bitmap? _scaled;
    private Graphics? _gScaled;
    private Size _outputSize;

    // --- حالت پشتیبان GDI (اگر DXGI در این جلسه/محیط کار نکند) ---
    private Graphics? _gdiG;
    private bool _gdiOnly;

    // --- وضعیت DXGI ---
    private nint _device;   // ID3D11Device
    private nint _context;  // ID3D11DeviceContext
    private nint _output1;  // IDXGIOutput1
    private nint _dupl;     // IDXGIOutputDuplication
    private nint _staging;  // ID3D11Texture2D (خواندنی CPU)
    /// <summary>
    /// Becomes true once _full holds a frame. Until then nothing can be returned, so capture
    /// failures are not tolerated.
    /// </summary>
    private bool _hasImage;
    private DateTime _nextRetryUtc;
    private bool _disposed;

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // --- diagnostics ---
    private DateTime _failSinceUtc;
    private bool _warnedTransient;
    private static readonly TimeSpan TransientGrace = TimeSpan.FromSeconds(10);

    [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    [DllImport("d3d11.dll")]
    static extern unsafe int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags,
        int* featureLevels, uint numLevels, uint sdkVersion,
        out nint device, out int featureLevel, out nint context);

    // شاخص‌های v-table (vtable COM):
    //   IDXGIFactory1   : EnumAdapters1 = 12
    //   IDXGIAdapter    : EnumOutputs   = 7
    //   IDXGIOutput     : GetDesc       = 7
    //   IDXGIOutput1    : DuplicateOutput = 22
    //   IDXGIOutputDuplication : AcquireNextFrame = 8, ReleaseFrame = 14
    //   ID3D11Device    : CreateTexture2D = 5
    //   ID3D11Texture2D : GetDesc = 10
    //   ID3D11DeviceContext : Map = 14, Unmap = 15, CopyResource = 47

    const int Factory1_EnumAdapters1 = 12;
    const int Adapter_EnumOutputs = 7;
    const int Output_GetDesc = 7;
    const int Output1_DuplicateOutput = 22;
    const int Dupl_AcquireNextFrame = 8;
    const int Dupl_ReleaseFrame = 14;
    const int Device_CreateTexture2D = 5;
    const int Texture2D_GetDesc = 10;
    const int Ctx_Map = 14;
    const int Ctx_Unmap = 15;
    const int Ctx_CopyResource = 47;

    const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);

    const int D3D_DRIVER_TYPE_UNKNOWN = 0;
    const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    const uint D3D11_SDK_VERSION = 7;
    const uint D3D11_USAGE_STAGING = 3;
    const uint D3D11_CPU_ACCESS_READ = 0x20000;
    const uint D3D11_MAP_READ = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_MAPPED_SUBRESOURCE { public nint pData; public uint RowPitch; public uint DepthPitch; }

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize, Format;
        public uint SampleCount, SampleQuality;
        public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime, LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced, ProtectedContentMaskedOut;
        public int PointerX, PointerY, PointerVisible;
        public uint TotalMetadataBufferSize, PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct DXGI_OUTPUT_DESC
    {
        /// <summary>
        /// WCHAR[32] in the native struct. A C# char is two bytes, so this field takes 64 bytes.
        /// Every struct here must keep the native field order and size.
        /// </summary>
        public fixed char DeviceName[32];
        public RECT DesktopCoordinates;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    // --- ورودی عمومی ---
    public static DxgiScreenCapturer? TryCreate(Rectangle bounds, int scalePercent, out string reason)
    {
        reason = "";
        DxgiScreenCapturer? c = null;
        try
        {
            c = new DxgiScreenCapturer(bounds, scalePercent);
            // If DXGI setup fails, the partly built instance is disposed and null is returned,
            // with the cause in reason.
            if (c.InitDxgi(out reason)) return c;
            c.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            c?.Dispose();
            return null;
        }
    }

    private DxgiScreenCapturer(Rectangle bounds, int scalePercent)
    {
        // An empty or negative area falls back to a 1920×1080 buffer instead of failing.
        if (bounds.Width <= 0 || bounds.Height <= 0) bounds = new Rectangle(0, 0, 1920, 1080);
        ScalePercent = Math.Clamp(scalePercent, 25, 100);
        _bounds = bounds;
        _full = new Bitmap(bounds.Width, bounds.Height, BufferFormat);
        ApplyScale(ScalePercent);
    }

    public void SetScale(int scalePercent)
    {
        scalePercent = Math.Clamp(scalePercent, 25, 100);
        if (scalePercent == ScalePercent) return;
        ScalePercent = scalePercent;
        // The old scaled buffer is freed before ApplyScale runs. At 100% ApplyScale leaves _scaled
        // null, so Output returns _full.
        _gScaled?.Dispose(); _gScaled = null;
        _scaled?.Dispose(); _scaled = null;
        ApplyScale(scalePercent);
    }

    private void ApplyScale(int scale)
    {
        if (scale < 100)
        {
            // The size is rounded down to an even number, at least 2. For example, 1920 at 33%
            // gives 633, which becomes 632.
            var sw = Math.Max(2, _bounds.Width * scale / 100) & ~1;
            var sh = Math.Max(2, _bounds.Height * scale / 100) & ~1;
            _outputSize = new Size(sw, sh);
            _scaled = new Bitmap(sw, sh, BufferFormat);
            _gScaled = Graphics.FromImage(_scaled);
            // SourceCopy overwrites every target pixel, so nothing from the previous frame blends
            // in.
            _gScaled.CompositingMode = CompositingMode.SourceCopy;
            _gScaled.InterpolationMode = InterpolationMode.Bilinear;
            _gScaled.PixelOffsetMode = PixelOffsetMode.Half;
            _gScaled.SmoothingMode = SmoothingMode.None;
        }
        else
        {
            _outputSize = _bounds.Size;
        }
    }

    public Size ScreenSize => _outputSize;

    public Bitmap CaptureFrame()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            if (_gdiOnly) { GdiInto(); }
            else
            {
                // without an active duplication, retry creating it periodically; until then the screen
                // is captured with GDI and the stream continues without a hitch.
                if (_dupl == 0 && DateTime.UtcNow >= _nextRetryUtc)
                    if (!CreateDuplication(out _)) _nextRetryUtc = DateTime.UtcNow.AddSeconds(2);

                // if DXGI captures fail, it falls back to GDI — never breaks off the connection because of capture.
                bool got = _dupl != 0 && AcquireInto();
                // Without a new DXGI frame, GDI runs only if there is no image yet or no
                // duplication. If the duplication exists and _hasImage is set, _full keeps the
                // last frame.
                if (!got && !_hasImage) { GdiInto(); }
                else if (!got && _dupl == 0) { GdiInto(); }
            }
            // A successful pass closes the failure window and allows the next warning.
            _failSinceUtc = default;
            _warnedTransient = false;
        }
        catch (Exception ex)
        {
            // a failure lasting only a few seconds (screen lock/session change) does not stop the session.
            var now = DateTime.UtcNow;
            if (_failSinceUtc == default) _failSinceUtc = now;
            // Rethrows if there has never been an image or failures have lasted over 10 s. For
            // example, failures starting at t keep returning the old frame until t+10 s.
            if (!_hasImage || now - _failSinceUtc > TransientGrace) throw;
            // The warning is logged once per failure streak.
            if (!_warnedTransient)
            {
                _warnedTransient = true;
                AppLog.Log("CAP", $"⚠ ضبط موقتاً ممکن نیست ({ex.Message}) — آخرین تصویر نگه داشته شد.");
            }
            // release the duplication so re-acquisition is attempted after the session recovers.
            Release(ref _dupl);
            // The next duplication attempt comes 500 ms later, sooner than the usual 2 s.
            _nextRetryUtc = now.AddMilliseconds(500);
        }
        // The result is always one of this object's own bitmaps, reused on every call. Callers
        // must not dispose it, and the next call overwrites it.
        return Output();
    }

    private void GdiInto()
    {
        _gdiG ??= Graphics.FromImage(_full);
        // The screen area at _bounds.Location is copied to the buffer's origin.
        _gdiG.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size);
        _hasImage = true;
    }

    private Bitmap Output()
    {
        if (_scaled is null) return _full;
        _gScaled!.DrawImage(_full,
            new Rectangle(0, 0, _outputSize.Width, _outputSize.Height),
            new Rectangle(0, 0, _bounds.Width, _bounds.Height),
            GraphicsUnit.Pixel);
        return _scaled;
    }

    // --- دسترسی به COM (v-table) ---
    static unsafe nint Slot(nint com, int index)
    {
        // The first pointer-sized field of a COM object points to its v-table. index selects the
        // method slot.
        var vtbl = *(nint**)com;
        return vtbl[index];
    }

    static void Release(ref nint p)
    {
        // Zeroing the pointer keeps Release idempotent. The catch path in CaptureFrame and Dispose
        // can both release _dupl.
        if (p != 0) { Marshal.Release(p); p = 0; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Objects created from the device are released before the device itself.
        Release(ref _staging);
        Release(ref _dupl);
        Release(ref _output1);
        Release(ref _context);
        Release(ref _device);
        _gdiG?.Dispose();
        _gScaled?.Dispose();
        _scaled?.Dispose();
        _full.Dispose();
    }
}
