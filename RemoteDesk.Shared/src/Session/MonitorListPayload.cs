namespace RemoteDesk.Shared.Session;

/// <summary>
/// LIST payload encoding: [int32 count][per entry: int32 index, int32 width,
/// int32 height, byte isPrimary].
/// </summary>
public static class MonitorListPayload
{
    public static byte[] Encode(IReadOnlyList<MonitorInfo> monitors)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Count comes first so the decoder knows how many 13-byte entries follow.
        bw.Write(monitors.Count);
        foreach (var m in monitors)
        {
            bw.Write(m.Index);
            bw.Write(m.Width);
            bw.Write(m.Height);
            // BinaryWriter writes a bool as one byte, which ReadBoolean expects.
            bw.Write(m.IsPrimary);
        }
        // ToArray sees all bytes after Flush.
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes LIST bytes into a list. An empty list is a valid payload.
    /// </summary>
    public static List<MonitorInfo> Decode(byte[] payload)
    {
        var list = new List<MonitorInfo>();
        using var ms = new MemoryStream(payload);
        using var br = new BinaryReader(ms);
        // The count is trusted as sent: a short payload throws EndOfStreamException from
        // BinaryReader, and a negative count yields an empty list.
        var count = br.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var index = br.ReadInt32();
            var width = br.ReadInt32();
            var height = br.ReadInt32();
            var primary = br.ReadBoolean();
            list.Add(new MonitorInfo(index, width, height, primary));
        }
        return list;
    }
}
