using System.IO;
using System.IO.Compression;
using System.Numerics;
using ZstdSharp;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// The byte half of the lossless frame codecs, shared by the host's encoders and the viewer's
/// decoders. A picture is BGRA32, top-down, rows of width × 4 bytes with no padding.
/// Wire format of the data after the 8-byte width/height header:
///   ScreenFrame, codec Deflate: raw DEFLATE (RFC 1951) of the picture, or a JPEG/PNG file as it is;
///   ScreenFrame, codec Zstd:    one Zstandard frame of the picture;
///   ScreenDelta (always Zstd):  one Zstandard frame of (previous picture XOR this picture).
/// Decoding throws InvalidDataException for corrupt, truncated or wrongly sized data.
/// </summary>
public static class RawFrameCodec
{
    /// <summary>Zstandard level for live frames: speed matters more than size.</summary>
    private const int ZstdLevel = 1;

    /// <summary>Bytes of a width × height picture; refuses sizes no picture can have.</summary>
    public static int FrameLength(int width, int height)
    {
        long n = (long)width * height * 4;
        if (width <= 0 || height <= 0 || n > Array.MaxLength)
            throw new InvalidDataException($"Bad frame size {width}x{height}.");
        return (int)n;
    }

    /// <summary>A JPEG (FF D8 FF) or PNG (89 50 4E 47) file rather than packed pixels.</summary>
    public static bool IsImageFile(ReadOnlySpan<byte> data) =>
        data is [0xFF, 0xD8, 0xFF, ..] || data is [0x89, 0x50, 0x4E, 0x47, ..];

    public static byte[] Deflate(ReadOnlySpan<byte> bgra)
    {
        var ms = new MemoryStream();
        using (var z = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true)) z.Write(bgra);
        return ms.ToArray();
    }

    public static byte[] Inflate(ReadOnlyMemory<byte> data, int width, int height)
    {
        var bgra = new byte[FrameLength(width, height)];
        using var z = new DeflateStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
        // ReadAtLeast stops short on a truncated stream; a stream longer than the picture is as wrong.
        if (z.ReadAtLeast(bgra, bgra.Length, throwOnEndOfStream: false) != bgra.Length || z.ReadByte() >= 0)
            throw new InvalidDataException("Deflate frame does not match its size.");
        return bgra;
    }

    public static byte[] Zstd(ReadOnlySpan<byte> bgra)
    {
        using var c = new Compressor(ZstdLevel);
        return c.Wrap(bgra).ToArray();
    }

    public static byte[] Unzstd(ReadOnlySpan<byte> data, int width, int height)
    {
        var bgra = new byte[FrameLength(width, height)];
        UnzstdInto(data, bgra);
        return bgra;
    }

    /// <summary>The delta from previous to current: Zstandard of their XOR.</summary>
    public static byte[] MakeDelta(ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current)
    {
        if (previous.Length != current.Length) throw new ArgumentException("Pictures differ in size.");
        var x = current.ToArray();
        Xor(previous, x);
        return Zstd(x);
    }

    /// <summary>Turns frame (the previous picture, width × height) into the current one. On
    /// failure frame is left as it was.</summary>
    public static void ApplyDelta(ReadOnlySpan<byte> delta, byte[] frame, int width, int height)
    {
        if (frame.Length != FrameLength(width, height)) throw new InvalidDataException("Delta does not fit the previous frame.");
        var x = new byte[frame.Length];
        UnzstdInto(delta, x);
        Xor(x, frame);
    }

    private static void UnzstdInto(ReadOnlySpan<byte> data, byte[] bgra)
    {
        int n;
        try
        {
            using var d = new Decompressor();
            n = d.Unwrap(data, bgra);
        }
        catch (ZstdException ex) { throw new InvalidDataException("Corrupt Zstandard frame.", ex); }
        if (n != bgra.Length) throw new InvalidDataException("Zstandard frame does not match its size.");
    }

    private static void Xor(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int i = 0;
        for (int step = Vector<byte>.Count; i <= dst.Length - step; i += step)
            (new Vector<byte>(dst[i..]) ^ new Vector<byte>(src[i..])).CopyTo(dst[i..]);
        for (; i < dst.Length; i++) dst[i] ^= src[i];
    }
}
