/*
 * Converts each remote-filesystem request and response to a byte array and back, and every payload
 * starts with a 4-byte request id followed by fields in a fixed order. Most codecs use a
 * BinaryWriter or BinaryReader over a MemoryStream, and Decode must read fields in exactly the
 * order Encode wrote them. The MkDir, Delete and GetFolder codecs delegate to the ListDir codec,
 * and FolderEnd delegates to FsOk, so each of those pairs shares one byte layout. No state is
 * shared, because each call builds and disposes its own stream.
 */
using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Session;

/// <summary>
/// Dedicated codecs for the remote-filesystem requests and responses, each
/// carrying a request id so a response can be matched to the request it
/// answers.
///
/// wire shape (ints little-endian, strings length-prefixed UTF-8):
///  ListDir: [reqId:4][path].
///  DirListing: [reqId:4][path][count:4][count ×
///    [name][isDirectory:1][size:8][modifiedTicks:8]].
///  FsError: [reqId:4][message].
///  FsOk: [reqId:4 big-endian].
///  GetFile: [reqId:4][sourcePath][destinationName].
///  PutFile: [reqId:4][destinationDir].
///  MkDir / Delete / GetFolder: [reqId:4][path].
///  Rename: [reqId:4][path][newName].
///  FolderStart: [reqId:4][rootName][fileCount:4][totalBytes:8].
///  FolderMkDir: [reqId:4][relativePath].
///  FolderEnd: same as FsOk.
/// </summary>
public static class RemoteListDirPayload
{
    /// <summary>
    /// The id is written as four little-endian bytes and the path as a length-prefixed UTF-8
    /// string; for example, id 7 and path "C:" give 07 00 00 00, then the prefix 02, then the two
    /// UTF-8 bytes, seven bytes in all.
    /// </summary>
    public static byte[] Encode(int requestId, string path)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        // BinaryWriter.Write(string) throws on null, so a null path is sent as an empty string and
        // the receiver gets "" rather than null; the other codecs here follow the same pattern.
        bw.Write(path ?? "");
        return ms.ToArray();
    }

    /// <summary>
    /// Fields are read back in write order, and any bytes after the path are ignored. A payload cut
    /// short makes ReadInt32 or ReadString throw EndOfStreamException instead of returning partial
    /// data.
    /// </summary>
    public static (int RequestId, string Path) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var path = br.ReadString();
        return (requestId, path);
    }
}

/// <summary>
/// One directory entry as carried in DirListing; Size and ModifiedTicks travel as raw 64-bit
/// values, with no conversion in these codecs.
/// </summary>
public readonly record struct RemoteFsItem(string Name, bool IsDirectory, long Size, long ModifiedTicks);

public static class RemoteDirListingPayload
{
    public static byte[] Encode(int requestId, string path, RemoteFsItem[] items)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(path ?? "");
        // The count is written from the array length ahead of the entries, and Decode uses it to
        // know how many entries follow.
        bw.Write(items.Length);
        foreach (var item in items)
        {
            bw.Write(item.Name);
            bw.Write(item.IsDirectory);
            bw.Write(item.Size);
            bw.Write(item.ModifiedTicks);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The count check comes after the path is read, because the bytes left in the stream are only
    /// known once the variable-length path has been consumed.
    /// </summary>
    public static (int RequestId, string Path, RemoteFsItem[] Items) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var path = br.ReadString();
        var count = br.ReadInt32();
        // Each entry takes at least 18 bytes: a 1-byte name prefix, the flag,
        // the size and the timestamp.
        if (count < 0 || count > (ms.Length - ms.Position) / 18)
        {
            throw new InvalidDataException("DirListing entry count does not fit the payload");
        }
        // For example, with 100 bytes left after the count, the bound allows at most 100 / 18 = 5
        // entries, so a count of 6 is rejected before this array is allocated, and the allocation
        // can never exceed what the payload could actually hold.
        var items = new RemoteFsItem[count];
        for (var i = 0; i < count; i++)
        {
            var name = br.ReadString();
            var isDirectory = br.ReadBoolean();
            var size = br.ReadInt64();
            var modified = br.ReadInt64();
            items[i] = new RemoteFsItem(name, isDirectory, size, modified);
        }
        return (requestId, path, items);
    }
}

public static class RemoteFsErrorPayload
{
    public static byte[] Encode(int requestId, string message)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(message ?? "");
        return ms.ToArray();
    }

    public static (int RequestId, string Message) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var message = br.ReadString();
        return (requestId, message);
    }
}

public static class RemoteFsOkPayload
{
    /// <summary>
    /// Unlike the BinaryWriter-based codecs, this id is written big-endian: id 1 becomes 00 00 00
    /// 01 here but 01 00 00 00 in ListDir. An FsOk payload therefore has to be read with this
    /// Decode, not with a BinaryReader.
    /// </summary>
    public static byte[] Encode(int requestId)
    {
        var buf = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buf, requestId);
        return buf;
    }

    /// <summary>
    /// Only the first four bytes are read, and a payload shorter than four bytes makes
    /// ReadInt32BigEndian throw ArgumentOutOfRangeException.
    /// </summary>
    public static int Decode(byte[] p) => BinaryPrimitives.ReadInt32BigEndian(p);
}

