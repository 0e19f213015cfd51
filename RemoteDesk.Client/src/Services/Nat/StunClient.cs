/*
 * Finds the public IPv4 address and port a UDP socket is seen from. It sends a STUN Binding
 * Request to each server in turn and parses the first matching success response. DiscoverAsync
 * drives the exchange over the caller's UdpClient. BuildBindingRequest makes the 20-byte header
 * with a random transaction id, and ParseResponse checks that id before extracting the mapped
 * address. Because it reads from the caller's socket, any datagram that arrives during the wait
 * and is not the expected response is consumed and dropped.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RemoteDesk.Client.Services.Nat;

public static class StunClient
{
    /// <summary>
    /// This is the fixed STUN magic cookie. It sits in every header and also masks the XOR-mapped
    /// port and address.
    /// </summary>
    private const uint MagicCookie = 0x2112A442;

    public static async Task<StunResult?> DiscoverAsync(
        UdpClient udp,
        int timeoutMs = 2500,
        CancellationToken ct = default)
        => await DiscoverAsync(udp, DefaultServers, timeoutMs, ct);

    public static IReadOnlyList<(string Host, int Port)> PublicServers => DefaultServers;

    public static async Task<StunResult?> DiscoverAsync(
        UdpClient udp,
        IReadOnlyList<(string Host, int Port)> servers,
        int timeoutMs = 2500,
        CancellationToken ct = default)
    {
        foreach (var (host, port) in servers)
        {
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct);
                // Only an IPv4 address is used, and a host without one is skipped.
                var ip = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip is null) continue;
                var serverEp = new IPEndPoint(ip, port);

                var req = BuildBindingRequest(out var txId);
                await udp.SendAsync(req, req.Length, serverEp);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each server gets its own timeoutMs budget, so the wait for replies can total
                // about servers × timeoutMs, plus DNS time.
                timeoutCts.CancelAfter(timeoutMs);

                while (!timeoutCts.IsCancellationRequested)
                {
                    UdpReceiveResult r;
                    try { r = await udp.ReceiveAsync(timeoutCts.Token); }
                    catch (OperationCanceledException) { break; }

                    var parsed = ParseResponse(r.Buffer, txId);
                    if (parsed != null)
                        return new StunResult(parsed);
                }
            }
            catch { }
        }
        return null;
    }

    internal static byte[] BuildBindingRequest(out byte[] txId)
    {
        var buf = new byte[20];
        // Type 0x0001 is a Binding Request. Length 0 means no attributes follow the 20-byte
        // header.
        BinaryPrimitives.WriteUInt16BigEndian(buf, 0x0001);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(2), 0);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(4), MagicCookie);
        txId = new byte[12];
        RandomNumberGenerator.Fill(txId);
        txId.CopyTo(buf, 8);
        return buf;
    }

    internal static IPEndPoint? ParseResponse(byte[] buf, byte[] expectedTxId)
    {
        if (buf.Length < 20) return null;
        ushort type = BinaryPrimitives.ReadUInt16BigEndian(buf);
        if (type != 0x0101) return null;
        // The 12-byte transaction id at offset 8 must match the request, so replies to other
        // requests are ignored.
        for (int i = 0; i < 12; i++)
            if (buf[8 + i] != expectedTxId[i]) return null;

        ushort msgLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2));
        int pos = 20;
        // Attributes are read only up to the declared message length, clipped to the bytes
        // actually received.
        int end = Math.Min(buf.Length, 20 + msgLen);
        while (pos + 4 <= end)
        {
            ushort attrType = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos));
            ushort attrLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 2));
            int valuePos = pos + 4;
            if (valuePos + attrLen > buf.Length) break;

            if (attrType == 0x0020) return ParseXorMapped(buf, valuePos);
            if (attrType == 0x0001) return ParseMapped(buf, valuePos);

            pos = valuePos + attrLen;
            // Attribute values are padded to 4-byte boundaries. For example, an attribute of
            // length 6 advances pos by 4 + 6 + 2 = 12 bytes.
            if (attrLen % 4 != 0) pos += 4 - (attrLen % 4);
        }
        return null;
    }

    private static IPEndPoint? ParseXorMapped(byte[] buf, int pos)
    {
        byte family = buf[pos + 1];
        if (family != 0x01) return null;
        ushort xorPort = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 2));
        uint xorIp = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(pos + 4));
        // The port is XORed with the cookie's top 16 bits, 0x2112. For example, a value of 0x2113
        // decodes to port 1.
        ushort port = (ushort)(xorPort ^ (MagicCookie >> 16));
        uint ip = xorIp ^ MagicCookie;
        return new IPEndPoint(new IPAddress(new[]
        {
            (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip,
        }), port);
    }

    private static IPEndPoint ParseMapped(byte[] buf, int pos)
    {
        ushort port = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(pos + 2));
        return new IPEndPoint(new IPAddress(buf.AsSpan(pos + 4, 4).ToArray()), port);
    }

    private static readonly (string Host, int Port)[] DefaultServers =
    {
        ("stun.l.google.com", 19302),
        ("stun1.l.google.com", 19302),
        ("stun.cloudflare.com", 3478),
    };
}
