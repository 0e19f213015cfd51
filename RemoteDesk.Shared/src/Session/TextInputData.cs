using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Session;

/// <summary>
/// Payload carrying unicode text to inject on the other side of the channel.
///
/// Wire: [UInt16 big-endian length][UTF-8 bytes]. Max 65535 bytes; the sender
/// refuses anything larger, and the receiver returns empty text for a payload
/// that is short or whose length runs past its end.
/// </summary>
public readonly record struct TextInputData(string Text)
{
    public byte[] Encode()
    {
        // A null Text encodes as an empty payload of just the two zero length bytes.
        var utf8 = Encoding.UTF8.GetBytes(Text ?? string.Empty);
        // The length must fit the UInt16 prefix; 70000 UTF-8 bytes would wrap to 4464 and corrupt
        // the frame.
        if (utf8.Length > ushort.MaxValue)
        {
            throw new ArgumentException("TextInput too large (>64KB)");
        }
        var buf = new byte[2 + utf8.Length];
        BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)utf8.Length);
        Buffer.BlockCopy(utf8, 0, buf, 2, utf8.Length);
        return buf;
    }

    public static TextInputData Decode(byte[] p)
    {
        // A short or malformed payload becomes empty text rather than throwing.
        if (p == null || p.Length < 2)
        {
            return new TextInputData(string.Empty);
        }

        // Bytes after the declared length are ignored.
        var len = BinaryPrimitives.ReadUInt16BigEndian(p);
        // A zero length yields empty text, the same as an overrun.
        if (len == 0 || 2 + len > p.Length)
        {
            return new TextInputData(string.Empty);
        }
        return new TextInputData(Encoding.UTF8.GetString(p, 2, len));
    }
}
