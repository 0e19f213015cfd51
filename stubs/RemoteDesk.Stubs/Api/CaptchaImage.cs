// Stand-in for PeldeNor's HTTP API (not the real service): the captcha picture.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesk.Stubs;

/// <summary>
/// Draws digits in a 3×5 block font, each scaled up and shifted a little, over speckles, and
/// encodes the picture as an 8-bit greyscale PNG (no drawing library is needed).
/// </summary>
internal static class CaptchaImage
{
    // Rows of each digit, top to bottom, 3 bits each (left bit first).
    private static readonly int[][] Font =
    {
        new[] { 7, 5, 5, 5, 7 }, new[] { 2, 6, 2, 2, 7 }, new[] { 7, 1, 7, 4, 7 }, new[] { 7, 1, 7, 1, 7 }, new[] { 5, 5, 7, 1, 1 },
        new[] { 7, 4, 7, 1, 7 }, new[] { 7, 4, 7, 5, 7 }, new[] { 7, 1, 1, 1, 1 }, new[] { 7, 5, 7, 5, 7 }, new[] { 7, 5, 7, 1, 7 },
    };

    private const int Scale = 6, Cell = 4 * Scale, Pad = 10;

    public static byte[] Render(string digits)
    {
        int w = digits.Length * Cell + 2 * Pad - Scale, h = 5 * Scale + 2 * Pad;
        var px = new byte[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = (byte)(RandomNumberGenerator.GetInt32(8) == 0 ? 150 + RandomNumberGenerator.GetInt32(80) : 255);
        for (int d = 0; d < digits.Length; d++)
        {
            var glyph = Font[digits[d] - '0'];
            int x0 = Pad + d * Cell, y0 = Pad + RandomNumberGenerator.GetInt32(-Pad / 2, Pad / 2 + 1);
            for (int row = 0; row < 5; row++)
                for (int col = 0; col < 3; col++)
                    if ((glyph[row] >> (2 - col) & 1) != 0)
                        for (int y = 0; y < Scale; y++)
                            for (int x = 0; x < Scale; x++)
                                px[(y0 + row * Scale + y) * w + x0 + col * Scale + x] = 30;
        }
        return Png(w, h, px);
    }

    /// <summary>PNG (ISO/IEC 15948): signature, IHDR, one zlib IDAT of filter-0 rows, IEND.</summary>
    private static byte[] Png(int w, int h, byte[] grey)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                z.Write(grey, y * w, w);
            }
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; // bit depth; colour type 0 (greyscale), compression, filter and interlace 0
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> n = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
        s.Write(n);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(n, Crc32(body));
        s.Write(n);
    }

    private static uint Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
