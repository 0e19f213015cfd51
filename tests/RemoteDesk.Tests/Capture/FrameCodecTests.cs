using RemoteDesk.Client.Session.Capture;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Capture;

public class FrameCodecTests
{
    private const int W = 64, H = 48;

    /// <summary>
    /// Noise fills the first third and a slow ramp the rest, so the data is partly compressible. A
    /// given seed always gives the same bytes.
    /// </summary>
    private static byte[] Picture(int seed)
    {
        var p = new byte[W * H * 4];
        new Random(seed).NextBytes(p.AsSpan(0, p.Length / 3));   // noise on top, flat below
        // i / 256 changes once every 256 bytes, giving long runs of equal values.
        for (int i = p.Length / 3; i < p.Length; i++) p[i] = (byte)(i / 256);
        return p;
    }

    [Fact]
    public void Full_frames_round_trip_through_deflate_and_zstd()
    {
        var pic = Picture(1);
        Assert.Equal(pic, RawFrameCodec.Inflate(RawFrameCodec.Deflate(pic), W, H));
        Assert.Equal(pic, RawFrameCodec.Unzstd(RawFrameCodec.Zstd(pic), W, H));
    }

    [Fact]
    public void A_delta_turns_the_previous_picture_into_the_current_one()
    {
        var previous = Picture(1);
        var current = (byte[])previous.Clone();
        // One byte near the start and the very last byte change, so the delta must reach the end
        // of the buffer.
        current[100] ^= 0x5A; current[^1] = 7;

        var frame = (byte[])previous.Clone();
        RawFrameCodec.ApplyDelta(RawFrameCodec.MakeDelta(previous, current), frame, W, H);

        Assert.Equal(current, frame);
    }

    public static TheoryData<string, string> Damage => new()
    {
        { "deflate", "truncated" }, { "deflate", "corrupt" }, { "deflate", "other size" },
        { "zstd", "truncated" }, { "zstd", "corrupt" }, { "zstd", "other size" },
        { "delta", "truncated" }, { "delta", "corrupt" }, { "delta", "other size" },
    };

    [Theory, MemberData(nameof(Damage))]
    public void Damaged_frames_are_refused_and_leave_the_picture_alone(string codec, string damage)
    {
        var pic = Picture(2);
        var data = codec switch
        {
            "deflate" => RawFrameCodec.Deflate(pic),
            "zstd" => RawFrameCodec.Zstd(pic),
            _ => RawFrameCodec.MakeDelta(Picture(3), pic),
        };
        if (damage == "truncated") data = data[..(data.Length / 2)];
        // Leaves the first four bytes as they are and flips every third byte after them, so the
        // damage sits in the body rather than at the start.
        if (damage == "corrupt") for (int i = 4; i < data.Length; i += 3) data[i] ^= 0xFF;
        // One row short: the data is intact, but it no longer matches W × H × 4 bytes.
        int h = damage == "other size" ? H - 1 : H;
        var frame = Picture(3);

        Assert.Throws<InvalidDataException>(() =>
        {
            if (codec == "deflate") RawFrameCodec.Inflate(data, W, h);
            else if (codec == "zstd") RawFrameCodec.Unzstd(data, W, h);
            else RawFrameCodec.ApplyDelta(data, frame, W, h);
        });
        // A refused delta must not have written any byte into frame. A fresh Picture(3) gives the
        // bytes it started with.
        Assert.Equal(Picture(3), frame);
    }

    [Theory]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, true)]       // JPEG
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D }, true)] // PNG
    [InlineData(new byte[] { 0xFF, 0xD8, 0x00, 0x00 }, false)]
    public void Full_frames_that_are_image_files_are_told_from_packed_pixels(byte[] head, bool image) =>
        Assert.Equal(image, RawFrameCodec.IsImageFile(head));

    [Theory]
    [InlineData(FrameCodec.H264, typeof(H264VideoDecoder))]
    [InlineData(FrameCodec.Zstd, typeof(ZstdFrameDecoder))]
    [InlineData(FrameCodec.Deflate, typeof(FullFrameDecoder))]
    [InlineData(FrameCodec.Jpeg, typeof(FullFrameDecoder))]
    [InlineData(FrameCodec.Compound, typeof(FullFrameDecoder))]
    public void The_factory_picks_the_decoder_each_codec_needs(FrameCodec codec, Type expected)
    {
        using var decoder = VideoCodecFactory.CreateDecoder(codec);
        Assert.IsType(expected, decoder);
        Assert.Equal(codec, decoder.Codec);   // else ViewerSession.EnsureDecoder rebuilds it every frame
    }
}
