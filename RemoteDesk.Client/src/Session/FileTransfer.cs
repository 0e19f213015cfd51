using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// انتقالِ فایل در نشست.
/// Sending: FileStart, chunks under the speed limit, FileEnd, on one FIFO worker per instance, so
/// callers (UI handlers, receive loops) never block and files keep call order.
/// Receiving: FileStart/Chunk/End routed by the name tag —
/// <c>FE{id}|name</c> (file-explorer download), <c>FOLD{id}|rel</c> (folder download),
/// <c>FEput{id}|dir|name</c> (upload, resolved by <see cref="PutHandler"/>, refused without it),
/// <c>CLIP{group}|rel</c> (clipboard group, temp folder); anything else goes to Downloads.
/// </summary>
public sealed class FileTransfer
{
    private const int ChunkSize = 64 * 1024;
    private const string InvalidNameChars = "<>:\"/\\|?*";
    private static readonly string ClipRoot = Path.Combine(Path.GetTempPath(), "PeldeNor-Clip");
    private static int s_instances;
    private readonly int _instance = Interlocked.Increment(ref s_instances);

    /// <summary>Send limit in bytes per second; 0 = none. Read at every chunk.</summary>
    public long MaxBytesPerSecond { get; set; }

    /// <summary>Resolves <c>FEput</c> uploads into the folder its PutFile request recorded.</summary>
    public RemoteFsHandler? PutHandler { get; set; }

    public event Action<string>? Status;
    public event Action<string>? FileReceived;
    public event Action<TransferProgress>? Progress;
    public event Action<string[]>? ClipboardFilesReceived;
    /// <summary>(rel path exactly as offered, local path, size)</summary>
    public event Action<string, string, long>? ClipboardFileStarted;
    public event Action<string, bool>? ClipboardFileFinished;
    public event Action? ClipboardGroupEnded;
    public event Action<int, string>? FileExplorerFileReceived;

    // ───── Sending ─────

    private readonly BlockingCollection<(Action<CancellationToken> Run, TaskCompletionSource Done)> _queue = new();
    private readonly CancellationTokenSource _cts = new();
    private Thread? _worker;
    // Throttle window; touched by the worker thread only.
    private long _markTick, _markBytes, _markLimit;

    /// <summary>Queues the file; the task completes when it has been sent (or failed).</summary>
    public Task SendFile(string path, Action<SessionMessageType, byte[]> send, string? tag = null)
        => Enqueue(ct => SendOne(path, send, tag, ct));

    /// <summary>Sends the files of a clipboard offer as one group (directories are made by the paste itself).</summary>
    public void SendClipboardEntries(List<ClipEntry> entries, Action<SessionMessageType, byte[]> send)
    {
        var files = entries.Where(e => !e.IsDirectory).ToList();
        Enqueue(ct =>
        {
            var group = NewId();
            send(SessionMessageType.ClipboardFilesStart, ClipboardFilesStartPayload.Encode(group, files.Count, files.Sum(f => f.Size)));
            foreach (var f in files)
            {
                if (ct.IsCancellationRequested) return;
                SendOne(f.FullPath, send, $"CLIP{group}|{f.RelPath}", ct);
            }
            send(SessionMessageType.ClipboardFilesEnd, ClipboardFilesEndPayload.Encode(group));
        });
    }

