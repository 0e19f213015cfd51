#nullable enable

using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Relay;

/// <summary>Relä-protokollets konstanter.</summary>
/// <remarks>
/// Wire format (TLS over TCP), both ends in this repository: every frame is
/// [RelayFrameType:1][payload length:4 BE][payload]. A client sends Hello
/// ([Version:1][role:1, 1 = host, 2 = viewer][u16 BE length + UTF-8 token][u16 BE length + UTF-8 client id]);
/// the relay answers Paired (empty) once the host and the viewer with the same token are both there, or
/// Error (UTF-8 text) and closes. Then Data carries one session message, [SessionMessageType:1][payload],
/// forwarded verbatim; KeepAlive is empty and not forwarded; Bye ends the pair.
/// </remarks>
public static class RelayProtocol
{
    public const byte Version = 1;
    /// <summary>
    /// The relay limit is 4 MiB, half of AgentProtocol.MaxPayload, so agent frames near that size
    /// cannot pass a relay in one frame.
    /// </summary>
    public const int MaxFramePayload = 4 * 1024 * 1024;
    /// <summary>
    /// The keepalive interval of 10 s is a third of IdleTimeoutMs, so two keepalives can be lost
    /// before an idle link is dropped.
    /// </summary>
    public const int KeepAliveIntervalMs = 10000;
    public const int IdleTimeoutMs = 30000;
    public const int PairingTimeoutMs = 30000;
    /// <summary>Error text the relay sends when no partner came within the pairing timeout.</summary>
    public const string PairingTimeoutError = "pairing timeout";

    public static byte[] Frame(RelayFrameType type, ReadOnlySpan<byte> payload)
    {
        var f = new byte[5 + payload.Length];
        f[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), payload.Length);
        payload.CopyTo(f.AsSpan(5));
        return f;
    }

    /// <summary>Reads one frame; a length over MaxFramePayload throws InvalidDataException before any payload is read.</summary>
    public static (RelayFrameType Type, byte[] Payload) ReadFrame(Stream stream)
    {
        var h = new byte[5];
        stream.ReadExactly(h);
        int len = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(1));
        if (len < 0 || len > MaxFramePayload) throw new InvalidDataException($"relay frame too large: {len}");
        var payload = len == 0 ? Array.Empty<byte>() : new byte[len];
        stream.ReadExactly(payload);
        return ((RelayFrameType)h[0], payload);
    }

    public static byte[] EncodeHello(bool asHost, string token, string clientId)
    {
        byte[] t = Encoding.UTF8.GetBytes(token), c = Encoding.UTF8.GetBytes(clientId);
        var p = new byte[6 + t.Length + c.Length];
        p[0] = Version;
        p[1] = asHost ? (byte)1 : (byte)2;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)t.Length);
        t.CopyTo(p, 4);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4 + t.Length), (ushort)c.Length);
        c.CopyTo(p, 6 + t.Length);
        return p;
    }

    /// <summary>Throws InvalidDataException on another version or a truncated payload.</summary>
    public static (bool AsHost, string Token, string ClientId) DecodeHello(byte[] p)
    {
        try
        {
            if (p[0] != Version) throw new InvalidDataException($"relay version {p[0]}");
            int tl = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
            int cl = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(4 + tl));
            return (p[1] == 1, Encoding.UTF8.GetString(p, 4, tl), Encoding.UTF8.GetString(p, 6 + tl, cl));
        }
        catch (ArgumentException) { throw new InvalidDataException("bad relay hello"); }
        catch (IndexOutOfRangeException) { throw new InvalidDataException("bad relay hello"); }
    }
}

/// <summary>Ramens typ.</summary>
public enum RelayFrameType : byte
{
    /// <summary>
    /// These byte values are sent in frame headers and must not be renumbered.
    /// </summary>
    Hello = 1,
    Paired = 2,
    Error = 3,
    Data = 4,
    KeepAlive = 5,
    Bye = 6,
}