public static class RemoteGetFilePayload
{
    public static byte[] Encode(int requestId, string sourcePath, string destinationName)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(sourcePath ?? "");
        bw.Write(destinationName ?? "");
        return ms.ToArray();
    }

    public static (int RequestId, string SourcePath, string DestinationName) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var sourcePath = br.ReadString();
        var destinationName = br.ReadString();
        return (requestId, sourcePath, destinationName);
    }
}

public static class RemotePutFilePayload
{
    public static byte[] Encode(int requestId, string destinationDir)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(destinationDir ?? "");
        return ms.ToArray();
    }

    public static (int RequestId, string DestinationDir) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var destinationDir = br.ReadString();
        return (requestId, destinationDir);
    }
}

public static class RemoteMkDirPayload
{
    // Same [reqId][path] shape as ListDir — literally the same bytes on the
    // wire.
    public static byte[] Encode(int requestId, string path) => RemoteListDirPayload.Encode(requestId, path);
    /// <summary>
    /// Because the bytes match ListDir exactly, the payload alone cannot show whether it is a MkDir
    /// or a ListDir, so the caller must already know which kind of message it holds.
    /// </summary>
    public static (int RequestId, string Path) Decode(byte[] p) => RemoteListDirPayload.Decode(p);
}

public static class RemoteDeletePayload
{
    // Same [reqId][path] shape as MkDir/ListDir.
    public static byte[] Encode(int requestId, string path) => RemoteMkDirPayload.Encode(requestId, path);
    /// <summary>
    /// Encode reaches ListDir by way of MkDir, while Decode calls ListDir directly; both paths
    /// write and read the same layout.
    /// </summary>
    public static (int RequestId, string Path) Decode(byte[] p) => RemoteListDirPayload.Decode(p);
}

public static class RemoteRenamePayload
{
    public static byte[] Encode(int requestId, string path, string newName)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(path ?? "");
        bw.Write(newName ?? "");
        return ms.ToArray();
    }

    public static (int RequestId, string Path, string NewName) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var path = br.ReadString();
        var newName = br.ReadString();
        return (requestId, path, newName);
    }
}

/// <summary>
/// RemoteGetFolder's body is a single path — identical shape to
/// <see cref="RemoteListDirPayload"/>, so this alias-codec reuses that type's
/// encode/decode directly (same bytes on the wire as ListDir) rather than
/// duplicating the [requestId][path] layout a third time.
/// </summary>
public static class RemoteGetFolderPayload
{
    public static byte[] Encode(int requestId, string sourcePath) => RemoteListDirPayload.Encode(requestId, sourcePath);
    public static (int RequestId, string SourcePath) Decode(byte[] p) => RemoteListDirPayload.Decode(p);
}

/// <summary>
/// Start of a folder transfer: [reqId:4][rootName][fileCount:4][totalBytes:8].
/// </summary>
public static class RemoteFolderStartPayload
{
    /// <summary>
    /// The root name sits between the id and the two numbers, so its variable-length prefix shifts
    /// where fileCount and totalBytes land, and they cannot be read at fixed offsets.
    /// </summary>
    public static byte[] Encode(int requestId, string rootName, int fileCount, long totalBytes)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(rootName ?? "");
        bw.Write(fileCount);
        bw.Write(totalBytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Both numbers are returned exactly as read, with no range check, so a negative or zero count
    /// or byte total reaches the caller unchanged.
    /// </summary>
    public static (int RequestId, string RootName, int FileCount, long TotalBytes) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var rootName = br.ReadString();
        var fileCount = br.ReadInt32();
        var totalBytes = br.ReadInt64();
        return (requestId, rootName, fileCount, totalBytes);
    }
}

/// <summary>
/// A directory to create within a folder transfer: [reqId:4][relativePath].
/// </summary>
public static class RemoteFolderMkDirPayload
{
    /// <summary>
    /// The relative path is written exactly as given, with no normalization of separators in this
    /// codec.
    /// </summary>
    public static byte[] Encode(int requestId, string relativePath)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(requestId);
        bw.Write(relativePath ?? "");
        return ms.ToArray();
    }

    public static (int RequestId, string RelativePath) Decode(byte[] p)
    {
        using var ms = new MemoryStream(p);
        using var br = new BinaryReader(ms, Encoding.UTF8);
        var requestId = br.ReadInt32();
        var relativePath = br.ReadString();
        return (requestId, relativePath);
    }
}

/// <summary>
/// End of a folder transfer — requestId only, same shape as
/// <see cref="RemoteFsOkPayload"/>.
/// </summary>
public static class RemoteFolderEndPayload
{
    /// <summary>
    /// This reuses FsOk's big-endian four-byte form, so a FolderEnd and an FsOk for the same id are
    /// byte-for-byte identical.
    /// </summary>
    public static byte[] Encode(int requestId) => RemoteFsOkPayload.Encode(requestId);
    public static int Decode(byte[] p) => RemoteFsOkPayload.Decode(p);
}
