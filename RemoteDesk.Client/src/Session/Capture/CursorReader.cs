using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>Reads what the capture side needs from the input desktop.</summary>
public static class CursorReader
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformationW(nint obj, int index, [Out] char[] info, int length, out int needed);

    [DllImport("user32.dll")] static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true)] static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll", SetLastError = true)] static extern nint CopyIcon(nint icon);
    [DllImport("user32.dll", SetLastError = true)] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", SetLastError = true)] static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern int GetObjectW(nint obj, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")]
    static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFO info, uint usage);

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct CURSORINFO { public int cbSize, flags; public nint hCursor; public POINT ptScreenPos; }
    [StructLayout(LayoutKind.Sequential)] struct ICONINFO { public int fIcon, xHotspot, yHotspot; public nint hbmMask, hbmColor; }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    /// <summary>Header plus room for the two-entry colour table GetDIBits writes for 1 bpp.</summary>
    [StructLayout(LayoutKind.Sequential)] struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; public uint bmiColor0, bmiColor1; }

    const uint DESKTOP_READOBJECTS = 0x0001;
    const int UOI_NAME = 2;
    const int CURSOR_SHOWING = 0x0001;
    const int BI_RGB = 0;
    const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// Name of the desktop that receives input ("Default", "Winlogon", "Screen-saver"), or null when
    /// it cannot be opened (the secure desktop refuses processes that are not SYSTEM).
    /// </summary>
    public static string? GetInputDesktopSafe()
    {
        try
        {
            var desk = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (desk == 0) return null;
            try
            {
                var buf = new char[256];
                if (!GetUserObjectInformationW(desk, UOI_NAME, buf, buf.Length * sizeof(char), out _)) return null;
                var end = Array.IndexOf(buf, '\0');
                return new string(buf, 0, end < 0 ? buf.Length : end);
            }
            finally { CloseDesktop(desk); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Cursor position normalised to <paramref name="bounds"/> (0..1; outside when on another
    /// monitor) and whether it is shown; false on failure.
    /// </summary>
    public static bool TryGetPosition(Rectangle bounds, out float nx, out float ny, out bool visible)
    {
        nx = ny = 0;
        visible = false;
        try
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci) || bounds.Width <= 0 || bounds.Height <= 0) return false;
            nx = (ci.ptScreenPos.X - bounds.Left) / (float)bounds.Width;
            ny = (ci.ptScreenPos.Y - bounds.Top) / (float)bounds.Height;
            visible = (ci.flags & CURSOR_SHOWING) != 0;
            return true;
        }
        catch { return false; }
    }

    /// <summary>The current cursor's handle (a new handle means a new shape); 0 on failure or when hidden.</summary>
    public static nint CurrentCursorHandle()
    {
        try
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            return GetCursorInfo(ref ci) ? ci.hCursor : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// The current cursor's image as PNG with its hotspot (for CursorShapePayload); null on failure.
    /// Pixels that invert the screen cannot be shown in PNG: they become black with a white edge.
    /// </summary>
    public static (int HotX, int HotY, int Width, int Height, byte[] Png)? GetShapePng()
    {
        try
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci) || ci.hCursor == 0) return null;
            // Our own copy: the cursor belongs to whichever process set it.
            var icon = CopyIcon(ci.hCursor);
            if (icon == 0) return null;
            var info = default(ICONINFO);
            nint dc = 0;
            try
            {
                if (!GetIconInfo(icon, out info)) return null;
                if (GetObjectW(info.hbmMask, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return null;
                // A monochrome cursor has no colour bitmap; its mask holds the AND mask over the XOR mask.
                var mono = info.hbmColor == 0;
                int w = bm.bmWidth, h = mono ? bm.bmHeight / 2 : bm.bmHeight;
                if (w <= 0 || h <= 0) return null;
                dc = GetDC(0);
                var mask = ReadBits(dc, info.hbmMask, w, mono ? h * 2 : h, 1);
                var color = mono ? null : ReadBits(dc, info.hbmColor, w, h, 32);
                if (mask is null || (!mono && color is null)) return null;
                return (info.xHotspot, info.yHotspot, w, h, EncodePng(ToBgra(mask, color, w, h), w, h));
            }
            finally
            {
                if (dc != 0) ReleaseDC(0, dc);
                // GetIconInfo made these bitmaps for us.
                if (info.hbmMask != 0) DeleteObject(info.hbmMask);
                if (info.hbmColor != 0) DeleteObject(info.hbmColor);
                DestroyIcon(icon);
            }
        }
        catch { return null; }
    }

    /// <summary>The bitmap's rows top-down at <paramref name="bpp"/> bits per pixel, each row padded to 4 bytes.</summary>
    static byte[]? ReadBits(nint dc, nint bitmap, int w, int h, ushort bpp)
    {
        var bmi = new BITMAPINFO
        {
            bmiHeader = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h,
                biPlanes = 1, biBitCount = bpp, biCompression = BI_RGB,
            },
        };
        var bits = new byte[(w * bpp + 31) / 32 * 4 * h];
        return GetDIBits(dc, bitmap, 0, (uint)h, bits, ref bmi, DIB_RGB_COLORS) == 0 ? null : bits;
    }

    /// <summary>
    /// Straight-alpha BGRA pixels. A colour bitmap with alpha is used as it is; otherwise the AND
    /// mask decides: 0 draws the XOR colour, 1 over black is transparent, 1 over a colour inverts.
    /// </summary>
    static byte[] ToBgra(byte[] mask, byte[]? color, int w, int h)
    {
        if (color is not null)
            for (var i = 3; i < color.Length; i += 4)
                if (color[i] != 0) return color;
        var maskStride = (w + 31) / 32 * 4;
        bool Bit(int x, int y) => (mask[y * maskStride + x / 8] & (0x80 >> (x % 8))) != 0;
        var px = new byte[w * h * 4];
        var inverted = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                byte b, g, r;
                if (color is not null) { b = color[i]; g = color[i + 1]; r = color[i + 2]; }
                else b = g = r = Bit(x, y + h) ? (byte)255 : (byte)0;
                if (!Bit(x, y)) { px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255; }
                else if ((b | g | r) != 0) { inverted[y * w + x] = true; px[i + 3] = 255; }
            }
        // The white edge keeps inverting shapes (the I-beam) visible on dark backgrounds too.
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (!inverted[y * w + x]) continue;
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                    for (var xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++)
                    {
                        var j = (yy * w + xx) * 4;
                        if (px[j + 3] == 0) { px[j] = px[j + 1] = px[j + 2] = 255; px[j + 3] = 255; }
                    }
            }
        return px;
    }

    static byte[] EncodePng(byte[] bgra, int w, int h)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++) Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally { bmp.UnlockBits(data); }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
