using System.Net;
using System.Net.Sockets;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Tests.Files;

/// <summary>Two TcpChannels on loopback; each end hands what it reads to its own handler.</summary>
internal sealed class Loopback : IDisposable
{
    public readonly TcpChannel A, B;
    private readonly CancellationTokenSource _cts = new();

    public Loopback(Action<SessionMessageType, byte[]> onA, Action<SessionMessageType, byte[]> onB)
    {
        // Port 0 picks a free port. The listener is stopped once its one connection is accepted.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Connect completes against the listener backlog before AcceptTcpClient runs, so doing
        // both on one thread does not block.
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        A = new TcpChannel(client);
        B = new TcpChannel(listener.AcceptTcpClient());
        listener.Stop();
        Pump(A, onA);
        Pump(B, onB);
    }

    public void SendA(SessionMessageType t, byte[] p) => A.Send(t, p);
    public void SendB(SessionMessageType t, byte[] p) => B.Send(t, p);

    /// <summary>
    /// Each end reads on its own background thread, so handlers run off the test thread and can run
    /// at the same time as each other.
    /// </summary>
    private void Pump(TcpChannel ch, Action<SessionMessageType, byte[]> on) => new Thread(() =>
    {
        // Read throws once the token is cancelled or the channel is disposed, which ends the
        // thread without noise.
        try { while (!_cts.IsCancellationRequested) { var (t, p) = ch.Read(_cts.Token); on(t, p); } }
        catch { }
    }) { IsBackground = true }.Start();

    /// <summary>What a session's receive loop does with file messages.</summary>
    public static bool Files(FileTransfer files, SessionMessageType t, byte[] p)
    {
        // Returns true for a file message so callers skip their own handling of it.
        switch (t)
        {
            case SessionMessageType.FileStart: files.OnStart(p); return true;
            case SessionMessageType.FileChunk: files.OnChunk(p); return true;
            case SessionMessageType.FileEnd: files.OnEnd(p); return true;
            case SessionMessageType.ClipboardFilesStart: files.OnClipboardFilesStart(p); return true;
            case SessionMessageType.ClipboardFilesEnd: files.OnClipboardFilesEnd(p); return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Cancel first, so the pump threads stop looping before the channels they read are
        // disposed.
        _cts.Cancel();
        A.Dispose();
        B.Dispose();
    }
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// A new random name per instance keeps tests from sharing a folder.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peldenor-files-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string this[string rel] => System.IO.Path.Combine(Path, rel);
    public string Write(string rel, byte[] data)
    {
        var p = this[rel];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }
    /// <summary>
    /// Cleanup errors are ignored: a file still open leaves the folder behind instead of failing
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
