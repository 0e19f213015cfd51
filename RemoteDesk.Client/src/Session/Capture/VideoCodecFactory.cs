using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>The codec pair for each FrameCodec. Constructing one touches neither WPF, GDI+ nor
/// Media Foundation; that happens on the first frame.</summary>
public static class VideoCodecFactory
{
    /// <summary>The viewer asks for H264, Zstd, or Deflate for every other full frame.</summary>
    public static IVideoDecoder CreateDecoder(FrameCodec codec) => codec switch
    {
        FrameCodec.H264 => new H264VideoDecoder(),
        FrameCodec.Zstd => new ZstdFrameDecoder(),
        _ => new FullFrameDecoder(codec),
    };

    public static IVideoEncoder CreateEncoder(FrameCodec codec) => codec switch
    {
        FrameCodec.H264 => new H264VideoEncoder(),
        FrameCodec.Zstd => new ZstdFrameEncoder(),
        _ => new FullFrameEncoder(codec),
    };
}
