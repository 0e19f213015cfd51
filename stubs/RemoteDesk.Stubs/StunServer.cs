// Stand-in STUN server for PeldeNor (not the real service): binding answers on StunPort and StunAltPort.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RemoteDesk.Stubs;

/// <summary>
/// Stand-in STUN server (not a real STUN service): answers RFC 5389 Binding requests with an
/// XOR-MAPPED-ADDRESS on UDP StunPort, and the same on StunAltPort, the second port the client's
/// NAT type test asks (StunPort + 1). IPv4 on loopback; attributes of requests are ignored.
/// </summary>
public sealed class StunServer(StubSettings settings) : BackgroundService
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort XorMappedAddress = 0x0020;

    private readonly List<UdpClient> _sockets = new();

    /// <summary>The ports are bound here, so they are open once the host has started.</summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, settings.StunPort)));
        _sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, settings.StunAltPort)));
        return base.StartAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(_sockets.Select(s => ServeAsync(s, stoppingToken)));

    private static async Task ServeAsync(UdpClient udp, CancellationToken ct)
    {
        using (udp)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { continue; }
                var answer = Answer(r.Buffer, r.RemoteEndPoint);
                if (answer == null) continue;
                try { await udp.SendAsync(answer, r.RemoteEndPoint, ct); }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { }
            }
        }
    }

    /// <summary>
    /// A Binding success response for a well-formed Binding request (RFC 5389 §6: top two bits
    /// zero, the magic cookie, a length that covers the attributes in whole 4-byte words); null
    /// for anything else, which is dropped.
    /// </summary>
    private static byte[]? Answer(byte[] req, IPEndPoint from)
    {
        if (req.Length < 20 || (req[0] & 0xC0) != 0) return null;
        if (BinaryPrimitives.ReadUInt16BigEndian(req) != BindingRequest) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(req.AsSpan(4)) != MagicCookie) return null;
        int len = BinaryPrimitives.ReadUInt16BigEndian(req.AsSpan(2));
        if (len % 4 != 0 || 20 + len != req.Length) return null;
        if (from.Address.AddressFamily != AddressFamily.InterNetwork) return null;

        // Header echoing the transaction id, then XOR-MAPPED-ADDRESS (RFC 5389 §15.2): a zero
        // byte, family 0x01, the port XOR the cookie's top 16 bits, the address XOR the cookie.
        var res = new byte[20 + 4 + 8];
        BinaryPrimitives.WriteUInt16BigEndian(res, BindingSuccess);
        BinaryPrimitives.WriteUInt16BigEndian(res.AsSpan(2), 4 + 8);
        BinaryPrimitives.WriteUInt32BigEndian(res.AsSpan(4), MagicCookie);
        req.AsSpan(8, 12).CopyTo(res.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(res.AsSpan(20), XorMappedAddress);
        BinaryPrimitives.WriteUInt16BigEndian(res.AsSpan(22), 8);
        res[25] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(res.AsSpan(26), (ushort)(from.Port ^ (MagicCookie >> 16)));
        uint ip = BinaryPrimitives.ReadUInt32BigEndian(from.Address.GetAddressBytes());
        BinaryPrimitives.WriteUInt32BigEndian(res.AsSpan(28), ip ^ MagicCookie);
        return res;
    }
}
