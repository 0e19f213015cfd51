using System.Drawing;
using System.Windows.Media.Imaging;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>Grabs one monitor (DXGI or GDI). The bitmap CaptureFrame returns belongs to the
/// capturer and is reused for the next frame; callers must not dispose it.</summary>
public interface IScreenCapturer : IDisposable
{
    Size ScreenSize { get; }
    int ScalePercent { get; }
    Bitmap CaptureFrame();
}

/// <summary>One encoded picture and the message that carries it; empty Data means nothing to send.</summary>
public sealed record EncodedFrame(SessionMessageType Type, int Width, int Height, bool IsKeyframe, byte[] Data);

/// <summary>Turns captured frames into session messages (host side).</summary>
public interface IVideoEncoder : IDisposable
{
    FrameCodec Codec { get; }
    int TargetFps { get; set; }
    Action<string>? Log { get; set; }
    EncodedFrame Encode(Bitmap frame, int quality);
    void ForceKeyframe();
}

/// <summary>Turns received frame data back into pictures (viewer side). Codec is the codec the
/// decoder was made for; Decode returns a frozen bitmap, or null when it cannot decode (for a
/// delta: no matching keyframe yet).</summary>
public interface IVideoDecoder : IDisposable
{
    FrameCodec Codec { get; }
    BitmapSource? Decode(ReadOnlyMemory<byte> data, bool isKeyframe, int width, int height);
}
