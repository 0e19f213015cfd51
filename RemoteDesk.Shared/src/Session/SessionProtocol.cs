/*
 * Encodes and decodes the binary payloads carried inside session messages, and the outer frame
 * that carries them. SessionProtocol.Write and Read put a 1-byte message type and a 4-byte
 * big-endian length before each payload. The caller then passes the payload bytes to the payload
 * class that matches the type. Most payloads are fixed big-endian fields written with
 * BinaryPrimitives, often followed by a raw byte tail. Hello and the tunnel payloads use
 * BinaryWriter instead, so their integers are little-endian and their strings carry a length
 * prefix. The settings block comes in three sizes, and Hello decoding tries the current layout
 * before falling back to the older 12-byte one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RemoteDesk.Shared.Session;

/// <summary>تنظیمات فعال session.</summary>
public readonly record struct SessionSettingsPayload(int Quality, int TargetFps, int Monitor,
    FrameCodec Codec = FrameCodec.Jpeg)
{
    /// <summary>
    /// Encode writes Size bytes. LegacySize is both the old block length and the index of the codec
    /// byte. UpdateSize adds the flag byte at index Size.
    /// </summary>
    public const int Size = 13; // quality(4)+fps(4)+monitor(4)+codec(1) — سازگار با قدیمی(12) از طریق Codec پیش‌فرض
    public const int LegacySize = 12;
    public const int UpdateSize = 14;

    // بایت اندیس ۱۳ (فقط در EncodeUpdate) پرچم ثابت‌کیفیت است.
    // bit0=مقدار ثبت شده، bit1 خود مقدار. نبودن بایت یعنی null.
    private const byte FlagHasStable = 1;
    /// <summary>
    /// Flag byte values: StableQuality true gives 3, false gives 1, and null gives 0.
    /// </summary>
    private const byte FlagStable = 2;

    /// <summary>
    /// Writes bytes 0 to 12, so dst must hold at least 13 bytes or the calls throw.
    /// </summary>
    public void WriteTo(Span<byte> dst)
    {
        BinaryPrimitives.WriteInt32BigEndian(dst, Quality);
        BinaryPrimitives.WriteInt32BigEndian(dst[4..], TargetFps);
        BinaryPrimitives.WriteInt32BigEndian(dst[8..], Monitor);
        dst[LegacySize] = (byte)Codec;
    }

    public byte[] Encode()
    {
        var p = new byte[Size];
        WriteTo(p);
        return p;
    }

    /// <summary>وضعیت ثابت‌بودن کیفیت برای مسیرهای تنظیمات/زنده؛ null یعنی همتای قدیمی.</summary>
    public bool? StableQuality { get; init; }

    /// <summary>Frame بدون handshake فقط برای مسیرهای مدیریت تنظیمات؛ پرچم اختیاری ثابت‌کیفیت را حفظ می‌کند.</summary>
    public byte[] EncodeUpdate()
    {
        // Fills the first 13 bytes the same way as Encode, then stores the flag byte at index 13.
        var p = new byte[UpdateSize];
        WriteTo(p);
        byte flags = 0;
        // When StableQuality is null, flags stays 0. Read turns that back into null because bit0
        // is clear.
        if (StableQuality is { } stable)
            flags = (byte)(FlagHasStable | (stable ? FlagStable : 0));
        p[Size] = flags;
        return p;
    }

    /// <summary>
    /// Accepts 12, 13 or 14 or more bytes, and fewer than 12 throws. The codec value is cast
    /// without checking whether it is defined; HelloPayload.Decode does that check. Bytes past
    /// index 13 are ignored.
    /// </summary>
    public static SessionSettingsPayload Read(ReadOnlySpan<byte> src)
    {
        int q = BinaryPrimitives.ReadInt32BigEndian(src);
        int fps = BinaryPrimitives.ReadInt32BigEndian(src[4..]);
        int mon = BinaryPrimitives.ReadInt32BigEndian(src[8..]);
        // A 12-byte source gives codec value 0. A 13-byte source takes the codec from src[12].
        var codec = (FrameCodec)(src.Length >= Size ? src[LegacySize] : 0);
        bool? stable = null;
        // The flag byte is only examined in a 14-byte or longer source, so 12- and 13-byte blocks
        // always decode with StableQuality null.
        if (src.Length >= UpdateSize && (src[Size] & FlagHasStable) != 0)
            stable = (src[Size] & FlagStable) != 0;
        return new SessionSettingsPayload(q, fps, mon, codec) { StableQuality = stable };
    }

    public static SessionSettingsPayload Decode(byte[] p) => Read(p);
}

/// <summary>Hello برای یک نشست.</summary>
public readonly record struct HelloPayload(string Token, string PasswordHash, string ViewerName,
    string MachineName, SessionSettingsPayload Settings)
{
    private const byte QualityMarker = 81; // 'Q'

    /// <summary>
    /// When this is null, Encode writes no marker and no quality block.
    /// </summary>
    public QualityStrategy? Quality { get; init; }

    /// <summary>
    /// Layout: the 13-byte settings block with no length prefix, then four strings each with
    /// BinaryWriter's 7-bit length prefix, then optionally the marker and the quality bytes.
    /// Settings.Encode leaves out the StableQuality flag, and null strings are written as empty.
    /// </summary>
    public byte[] Encode()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(Settings.Encode());
        bw.Write(Token ?? ""); bw.Write(PasswordHash ?? ""); bw.Write(ViewerName ?? ""); bw.Write(MachineName ?? "");
        if (Quality is { } nq) { bw.Write(QualityMarker); bw.Write(nq.Encode()); }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Tries the 13-byte settings layout first. Any exception or failed check inside the try
    /// rewinds and re-reads the payload with the 12-byte layout. Exceptions in that fallback are
    /// not caught.
    /// </summary>
    public static HelloPayload Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        SessionSettingsPayload settings;
        string token, hash, name, machine;
        try
        {
            // Legacy peers wrote only the 12-byte settings block. Here the 13th byte is really the
            // first byte of the token's length prefix, so an unknown codec value, strings that
            // overrun the payload, or a remainder that is neither empty nor the 5-byte quality
            // block send decoding to the fallback below (a short token's length reads as a codec).
            settings = SessionSettingsPayload.Read(br.ReadBytes(SessionSettingsPayload.Size));
            // A codec byte outside FrameCodec suggests this is really a legacy payload, where that
            // byte starts the token's length prefix.
            if (!Enum.IsDefined(settings.Codec))
                throw new InvalidDataException();
            token = br.ReadString(); hash = br.ReadString(); name = br.ReadString(); machine = br.ReadString();
            // After the four strings, the only remainders accepted are none at all or exactly 5
            // bytes starting with the marker.
            var rest = ms.Length - ms.Position;
            if (rest != 0 && (rest != 5 || p[ms.Position] != QualityMarker))
                throw new InvalidDataException();
        }
        catch
        {
            // Rewinding and reading only LegacySize bytes makes Read return codec value 0. Every
            // string is then re-read from offset 12.
            ms.Position = 0;
            settings = SessionSettingsPayload.Read(br.ReadBytes(SessionSettingsPayload.LegacySize));
            token = br.ReadString(); hash = br.ReadString(); name = br.ReadString(); machine = br.ReadString();
        }
        QualityStrategy? quality = null;
        // Reached after either path. In the legacy path, if 5 or more bytes remain but the first
        // one is not the marker, that byte is consumed and Quality stays null. The decoder always
        // reads exactly 4 bytes after the marker.
        if (ms.Length - ms.Position >= 5 && br.ReadByte() == QualityMarker)
            quality = QualityStrategy.Decode(br.ReadBytes(4));
        return new HelloPayload(token, hash, name, machine, settings)
        { Quality = quality };
    }
}

/// <summary>کلیپ‌بورد (متن) با UTF-8.</summary>
public static class ClipboardPayload
{
    /// <summary>
    /// Null text is sent as an empty payload, and an empty payload decodes to an empty string.
    /// </summary>
    public static byte[] Encode(string text) => Encoding.UTF8.GetBytes(text ?? "");
    public static string Decode(byte[] p) => Encoding.UTF8.GetString(p);
}

/// <summary>چت درون نشست — پیام UTF-8 بین ناظر و میزبان.</summary>
public static class ChatPayload
{
    /// <summary>
    /// Same scheme as the clipboard text: plain UTF-8 with no length prefix, because the frame
    /// length bounds the text.
    /// </summary>
    public static byte[] Encode(string text) => Encoding.UTF8.GetBytes(text ?? "");
    public static string Decode(byte[] p) => Encoding.UTF8.GetString(p);
}

/// <summary>پایان گفت‌وگو.</summary>
public static class ByePayload
{
    /// <summary>
    /// The reason is plain UTF-8, and a null reason is sent as zero bytes.
    /// </summary>
    public static byte[] Encode(string reason) => Encoding.UTF8.GetBytes(reason ?? "");
    public static string Decode(byte[] p) => Encoding.UTF8.GetString(p);
}

/// <summary>موقعیت ماوس در مختصات نرمال‌شده ٠..١.</summary>
public static class CursorPosPayload
{
    /// <summary>
    /// 9 bytes: x as a big-endian float at 0, y at 4, and the visibility byte at 8.
    /// </summary>
    public static byte[] Encode(float x, float y, bool visible)
    {
        var p = new byte[9];
        BinaryPrimitives.WriteSingleBigEndian(p, x);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(4), y);
        p[8] = (byte)(visible ? 1 : 0);
        return p;
    }

    /// <summary>
    /// There is no length check, so a payload shorter than 9 bytes throws. Any nonzero last byte
    /// counts as visible.
    /// </summary>
    public static (float x, float y, bool visible) Decode(byte[] p) =>
        (BinaryPrimitives.ReadSingleBigEndian(p),
         BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)),
         p[8] != 0);
}

/// <summary>
/// Layout is width (4) + height (4) + image bytes, with both integers big-endian.
/// </summary>
public static class ScreenFramePayload
{
    public static byte[] Encode(int width, int height, byte[] jpeg)
    {
        var p = new byte[8 + jpeg.Length];
        BinaryPrimitives.WriteInt32BigEndian(p, width);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), height);
        jpeg.CopyTo(p, 8);
        return p;
    }

    /// <summary>
    /// The returned memory is a view over p, not a copy, so p must stay unchanged while the image
    /// is used. A payload shorter than 8 bytes gives zero dimensions and empty data instead of
    /// throwing.
    /// </summary>
    public static (int width, int height, ReadOnlyMemory<byte> jpeg) Decode(byte[] p)
    {
        if (p.Length < 8) return (0, 0, ReadOnlyMemory<byte>.Empty);
        int w = BinaryPrimitives.ReadInt32BigEndian(p);
        int h = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
        return (w, h, new ReadOnlyMemory<byte>(p, 8, p.Length - 8));
    }
}

/// <summary>فریم دلتا: عرض(4) + ارتفاع(4) + داده.</summary>
public static class ScreenDeltaPayload
{
    /// <summary>
    /// Same byte layout as ScreenFramePayload, so only the message type tells the two apart.
    /// </summary>
    public static byte[] Encode(int width, int height, byte[] deltaData)
    {
        var p = new byte[8 + deltaData.Length];
        BinaryPrimitives.WriteInt32BigEndian(p, width);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), height);
        deltaData.CopyTo(p, 8);
        return p;
    }

    /// <summary>
    /// An exactly 8-byte payload decodes to its dimensions with empty delta data. The data is a
    /// view over p.
    /// </summary>
    public static (int width, int height, ReadOnlyMemory<byte> deltaData) Decode(byte[] p)
    {
        if (p.Length < 8) return (0, 0, ReadOnlyMemory<byte>.Empty);
        int w = BinaryPrimitives.ReadInt32BigEndian(p);
        int h = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
        return (w, h, new ReadOnlyMemory<byte>(p, 8, p.Length - 8));
    }
}

/// <summary>
/// فریم ویدیویی H264. پرچم بیت۰: نقطه دسترس تصادفی (IDR). بدون هر پرچم P است.
/// </summary>
public static class H264FramePayload
{
    /// <summary>
    /// Decode tests only bit 0, so any other bits set in the flag byte are ignored.
    /// </summary>
    public const byte FlagIdr = 0x01;

    public static byte[] Encode(int width, int height, bool isKeyframe, byte[] nal)
    {
        // The header is 9 bytes: width, height, and the flag byte at index 8.
        var p = new byte[9 + nal.Length];
        BinaryPrimitives.WriteInt32BigEndian(p, width);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), height);
        p[8] = (byte)(isKeyframe ? FlagIdr : 0);
        nal.CopyTo(p, 9);
        return p;
    }

    public static (int width, int height, bool isKeyframe, ReadOnlyMemory<byte> nal) Decode(byte[] p)
    {
        // A payload shorter than the 9-byte header decodes as a zero-sized non-keyframe with no
        // data.
        if (p.Length < 9) return (0, 0, false, ReadOnlyMemory<byte>.Empty);
        int w = BinaryPrimitives.ReadInt32BigEndian(p);
        int h = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
        bool key = (p[8] & FlagIdr) != 0;
        return (w, h, key, new ReadOnlyMemory<byte>(p, 9, p.Length - 9));
    }
}

/// <summary>PNG شکل ماوس با hotspot.</summary>
public static class CursorShapePayload
{
    public static byte[] Encode(int hotspotX, int hotspotY, int width, int height, byte[] png)
    {
        // The header is 16 bytes in the order hotspotX, hotspotY, width, height, all big-endian,
        // followed by the PNG bytes.
        var p = new byte[16 + png.Length];
        BinaryPrimitives.WriteInt32BigEndian(p, hotspotX);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), hotspotY);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(8), width);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(12), height);
        png.CopyTo(p, 16);
        return p;
    }

    public static (int hotspotX, int hotspotY, int width, int height, ReadOnlyMemory<byte> png) Decode(byte[] p)
    {
        // A payload shorter than 16 bytes gives all zeros and no image. Otherwise the PNG is a
        // view over p from offset 16.
        if (p.Length < 16) return (0, 0, 0, 0, ReadOnlyMemory<byte>.Empty);
        int x = BinaryPrimitives.ReadInt32BigEndian(p);
        int y = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
        int w = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(8));
        int h = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(12));
        return (x, y, w, h, new ReadOnlyMemory<byte>(p, 16, p.Length - 16));
    }
}

/// <summary>شروع انتقال گروهی فایل — هدر انتقال.</summary>
public static class ClipboardFilesStartPayload
{
    /// <summary>
    /// 16 bytes: groupId and fileCount as 32-bit values, and totalBytes as 64-bit so totals above 2
    /// GiB fit.
    /// </summary>
    public static byte[] Encode(int groupId, int fileCount, long totalBytes)
    {
        var p = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(p, groupId);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), fileCount);
        BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(8), totalBytes);
        return p;
    }

    /// <summary>
    /// There is no length check, so a payload shorter than 16 bytes throws.
    /// </summary>
    public static (int groupId, int fileCount, long totalBytes) Decode(byte[] p) =>
        (BinaryPrimitives.ReadInt32BigEndian(p),
         BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4)),
         BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(8)));
}

/// <summary>پیشنمایش کلیپ‌بورد فایل — فقط نام و حجم (قبل از شروع انتقال).</summary>
public static class ClipboardOfferPayload
{
    /// <summary>
    /// Layout: offerId (4) and count (4), then for each file a 16-bit name length, the UTF-8 name,
    /// and a 64-bit size, all big-endian.
    /// </summary>
    public static byte[] Encode(int offerId, IReadOnlyList<(string name, long size)> files)
    {
        using var ms = new MemoryStream();
        // One 8-byte scratch span is reused for every field, and only its first 2, 4 or 8 bytes
        // are written out each time.
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(buf, offerId);
        ms.Write(buf[..4]);
        BinaryPrimitives.WriteInt32BigEndian(buf, files.Count);
        ms.Write(buf[..4]);
        foreach (var (name, size) in files)
        {
            var nb = Encoding.UTF8.GetBytes(name ?? "");
            BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)Math.Min(nb.Length, ushort.MaxValue));
            ms.Write(buf[..2]);
            ms.Write(nb);
            BinaryPrimitives.WriteInt64BigEndian(buf, size);
            ms.Write(buf[..8]);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Decoding is lenient. A header shorter than 8 bytes gives offerId 0 and an empty list.
    /// Parsing stops at count or at the first truncated entry and keeps the entries read so far.
    /// For example, count 3 with only two complete entries yields two files, and a negative count
    /// yields none.
    /// </summary>
    public static (int offerId, List<(string name, long size)> files) Decode(byte[] p)
    {
        var list = new List<(string, long)>();
        if (p.Length < 8) return (0, list);
        int offerId = BinaryPrimitives.ReadInt32BigEndian(p);
        int count = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
        int pos = 8;
        for (int i = 0; i < count && pos + 2 <= p.Length; i++)
        {
            int nl = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(pos));
            pos += 2;
            // Checks that the whole name and its 8-byte size fit before reading either one.
            if (pos + nl + 8 > p.Length) break;
            string name = Encoding.UTF8.GetString(p, pos, nl);
            pos += nl;
            long size = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(pos));
            pos += 8;
            list.Add((name, size));
        }
        return (offerId, list);
    }
}

/// <summary>درخواست دریافت فایل‌های یک پیشنهاد کلیپ‌بورد.</summary>
public static class ClipboardRequestPayload
{
    public static byte[] Encode(int offerId)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(p, offerId);
        return p;
    }

    /// <summary>
    /// A payload shorter than 4 bytes decodes to 0 instead of throwing.
    /// </summary>
    public static int Decode(byte[] p) => p.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(p) : 0;
}

/// <summary>پایان انتقال گروهی فایل.</summary>
public static class ClipboardFilesEndPayload
{
    public static byte[] Encode(int groupId)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(p, groupId);
        return p;
    }

    /// <summary>
    /// Unlike ClipboardRequestPayload.Decode, this has no length check and throws on fewer than 4
    /// bytes.
    /// </summary>
    public static int Decode(byte[] p) => BinaryPrimitives.ReadInt32BigEndian(p);
}

/// <summary>پوشش فریم نشست: نوع(1) + طول(4) + payload.</summary>
public static class SessionProtocol
{
    /// <summary>
    /// The limit is 104,857,600 bytes. Read checks it before allocating, so a corrupt length cannot
    /// force a huge buffer.
    /// </summary>
    private const int MaxPayload = 100 * 1024 * 1024;

    /// <summary>
    /// Writes the 5-byte header, then the payload if it is not empty, and flushes so each message
    /// leaves right away.
    /// </summary>
    public static void Write(Stream stream, SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        Span<byte> h = stackalloc byte[5];
        h[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(h[1..], payload.Length);
        stream.Write(h);
        if (payload.Length > 0) stream.Write(payload);
        stream.Flush();
    }

    /// <summary>
    /// ReadExactly throws EndOfStreamException if the stream ends inside the header or payload. The
    /// type byte is cast without checking that it is defined.
    /// </summary>
    public static (SessionMessageType type, byte[] payload) Read(Stream stream)
    {
        var h = new byte[5];
        stream.ReadExactly(h);
        var type = (SessionMessageType)h[0];
        int len = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(1));
        if (len < 0 || len > MaxPayload) throw new InvalidDataException($"طول payload نامعتبر: {len}");
        // Zero-length payloads share the empty array instead of allocating.
        var payload = len == 0 ? Array.Empty<byte>() : new byte[len];
        if (len > 0) stream.ReadExactly(payload);
        return (type, payload);
    }
}

/// <summary>باز کردن تونل TCP به host:port.</summary>
public static class TunnelOpenPayload
{
    /// <summary>
    /// Uses BinaryWriter, so tunnelId and port are little-endian, unlike the big-endian payloads.
    /// The host string carries a 7-bit length prefix.
    /// </summary>
    public static byte[] Encode(int tunnelId, string host, int port)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(tunnelId);
        bw.Write(host ?? "");
        bw.Write(port);
        bw.Flush();
        return ms.ToArray();
    }

    public static (int tunnelId, string host, int port) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        // Tuple elements are evaluated left to right, so the reads follow the order in which
        // Encode wrote the fields.
        return (br.ReadInt32(), br.ReadString(), br.ReadInt32());
    }
}

/// <summary>نتیجه باز کردن تونل TCP.</summary>
public static class TunnelAckPayload
{
    /// <summary>
    /// Layout: tunnelId (4, little-endian), ok as one byte, then the error string with a length
    /// prefix. A null error is sent as empty.
    /// </summary>
    public static byte[] Encode(int tunnelId, bool ok, string error)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(tunnelId);
        bw.Write(ok);
        bw.Write(error ?? "");
        bw.Flush();
        return ms.ToArray();
    }

    public static (int tunnelId, bool ok, string error) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        return (br.ReadInt32(), br.ReadBoolean(), br.ReadString());
    }
}
