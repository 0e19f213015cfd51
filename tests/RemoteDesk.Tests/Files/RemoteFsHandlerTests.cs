using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Files;

public sealed class RemoteFsHandlerTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly List<(SessionMessageType Type, byte[] Payload)> _sent = new();
    private readonly FileTransfer _files = new();
    private readonly RemoteFsHandler _fs;
    private readonly string _share, _outside;

    public RemoteFsHandlerTests()
    {
        _share = Directory.CreateDirectory(_dir["share"]).FullName;
        _outside = _dir.Write("outside.txt", "secret"u8.ToArray());
        _dir.Write("share/a.txt", "A"u8.ToArray());
        // File sends post from background work as well as from the test thread, so every access to
        // _sent takes the lock.
        _fs = new RemoteFsHandler(_files, (t, p) => { lock (_sent) _sent.Add((t, p)); });
        _fs.Shares.Add(_share, "My Docs");
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Only the last message is checked. AssertOk and AssertRefused read it right after a
    /// synchronous handler call.
    /// </summary>
    private (SessionMessageType Type, byte[] Payload) Last() { lock (_sent) return _sent[^1]; }
    private void AssertOk(int id) => Assert.Equal((SessionMessageType.RemoteFsOk, id), (Last().Type, RemoteFsOkPayload.Decode(Last().Payload)));
    private void AssertRefused(int id) => Assert.Equal((SessionMessageType.RemoteFsError, id), (Last().Type, RemoteFsErrorPayload.Decode(Last().Payload).RequestId));

    [Fact]
    public void InsideTheShare_ListGetPutRenameDelete_Work()
    {
        // An empty path lists the shares by label, not the folders on disk.
        _fs.HandleListDir(RemoteListDirPayload.Encode(1, ""));
        Assert.Equal("My Docs", Assert.Single(RemoteDirListingPayload.Decode(Last().Payload).Items).Name);
        _fs.HandleListDir(RemoteListDirPayload.Encode(2, "My Docs"));      // the whole label, spaces and all
        var (_, path, items) = RemoteDirListingPayload.Decode(Last().Payload);
        Assert.Equal((_share, "a.txt"), (path, Assert.Single(items).Name));

        _fs.HandleGetFile(RemoteGetFilePayload.Encode(3, Path.Combine(_share, "a.txt"), "a.txt"));
        // Sending a file runs in the background, so the test waits up to five seconds for FileEnd.
        Assert.True(SpinWait.SpinUntil(() => { lock (_sent) return _sent.Any(m => m.Type == SessionMessageType.FileEnd); }, 5000));
        // A download is tagged FE, the request id, then the name the viewer asked for.
        Assert.Equal("FE3|a.txt", FileStartPayload.Decode(_sent.First(m => m.Type == SessionMessageType.FileStart).Payload).Name);
        _fs.HandleGetFolder(RemoteGetFolderPayload.Encode(8, "My Docs"));  // a whole share from the root list
        Assert.True(SpinWait.SpinUntil(() => { lock (_sent) return _sent.Any(m => m.Type == SessionMessageType.RemoteFolderStart); }, 5000));
        var (folderId, rootName, fileCount, _) = RemoteFolderStartPayload.Decode(_sent.First(m => m.Type == SessionMessageType.RemoteFolderStart).Payload);
        // The start message names the folder on disk, not the share label, and counts one file.
        Assert.Equal((8, "share", 1), (folderId, rootName, fileCount));

        var sub = Path.Combine(_share, "in");
        // PutFile records id 4 with a folder that does not exist yet. The upload below creates it.
        _fs.HandlePutFile(RemotePutFilePayload.Encode(4, sub));
        AssertOk(4);
        var data = "PUT"u8.ToArray();
        // The middle field of the FEput tag is not used; the folder comes from the recorded
        // PutFile.
        _files.OnStart(FileStartPayload.Encode(40, $"FEput4|ignored|b.txt", data.Length));
        _files.OnChunk(FileChunkPayload.Encode(40, data, data.Length));
        _files.OnEnd(FileEndPayload.Encode(40));
        Assert.Equal("PUT", File.ReadAllText(Path.Combine(sub, "b.txt")));

        _fs.HandleRename(RemoteRenamePayload.Encode(5, Path.Combine(sub, "b.txt"), "c.txt"));
        AssertOk(5);
        Assert.True(File.Exists(Path.Combine(sub, "c.txt")));
        // Deleting a folder removes its contents too.
        _fs.HandleDelete(RemoteDeletePayload.Encode(6, sub));
        AssertOk(6);
        Assert.False(Directory.Exists(sub));
    }

    [Fact]
    public void OutsideTheShare_EveryRequestIsRefused()
    {
        // The share's parent, a file beside the share, and paths that climb out with .. are all
        // refused.
        _fs.HandleListDir(RemoteListDirPayload.Encode(1, _dir.Path)); AssertRefused(1);
        _fs.HandleGetFile(RemoteGetFilePayload.Encode(2, _outside, "o.txt")); AssertRefused(2);
        _fs.HandlePutFile(RemotePutFilePayload.Encode(3, _dir.Path)); AssertRefused(3);
        _fs.HandleRename(RemoteRenamePayload.Encode(4, _outside, "x.txt")); AssertRefused(4);
        // A new name with a folder part is refused even though the source is inside the share.
        _fs.HandleRename(RemoteRenamePayload.Encode(5, Path.Combine(_share, "a.txt"), "../a.txt")); AssertRefused(5);
        _fs.HandleDelete(RemoteDeletePayload.Encode(6, _outside)); AssertRefused(6);
        _fs.HandleDelete(RemoteDeletePayload.Encode(7, Path.Combine(_share, "..", "outside.txt"))); AssertRefused(7);
        Assert.True(File.Exists(_outside));
        Assert.True(File.Exists(Path.Combine(_share, "a.txt")));
        // A refused get must not start any file send.
        Assert.DoesNotContain(_sent, m => m.Type == SessionMessageType.FileStart);
    }

    [Fact]
    public void FolderNamedWithParentheses_ListsItself()
    {
        // A folder whose name has parentheses must list like any other.
        var sub = Path.GetDirectoryName(_dir.Write("share/a (b)/x.txt", "X"u8.ToArray()))!;
        _fs.HandleListDir(RemoteListDirPayload.Encode(1, sub));
        var (_, path, items) = RemoteDirListingPayload.Decode(Last().Payload);
        Assert.Equal((sub, "x.txt"), (path, Assert.Single(items).Name));
    }

    [Fact]
    public void ReadOnlySubfolderOfAWritableShare_RefusesWrites()
    {
        var ro = Directory.CreateDirectory(Path.Combine(_share, "ro")).FullName;
        // Add accepts a folder inside an existing share. Writes under it follow its own read-only
        // flag, while the outer share stays writable.
        Assert.True(_fs.Shares.Add(ro, "RO", readOnly: true));
        _fs.HandlePutFile(RemotePutFilePayload.Encode(1, ro)); AssertRefused(1);
        _fs.HandlePutFile(RemotePutFilePayload.Encode(2, _share)); AssertOk(2);
    }
}
