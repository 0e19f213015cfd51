using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>Full frames: a JPEG/PNG file (hosts on codec Jpeg send those) or Deflate-packed BGRA32.</summary>
public sealed class FullFrameDecoder(FrameCodec codec) : IVideoDecoder
{
    public FrameCodec Codec => codec;

    public BitmapSource? Decode(ReadOnlyMemory<byte> data, bool isKeyframe, int width, int height)
    {
        if (data.IsEmpty) return null;
        if (!RawFrameCodec.IsImageFile(data.Span))
            return Frozen(RawFrameCodec.Inflate(data, width, height), width, height);
        var frame = BitmapDecoder.Create(new MemoryStream(data.ToArray()), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>A frozen bitmap of a BGRA32 picture; the fourth byte is ignored, as captures leave it unset.</summary>
    internal static BitmapSource Frozen(byte[] bgra, int width, int height)
    {
        var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bgra, width * 4);
        bmp.Freeze();
        return bmp;
    }

    public void Dispose() { }
}

/// <summary>Zstandard keyframes and XOR deltas (see RawFrameCodec). A delta needs the picture it
/// was made against; without one of the same size Decode returns null and the viewer asks for a keyframe.</summary>
public sealed class ZstdFrameDecoder : IVideoDecoder
{
    private byte[]? _picture;
    private int _width, _height;

    public FrameCodec Codec => FrameCodec.Zstd;

    public BitmapSource? Decode(ReadOnlyMemory<byte> data, bool isKeyframe, int width, int height)
    {
        if (data.IsEmpty) return null;
        if (!isKeyframe && (_picture is null || width != _width || height != _height)) return null;
        try
        {
            if (isKeyframe) { _picture = RawFrameCodec.Unzstd(data.Span, width, height); _width = width; _height = height; }
            else RawFrameCodec.ApplyDelta(data.Span, _picture!, width, height);
        }
        catch
        {
            // Later deltas build on the picture this one should have made, so wait for a keyframe.
            _picture = null;
            throw;
        }
        return FullFrameDecoder.Frozen(_picture!, width, height);
    }

    public void Dispose() { }
}
