using System.Collections.Concurrent;
using System.Diagnostics;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Files;

public sealed class FileTransferTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task File_OverLoopback_ArrivesWhole_WithProgress_UnderSpeedLimit()
    {
        var data = new byte[256 * 1024];
        Random.Shared.NextBytes(data);
        var src = _dir.Write("src/data.bin", data);
        var dst = Directory.CreateDirectory(_dir["dst"]).FullName;

        // At 512 KiB/s a 256 KiB file takes about 500 ms, so the 400 ms floor below shows the
        // limit is applied.
        var sender = new FileTransfer { MaxBytesPerSecond = 512 * 1024 };
        var receiver = new FileTransfer();
        var sent = new ConcurrentQueue<TransferProgress>();
        var got = new ConcurrentQueue<TransferProgress>();
        sender.Progress += sent.Enqueue;
        receiver.Progress += got.Enqueue;
        var arrived = new TaskCompletionSource<(int, string)>();
        receiver.FileExplorerFileReceived += (id, path) => arrived.TrySetResult((id, path));
        receiver.RegisterFileExplorerDestination(7, dst);
        // Only end B handles messages, because the sender needs no replies.
        using var link = new Loopback((_, _) => { }, (t, p) => Loopback.Files(receiver, t, p));

        var sw = Stopwatch.StartNew();
        // The FE7| prefix routes the file to the destination registered under id 7. The text after
        // it is the file name.
        var sending = sender.SendFile(src, link.SendA, "FE7|data.bin");
        Assert.False(sending.IsCompleted);                       // the caller is not held up
        var (id, path) = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await sending.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(sw.ElapsedMilliseconds >= 400, $"took {sw.ElapsedMilliseconds} ms");
        Assert.Equal(7, id);
        Assert.Equal(Path.Combine(dst, "data.bin"), path);
        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(TransferState.Completed, sent.Last().State);
        var last = got.Last();
        // On the receiver, the last event must show every byte done and Outgoing false.
        Assert.Equal((TransferState.Completed, data.LongLength, data.LongLength, false), (last.State, last.BytesDone, last.TotalBytes, last.Outgoing));
        Assert.Contains(got, p => p.State == TransferState.Running);
    }

    [Fact]
    public async Task FolderAndExplorerDownloads_LandWhereTheirTagsSay_FolderEndAfterTheFiles()
    {
        var share = Directory.CreateDirectory(_dir["share"]).FullName;
        _dir.Write("share/a.txt", "A"u8.ToArray());
        _dir.Write("share/sub/b.txt", "BB"u8.ToArray());
        Directory.CreateDirectory(_dir["share/empty"]);
        var into = Directory.CreateDirectory(_dir["into"]).FullName;
        // The viewer makes the folder's root itself, and files arrive relative to it.
        var folderRoot = Directory.CreateDirectory(_dir["into/share"]).FullName;

        var hostFiles = new FileTransfer();
        var viewerFiles = new FileTransfer();
        RemoteFsHandler? fs = null;
        var folderEnd = new TaskCompletionSource<bool>();
        var fileGot = new TaskCompletionSource<string>();
        viewerFiles.FileExplorerFileReceived += (_, p) => fileGot.TrySetResult(p);
        using var link = new Loopback(
            (t, p) =>
            {
                // fs is set after link exists because it sends through link.SendA. Nothing reaches
                // A before the SendB calls below.
                if (t == SessionMessageType.RemoteGetFolder) fs!.HandleGetFolder(p);
                else if (t == SessionMessageType.RemoteGetFile) fs!.HandleGetFile(p);
            },
            (t, p) =>
            {
                if (Loopback.Files(viewerFiles, t, p)) return;
                // Subfolders, empty ones included, are created on the viewer from MkDir messages.
                if (t == SessionMessageType.RemoteFolderMkDir) { var (rid, rel) = RemoteFolderMkDirPayload.Decode(p); viewerFiles.CreateFolderSubdir(rid, rel); }
                // When FolderEnd arrives, the nested file must already be written. The result
                // records whether that order held.
                if (t == SessionMessageType.RemoteFolderEnd)
                    folderEnd.TrySetResult(File.Exists(Path.Combine(folderRoot, "sub", "b.txt")) && File.ReadAllText(Path.Combine(folderRoot, "sub", "b.txt")) == "BB");
            });
        fs = new RemoteFsHandler(hostFiles, link.SendA);
        fs.Shares.Add(share, "My Docs");

        // Folder id 5 and explorer id 6 run at the same time over one link, so each tag must reach
        // its own target.
        viewerFiles.RegisterFolderRoot(5, folderRoot);
        link.SendB(SessionMessageType.RemoteGetFolder, RemoteGetFolderPayload.Encode(5, share));
        viewerFiles.RegisterFileExplorerDestination(6, into);
        link.SendB(SessionMessageType.RemoteGetFile, RemoteGetFilePayload.Encode(6, Path.Combine(share, "a.txt"), "a.txt"));

        Assert.True(await folderEnd.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(Path.Combine(into, "a.txt"), await fileGot.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("A", File.ReadAllText(Path.Combine(folderRoot, "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(folderRoot, "empty")));
    }

    /// <summary>
    /// Wire names are cleaned: ".." and "." are dropped, drive and UNC prefixes are removed, ':'
    /// and '?' become '_', and a name left empty becomes "file".
    /// </summary>
    [Theory]
    [InlineData(@"..\..\evil.txt", "evil.txt")]
    [InlineData("../a/./../b.txt", @"a\b.txt")]
    [InlineData(@"C:\Windows\x.dll", @"Windows\x.dll")]
    [InlineData(@"\\server\share\f", @"server\share\f")]
    [InlineData("a:b?.txt", "a_b_.txt")]
    [InlineData("..", "file")]
    public void SafeRelativePath_KeepsThePathInsideItsFolder(string wire, string expected)
        => Assert.Equal(expected, FileTransfer.SafeRelativePath(wire));

    [Theory]
    [InlineData("FOLD1|../../evil.txt", "root/evil.txt")]
    [InlineData("FE2|../evil.txt", "fe/.._evil.txt")]
    public void TaggedFile_TryingToLeaveItsFolder_StaysInside(string tag, string expectedRel)
    {
        var files = new FileTransfer();
        files.RegisterFolderRoot(1, Directory.CreateDirectory(_dir["root"]).FullName);
        files.RegisterFileExplorerDestination(2, Directory.CreateDirectory(_dir["fe"]).FullName);
        Receive(files, 11, tag, "x"u8.ToArray());
        Assert.True(File.Exists(_dir[expectedRel]));
        // Exactly one file in the whole temp tree means nothing was written outside root or fe.
        Assert.Single(Directory.GetFiles(_dir.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Upload_WithoutARecordedPutFolder_IsRefused()
    {
        var share = Directory.CreateDirectory(_dir["share"]).FullName;
        var files = new FileTransfer();
        var fs = new RemoteFsHandler(files, (_, _) => { });
        fs.Shares.Add(share);
        // An FEput upload is accepted only for an id that HandlePutFile has recorded.
        Receive(files, 12, $"FEput3|{share}|a.txt", "x"u8.ToArray());                   // no PutFile for id 3
        fs.HandlePutFile(RemotePutFilePayload.Encode(4, share));
        // Recording id 4 is not enough on its own; the name is checked as well.
        Receive(files, 13, $"FEput4|{share}|../a.txt", "x"u8.ToArray());                // a name with a folder part
        Assert.Empty(Directory.GetFiles(_dir.Path, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Feeds one file through start, a single chunk and end, as a session's receive loop would.
    /// </summary>
    private static void Receive(FileTransfer files, int id, string name, byte[] data)
    {
        files.OnStart(FileStartPayload.Encode(id, name, data.Length));
        files.OnChunk(FileChunkPayload.Encode(id, data, data.Length));
        files.OnEnd(FileEndPayload.Encode(id));
    }
}
