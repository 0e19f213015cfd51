/*
 * Captures a screen rectangle with GDI into one reused 32bpp bitmap and, when the scale is below
 * 100, downsamples it into a second reused bitmap. The constructor allocates the buffers and their
 * Graphics objects once. Each CaptureFrame overwrites and returns the same bitmap instance, so a
 * caller must finish with a frame before the next capture, and Dispose frees both buffers.
 */
using System.Drawing;
using System.Drawing.Imaging;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// ضبط صفحه با GDI (Graphics.CopyFromScreen) که در محیطهای مختلف مشکلی ندارد.
/// بافر در قالب Format32bppRgb ذخیره می‌شود.
/// </summary>
public sealed class GdiScreenCapturer : IScreenCapturer
{
    public const PixelFormat BufferFormat = PixelFormat.Format32bppRgb;
    private readonly Rectangle _bounds;
    private readonly Bitmap _full;
    private readonly Graphics _gFull;

    /// <summary>اگر ScalePercent&lt;100 باشد، تصویر قبل از ارسال مقیاس می‌شود (کیفیت پایین = سرعت بالاتر روی کندی شبکه).</summary>
    private readonly Bitmap? _scaled;
    private readonly Graphics? _gScaled;
    public int ScalePercent { get; }

    public GdiScreenCapturer(Rectangle bounds, int scalePercent = 100)
    {
        // Empty or negative bounds fall back to a 1920×1080 rectangle at the origin, so the Bitmap
        // constructor always gets a positive size.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            bounds = new Rectangle(0, 0, 1920, 1080);

        ScalePercent = Math.Clamp(scalePercent, 25, 100);
        _bounds = bounds;
        _full = new Bitmap(bounds.Width, bounds.Height, BufferFormat);
        _gFull = Graphics.FromImage(_full);

        if (ScalePercent < 100)
        {
            // The scaled width is at least 2, and & ~1 rounds it down to an even number. For
            // example, 1366 at 50% gives 683, which becomes 682.
            var sw = Math.Max(2, bounds.Width * ScalePercent / 100) & ~1;
            var sh = Math.Max(2, bounds.Height * ScalePercent / 100) & ~1;
            _outputSize = new Size(sw, sh);
            _scaled = new Bitmap(sw, sh, BufferFormat);
            _gScaled = Graphics.FromImage(_scaled);
            // SourceCopy replaces destination pixels instead of blending them, so nothing from the
            // previous frame leaks into the scaled image.
            _gScaled.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            _gScaled.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            _gScaled.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            _gScaled.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        }
        else
        {
            _outputSize = bounds.Size;
        }
        AppLog.Log("CAP", $"بافر: {_full.PixelFormat}، ضبط {bounds.Width}×{bounds.Height}"
            + (ScalePercent < 100 ? $" → ارسال {_outputSize.Width}×{_outputSize.Height} ({ScalePercent}٪)" : ""));
    }

    private readonly Size _outputSize;
    public Size ScreenSize => _outputSize;

    public Bitmap CaptureFrame()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _gFull.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size);

        // At 100% the full buffer itself is the output.
        if (_scaled is null) return _full;

        _gScaled!.DrawImage(_full,
            new Rectangle(0, 0, _outputSize.Width, _outputSize.Height),
            new Rectangle(0, 0, _bounds.Width, _bounds.Height),
            GraphicsUnit.Pixel);
        return _scaled;
    }

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Each Graphics object is disposed before the bitmap it draws on.
        _gScaled?.Dispose();
        _scaled?.Dispose();
        _gFull.Dispose();
        _full.Dispose();
    }
}
