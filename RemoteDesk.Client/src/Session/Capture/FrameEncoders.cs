using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>Host side of full frames: JPEG at the requested quality for Jpeg/JpegDelta, else Deflate
/// of the BGRA32 picture. Every frame is a ScreenFrame the viewer decodes on its own.</summary>
public sealed class FullFrameEncoder(FrameCodec codec) : IVideoEncoder
{
    public FrameCodec Codec => codec;
    public int TargetFps { get; set; } = 15;
    public Action<string>? Log { get; set; }

    public EncodedFrame Encode(Bitmap frame, int quality)
    {
        byte[] data;
        if (codec is FrameCodec.Jpeg or FrameCodec.JpegDelta)
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
            using var ms = new MemoryStream();
            frame.Save(ms, jpeg, ps);
            data = ms.ToArray();
        }
        else data = RawFrameCodec.Deflate(Pixels.Read(frame, null));
        return new EncodedFrame(SessionMessageType.ScreenFrame, frame.Width, frame.Height, true, data);
    }

    public void ForceKeyframe() { }
    public void Dispose() { }
}

/// <summary>Host side of codec Zstd: a keyframe (ScreenFrame) holds the whole picture, after it each
/// changed picture goes out as a ScreenDelta against the one sent before; an unchanged one sends nothing.</summary>
public sealed class ZstdFrameEncoder : IVideoEncoder
{
    private byte[]? _previous, _spare;
    private int _width, _height;
    private volatile bool _keyframe = true;

    public FrameCodec Codec => FrameCodec.Zstd;
    public int TargetFps { get; set; } = 15;
    public Action<string>? Log { get; set; }

    public void ForceKeyframe() => _keyframe = true;

    public EncodedFrame Encode(Bitmap frame, int quality)
    {
        int w = frame.Width, h = frame.Height;
        var current = Pixels.Read(frame, _spare);
        EncodedFrame result;
        if (_keyframe || _previous is null || w != _width || h != _height)
        {
            _keyframe = false;
            result = new EncodedFrame(SessionMessageType.ScreenFrame, w, h, true, RawFrameCodec.Zstd(current));
        }
        else if (current.AsSpan().SequenceEqual(_previous))
            return new EncodedFrame(SessionMessageType.ScreenDelta, w, h, false, Array.Empty<byte>());
        else result = new EncodedFrame(SessionMessageType.ScreenDelta, w, h, false, RawFrameCodec.MakeDelta(_previous, current));
        (_spare, _previous, _width, _height) = (_previous, current, w, h);
        return result;
    }

    public void Dispose() { }
}

internal static class Pixels
{
    /// <summary>The bitmap as tight BGRA32 rows, into reuse when it has the right size.</summary>
    public static byte[] Read(Bitmap frame, byte[]? reuse)
    {
        int w = frame.Width, h = frame.Height, row = w * 4;
        var bgra = reuse?.Length == RawFrameCodec.FrameLength(w, h) ? reuse : new byte[RawFrameCodec.FrameLength(w, h)];
        var data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * row, row);
        }
        finally { frame.UnlockBits(data); }
        return bgra;
    }
}