    private Task Enqueue(Action<CancellationToken> run)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_queue)
        {
            if (_queue.IsAddingCompleted) { done.SetResult(); return done.Task; }
            _queue.Add((run, done));
            if (_worker is null)
            {
                _worker = new Thread(Work) { IsBackground = true, Name = "FileTransfer" };
                _worker.Start();
            }
        }
        return done.Task;
    }

    private void Work()
    {
        foreach (var (run, done) in _queue.GetConsumingEnumerable())
        {
            try { if (!_cts.IsCancellationRequested) run(_cts.Token); }
            catch (Exception ex) { AppLog.Log("FILE", "⚠ ارسالِ فایل: " + ex.Message); }
            finally { done.TrySetResult(); }
        }
    }

    // Random ids: two senders (main channel and reverse file stream) feed one receiver, so counting
    // from 1 on each side would collide in the incoming table.
    private static int NewId() => RandomNumberGenerator.GetInt32(1, int.MaxValue);

    private void SendOne(string path, Action<SessionMessageType, byte[]> send, string? tag, CancellationToken ct)
    {
        var shown = Path.GetFileName(path);
        var id = NewId();
        var key = $"{_instance}:out:{id}";
        long size = 0, done = 0;
        var started = false;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            size = fs.Length;
            send(SessionMessageType.FileStart, FileStartPayload.Encode(id, tag ?? shown, size));
            started = true;
            Report(key, shown, true, 0, size, TransferState.Running);
            var buf = new byte[ChunkSize];
            long lastReport = Environment.TickCount64;
            int n;
            // Exactly the declared size is sent, even if the file grows meanwhile.
            while (done < size && (n = fs.Read(buf, 0, (int)Math.Min(ChunkFor(MaxBytesPerSecond), size - done))) > 0)
            {
                ct.ThrowIfCancellationRequested();
                send(SessionMessageType.FileChunk, FileChunkPayload.Encode(id, buf, n));
                done += n;
                Throttle(n, ct);
                if (Environment.TickCount64 - lastReport >= 250)
                {
                    lastReport = Environment.TickCount64;
                    Report(key, shown, true, done, size, TransferState.Running);
                }
            }
            started = false;
            send(SessionMessageType.FileEnd, FileEndPayload.Encode(id));
            Report(key, shown, true, done, size, done == size ? TransferState.Completed : TransferState.Failed);
            Status?.Invoke($"📤 ارسال شد: {shown}");
        }
        catch (Exception ex)
        {
            // The receiver closes its file as incomplete.
            if (started) { try { send(SessionMessageType.FileEnd, FileEndPayload.Encode(id)); } catch { } }
            var cancelled = ct.IsCancellationRequested;
            Report(key, shown, true, done, size, cancelled ? TransferState.Cancelled : TransferState.Failed, ex.Message);
            if (!cancelled) Status?.Invoke($"⚠ ارسالِ «{shown}» ناموفق بود: {ex.Message}");
        }
    }

    // Smaller chunks under a low limit keep each pause short, so a changed limit takes effect soon.
    private static int ChunkFor(long limit) => limit > 0 ? (int)Math.Clamp(limit / 4, 4096, ChunkSize) : ChunkSize;

    private void Throttle(int n, CancellationToken ct)
    {
        var limit = MaxBytesPerSecond;
        if (limit <= 0) { _markLimit = 0; return; }
        var now = Environment.TickCount64;
        // A new limit, or an idle gap of over a second, starts a new measuring window.
        if (limit != _markLimit || now - _markTick > _markBytes * 1000 / limit + 1000)
        { _markLimit = limit; _markTick = now; _markBytes = 0; }
        _markBytes += n;
        var wait = _markBytes * 1000 / limit - (now - _markTick);
        if (wait > 0) ct.WaitHandle.WaitOne((int)Math.Min(wait, int.MaxValue));
    }

    // ───── Receiving ─────

    private enum Kind { Plain, Explorer, Folder, Put, Clip }

    private sealed class Incoming
    {
        public required string Key, Path, WireRel;
        public required FileStream Stream;
        public required Kind Kind;
        public int ReqId;
        public ClipGroup? Group;
        public long Size, Done, LastReport;
    }

    private sealed class ClipGroup
    {
        public required string Dir;
        public readonly List<string> Files = new();
    }

    private readonly object _gate = new();
    private readonly Dictionary<int, Incoming> _incoming = new();
    private readonly Dictionary<int, string> _explorerDest = new();
    private readonly Dictionary<int, string> _folderRoots = new();
    private readonly Dictionary<int, ClipGroup> _clipGroups = new();

    /// <summary>The next <c>FE{reqId}|name</c> file lands in localDir (used once).</summary>
    public void RegisterFileExplorerDestination(int reqId, string localDir) { lock (_gate) _explorerDest[reqId] = localDir; }

    /// <summary><c>FOLD{reqId}|rel</c> files land under localDir (kept until DisposeAll).</summary>
    public void RegisterFolderRoot(int reqId, string localDir) { lock (_gate) _folderRoots[reqId] = localDir; }

    /// <summary>An empty subfolder of a folder download.</summary>
    public void CreateFolderSubdir(int reqId, string rel)
    {
        string? root;
        lock (_gate) _folderRoots.TryGetValue(reqId, out root);
        if (root is null) return;
        try { Directory.CreateDirectory(Path.Combine(root, LocalRel(rel))); } catch { }
    }

    public void OnStart(byte[] payload)
    {
        var (id, name, size) = FileStartPayload.Decode(payload);
        Incoming? t;
        try { t = Open(id, name, size); }
        catch (Exception ex) { Status?.Invoke($"⚠ دریافتِ «{PlainName(name)}» ممکن نشد: {ex.Message}"); return; }
        if (t is null) return;
        lock (_gate)
        {
            if (_incoming.TryGetValue(id, out var old)) old.Stream.Dispose();
            _incoming[id] = t;
        }
        Report(t, TransferState.Running);
        if (t.Kind == Kind.Clip) ClipboardFileStarted?.Invoke(t.WireRel, t.Path, size);
    }

    public void OnChunk(byte[] payload)
    {
        var (id, data) = FileChunkPayload.Decode(payload);
        Incoming? t;
        lock (_gate) _incoming.TryGetValue(id, out t);
        if (t is null) return;     // refused or unknown transfer
        try { t.Stream.Write(data); t.Done += data.Length; }
        catch (Exception ex)
        {
            lock (_gate) _incoming.Remove(id);
            Finish(t, TransferState.Failed, ex.Message);
            return;
        }
        if (Environment.TickCount64 - t.LastReport >= 250)
        {
            t.LastReport = Environment.TickCount64;
            Report(t, TransferState.Running);
        }
    }

    public void OnEnd(byte[] payload)
    {
        var id = FileEndPayload.Decode(payload);
        Incoming? t;
        lock (_gate) { if (!_incoming.Remove(id, out t)) return; }
        Finish(t, t.Done == t.Size ? TransferState.Completed : TransferState.Failed, null);
    }

    public void OnClipboardFilesStart(byte[] payload)
    {
        var (group, count, total) = ClipboardFilesStartPayload.Decode(payload);
        try { GetGroup(group); } catch { }
        Status?.Invoke($"📥 دریافتِ {count} فایلِ کلیپ‌بورد ({FileSizeFormatter.Format(total)}) ...");
    }

    public void OnClipboardFilesEnd(byte[] payload)
    {
        var group = ClipboardFilesEndPayload.Decode(payload);
        string[] files;
        lock (_gate) files = _clipGroups.Remove(group, out var g) ? g.Files.ToArray() : [];
        ClipboardFilesReceived?.Invoke(files);
        ClipboardGroupEnded?.Invoke();
    }

    /// <summary>Works out where an incoming file goes and opens it; null = refused.</summary>
    private Incoming? Open(int id, string name, long size)
    {
        var kind = Kind.Plain;
        int reqId = 0;
        string path, wireRel = "";
        ClipGroup? group = null;
        string? dir;
        if (name.StartsWith("FEput", StringComparison.Ordinal))
        {
            // Only a folder the PutFile request recorded may receive an upload.
            string plain = "";
            var folder = PutHandler is { } h ? h.TryResolvePutDestination(name, out plain, out reqId) : null;
            if (folder is null)
            {
                Status?.Invoke($"⛔ فایلِ بارگذاری‌شدهٔ «{PlainName(name)}» پذیرفته نشد.");
                return null;
            }
            path = Path.Combine(folder, SafeName(plain));
            kind = Kind.Put;
        }
        else if (TryTag(name, "FE", out reqId, out var rest) && TakeExplorerDest(reqId) is { } feDir)
        {
            path = Path.Combine(feDir, SafeName(rest));
            kind = Kind.Explorer;
        }
        else if (TryTag(name, "FOLD", out reqId, out rest) && (dir = FolderRoot(reqId)) is not null)
        {
            path = Path.Combine(dir, LocalRel(rest));
            kind = Kind.Folder;
        }
        else if (TryTag(name, "CLIP", out var g, out rest))
        {
            group = GetGroup(g);
            path = Path.Combine(group.Dir, LocalRel(rest));
            wireRel = rest;
            kind = Kind.Clip;
        }
        else path = Path.Combine(DownloadsFolder(), SafeName(PlainName(name)));

        path = UniquePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unbuffered and readable by others: a paste reads clipboard files while they arrive.
        var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete, 1);
        return new Incoming
        {
            Key = $"{_instance}:in:{id}", Path = path, WireRel = wireRel, Stream = fs, Kind = kind,
            ReqId = reqId, Group = group, Size = size, LastReport = Environment.TickCount64,
        };
    }

    private void Finish(Incoming t, TransferState state, string? error)
    {
        var ok = state == TransferState.Completed;
        try { t.Stream.Dispose(); } catch { }
        if (!ok) { try { File.Delete(t.Path); } catch { } }
        Report(t, state, error);
        var shown = Path.GetFileName(t.Path);
        if (t.Kind == Kind.Clip)
        {
            if (ok) lock (_gate) t.Group!.Files.Add(t.Path);
            ClipboardFileFinished?.Invoke(t.Path, ok);
            return;
        }
        if (!ok)
        {
            if (state == TransferState.Failed) Status?.Invoke($"⚠ دریافتِ «{shown}» ناقص ماند.");
            return;
        }
        Status?.Invoke($"📥 دریافت شد: {shown}");
        if (t.Kind == Kind.Plain) FileReceived?.Invoke(t.Path);
        else if (t.Kind == Kind.Explorer) FileExplorerFileReceived?.Invoke(t.ReqId, t.Path);
    }

    /// <summary>Cancels queued and running sends, closes and deletes partial incoming files.</summary>
    public void DisposeAll()
    {
        _cts.Cancel();
        lock (_queue) _queue.CompleteAdding();
        List<Incoming> open;
        lock (_gate)
        {
            open = _incoming.Values.ToList();
            _incoming.Clear();
            _explorerDest.Clear();
            _folderRoots.Clear();
            _clipGroups.Clear();
        }
        foreach (var t in open) Finish(t, TransferState.Cancelled, null);
    }

    private void Report(Incoming t, TransferState state, string? error = null)
        => Report(t.Key, Path.GetFileName(t.Path), false, t.Done, t.Size, state, error);

    private void Report(string key, string name, bool outgoing, long done, long total, TransferState state, string? error = null)
        => Progress?.Invoke(new TransferProgress(key, name, outgoing, done, total, state, error));

    private string? TakeExplorerDest(int reqId) { lock (_gate) return _explorerDest.Remove(reqId, out var d) ? d : null; }

    private string? FolderRoot(int reqId) { lock (_gate) return _folderRoots.TryGetValue(reqId, out var d) ? d : null; }

    private ClipGroup GetGroup(int group)
    {
        lock (_gate)
        {
            if (!_clipGroups.TryGetValue(group, out var g))
            {
                g = new ClipGroup { Dir = Path.Combine(ClipRoot, Guid.NewGuid().ToString("N")) };
                Directory.CreateDirectory(g.Dir);
                _clipGroups[group] = g;
            }
            return g;
        }
    }

    /// <summary>"FE12|name" with prefix "FE" → id 12, rest "name".</summary>
    private static bool TryTag(string name, string prefix, out int id, out string rest)
    {
        id = 0; rest = "";
        var bar = name.IndexOf('|');
        if (bar <= prefix.Length || !name.StartsWith(prefix, StringComparison.Ordinal)
            || !int.TryParse(name.AsSpan(prefix.Length, bar - prefix.Length), out id)) return false;
        rest = name[(bar + 1)..];
        return true;
    }

    // File names cannot hold '|', so the part after the last one is the plain name.
    private static string PlainName(string name) => name[(name.LastIndexOf('|') + 1)..];

    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            var p = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p) && !Directory.Exists(p)) return p;
        }
    }

    private static string LocalRel(string rel) => SafeRelativePath(rel).Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// A wire path made safe to join under a folder: '/' counts as '\'; empty, dot-only segments
    /// (".", "..") and drive letters are dropped; invalid characters become '_'. Never "".
    /// </summary>
    public static string SafeRelativePath(string wireName)
    {
        var parts = new List<string>();
        foreach (var seg in (wireName ?? "").Replace('/', '\\').Split('\\'))
        {
            if (seg.Trim('.', ' ').Length == 0) continue;
            if (seg.Length == 2 && seg[1] == ':' && char.IsLetter(seg[0])) continue;
            parts.Add(SafeName(seg));
        }
        return parts.Count == 0 ? "file" : string.Join('\\', parts);
    }

    private static string SafeName(string name)
    {
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] < 32 || InvalidNameChars.Contains(chars[i])) chars[i] = '_';
        var s = new string(chars);
        return s.Trim('.', ' ').Length == 0 ? "file" : s;
    }

    /// <summary>Deletes clipboard temp folders older than a day; one still in use stays.</summary>
    public static void CleanupOldClipTemp()
    {
        try
        {
            var root = new DirectoryInfo(ClipRoot);
            if (!root.Exists) return;
            foreach (var d in root.EnumerateDirectories())
                if (d.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                    try { d.Delete(true); } catch { }
        }
        catch { }
    }

    // ───── Downloads folder (FOLDERID_Downloads; the user may have moved it) ─────

    private static string DownloadsFolder()
    {
        try
        {
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var p) == 0)
                try { return Marshal.PtrToStringUni(p)!; } finally { Marshal.FreeCoTaskMem(p); }
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
}
