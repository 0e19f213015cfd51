using System.Collections.Concurrent;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Files;

public sealed class ClipboardFilesTests : IDisposable
{
    private readonly TempDir _dir = new();
    private string[] _received = [];
    public void Dispose()
    {
        _dir.Dispose();
        // Received files land outside _dir. Each file's grandparent folder is deleted, and errors
        // are ignored because several files can share that folder.
        foreach (var f in _received) try { Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(f)!)!, true); } catch { }
    }

    [Fact]
    public async Task CopiedFiles_AreAnnounced_ThenRequested_ThenDeliveredAsOneGroup()
    {
        var one = _dir.Write("one.txt", "1"u8.ToArray());
        _dir.Write("folder/inner/two.txt", "22"u8.ToArray());
        var (srcClip, srcFiles) = (new DeferredClipboard(), new FileTransfer());
        var (dstClip, dstFiles) = (new DeferredClipboard(), new FileTransfer());
        var offered = new TaskCompletionSource<IReadOnlyList<(string RelPath, long Size)>>();
        var started = new ConcurrentQueue<(string Rel, string Dest, long Size)>();
        var done = new TaskCompletionSource<string[]>();
        dstClip.OfferReceived += (_, files) => offered.TrySetResult(files);
        dstFiles.ClipboardFileStarted += (rel, dest, size) => started.Enqueue((rel, dest, size));
        dstFiles.ClipboardFilesReceived += paths => done.TrySetResult(paths);

        // Declared first so the A handler can reply through link.SendA. No messages flow until
        // AnnounceCopy runs.
        Loopback? link = null;
        link = new Loopback(
            (t, p) => { if (t == SessionMessageType.ClipboardRequest) srcClip.OnRequestReceived(ClipboardRequestPayload.Decode(p), srcFiles, link!.SendA); },
            (t, p) =>
            {
                if (Loopback.Files(dstFiles, t, p)) return;
                if (t == SessionMessageType.ClipboardOffer) { var (id, files) = ClipboardOfferPayload.Decode(p); dstClip.OnOfferReceived(id, files); }
            });
        using var _ = link;

        // A copied folder is offered together with its subfolders and files, as paths relative to
        // the copied item's parent.
        srcClip.AnnounceCopy([one, _dir["folder"]], link.SendA);
        var offer = await offered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { "folder", @"folder\inner", @"folder\inner\two.txt", "one.txt" }, offer.Select(f => f.RelPath).Order());
        Assert.Equal("2 فایل — 3 B", dstClip.PendingOfferSummary);             // folders neither counted nor summed

        // The request goes out on B. The source answers over A with file messages, which the B
        // handler passes to dstFiles.
        Assert.True(dstClip.RequestPendingFiles(link.SendB));
        _received = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { "1", "22" }, _received.Select(File.ReadAllText).Order());
        // Only files raise ClipboardFileStarted. The folder entries from the offer do not.
        Assert.Equal(new[] { @"folder\inner\two.txt", "one.txt" }, started.Select(s => s.Rel).Order());
        Assert.All(_received, p => Assert.Contains("PeldeNor-Clip", p));
    }
}
