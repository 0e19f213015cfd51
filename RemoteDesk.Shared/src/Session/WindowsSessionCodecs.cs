using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Session;

/// <summary>One Windows session on the host (the console or a remote-desktop login).</summary>
public sealed record WindowsSessionInfo(int SessionId, string UserName, string WinStationName, bool IsConsole, bool IsCurrent);

/// <summary>
/// SessionList: [count:4][count × [sessionId:4][userName][winStationName][isConsole:1][isCurrent:1]],
/// ints little-endian, strings length-prefixed UTF-8.
/// </summary>
public static class SessionListPayload
{
    public static byte[] Encode(IReadOnlyList<WindowsSessionInfo> sessions)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        // Null user or station names are sent as "", so Decode never returns null for them.
        bw.Write(sessions.Count);
        foreach (var s in sessions)
        {
            bw.Write(s.SessionId);
            bw.Write(s.UserName ?? ""); bw.Write(s.WinStationName ?? "");
            // Each bool takes one byte. Decode treats any non-zero byte as true.
            bw.Write(s.IsConsole); bw.Write(s.IsCurrent);
        }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>A truncated list throws EndOfStreamException.</summary>
    public static List<WindowsSessionInfo> Decode(byte[] p)
    {
        var list = new List<WindowsSessionInfo>();
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        // A negative count yields an empty list, and a count larger than the data throws.
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
            list.Add(new WindowsSessionInfo(br.ReadInt32(), br.ReadString(), br.ReadString(), br.ReadBoolean(), br.ReadBoolean()));
        return list;
    }
}

/// <summary>SelectSession: the Windows session id, 4 bytes little-endian.</summary>
public static class SelectSessionPayload
{
    public static byte[] Encode(int sessionId)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(p, sessionId);
        return p;
    }

    /// <summary>
    /// Fewer than 4 bytes throws, and bytes past the fourth are ignored.
    /// </summary>
    public static int Decode(byte[] p) => BinaryPrimitives.ReadInt32LittleEndian(p);
}
