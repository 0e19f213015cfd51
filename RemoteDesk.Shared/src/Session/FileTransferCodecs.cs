/*
 * Encodes and decodes the three payloads of a file transfer. A start message carries an id, a name
 * and a size, each chunk message carries the id and raw bytes, and an end message carries only the
 * id. Start is written with BinaryWriter, which is little-endian and puts a length prefix before
 * the UTF-8 name. Chunk and end write their id big-endian instead, so the formats differ.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RemoteDesk.Shared.Session;

public static class FileStartPayload
{
    public static byte[] Encode(int id, string name, long size)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.UTF8);
        w.Write(id);
        // A null name is written as an empty string, so Decode returns "" and never null.
        w.Write(name ?? "");
        w.Write(size);
        w.Flush();
        return ms.ToArray();
    }

    public static (int Id, string Name, long Size) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var r = new BinaryReader(ms, Encoding.UTF8);
        var id = r.ReadInt32();
        var name = r.ReadString();
        var size = r.ReadInt64();
        return (id, name, size);
    }
}

public static class FileChunkPayload
{
    public static byte[] Encode(int id, byte[] data, int count)
    {
        // Layout is a 4-byte big-endian id followed by the first count bytes of data. For example,
        // count 1000 gives a 1004-byte payload, and a larger reused buffer is fine.
        var p = new byte[4 + count];
        BinaryPrimitives.WriteInt32BigEndian(p, id);
        Array.Copy(data, 0, p, 4, count);
        return p;
    }

    public static (int Id, byte[] Data) Decode(byte[] p)
    {
        var id = BinaryPrimitives.ReadInt32BigEndian(p);
        // The data length comes from the payload length minus the 4 id bytes.
        var data = new byte[p.Length - 4];
        Array.Copy(p, 4, data, 0, data.Length);
        return (id, data);
    }
}

public static class FileEndPayload
{
    public static byte[] Encode(int id)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(p, id);
        return p;
    }

    public static int Decode(byte[] p) => BinaryPrimitives.ReadInt32BigEndian(p);
}
