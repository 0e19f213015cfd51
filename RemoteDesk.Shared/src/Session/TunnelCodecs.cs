using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Session;

/// <summary>
/// Tunnel data and close frames, and the host's list of services worth tunnelling. Same
/// conventions as TunnelOpenPayload: ints little-endian, strings length-prefixed UTF-8.
/// TunnelData: [tunnelId:4][bytes]. TunnelClose: [tunnelId:4].
/// ServiceList: [count:4][count × [kind][name][host][port:4][detail]].
/// </summary>
public static class TunnelDataPayload
{
    public static byte[] Encode(int tunnelId, ReadOnlySpan<byte> data)
    {
        var p = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(p, tunnelId);
        data.CopyTo(p.AsSpan(4));
        return p;
    }

    /// <summary>The data is a view over <paramref name="p"/>; fewer than 4 bytes throw.</summary>
    public static (int tunnelId, ReadOnlyMemory<byte> data) Decode(byte[] p) =>
        (BinaryPrimitives.ReadInt32LittleEndian(p), new ReadOnlyMemory<byte>(p, 4, p.Length - 4));
}

public static class TunnelClosePayload
{
    public static byte[] Encode(int tunnelId)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(p, tunnelId);
        return p;
    }

    public static int Decode(byte[] p) => BinaryPrimitives.ReadInt32LittleEndian(p);
}

/// <summary>A service on the host that a tunnel can reach (a SQL Server instance, a listening
/// port); a port of 0 or less marks a printer, which is listed but not tunnelled.</summary>
public sealed class RemoteService
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Detail { get; set; } = "";
}

public static class ServiceListPayload
{
    public static byte[] Encode(IReadOnlyList<RemoteService> services)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(services.Count);
        foreach (var s in services)
        {
            bw.Write(s.Kind ?? ""); bw.Write(s.Name ?? ""); bw.Write(s.Host ?? "");
            bw.Write(s.Port);
            bw.Write(s.Detail ?? "");
        }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>A truncated list throws EndOfStreamException.</summary>
    public static List<RemoteService> Decode(byte[] p)
    {
        var list = new List<RemoteService>();
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
            list.Add(new RemoteService
            {
                Kind = br.ReadString(), Name = br.ReadString(), Host = br.ReadString(),
                Port = br.ReadInt32(), Detail = br.ReadString()
            });
        return list;
    }
}
