/*
 * Listens on loopback ports and tunnels each accepted local connection to a remote host and port
 * through the session. Each accepted socket gets a fresh id and a TunnelPipe, and a TunnelOpen
 * message is sent through the send callback. Later messages are routed by that id: a TunnelAck
 * starts or cancels the pipe, TunnelData is written into it, and TunnelClose disposes it. The
 * accept loops and the message handler share _pipes and _listeners, so every access to them takes
 * _gate.
 */
using System.Net;
using System.Net.Sockets;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Tunnel;

/// <summary>
/// سمتِ پشتیبان: پورتِ محلی باز می‌کند و هر اتصالِ ورودی را به مقصدی تونل می‌کند.
/// مثلاً روی پورتِ 14330 گوش می‌دهد؛ SSMS به همان روی این پورت می‌زند و فایروال
/// اجازه می‌دهد چون از ورود آغاز شده. مقصدِ تونل «هرجا که در شبکه قابل دسترس است»
/// چون باز شدنِ اتصال از سمتِ مشتری است.
/// </summary>
public sealed class PortForwarder : IDisposable
{
    public event Action<string>? Log;

    /// <summary>
    /// Keyed by tunnel id. Entries are added on accept and removed by CloseLocal, by the pipe's own
    /// RemovePipe callback, or by Dispose.
    /// </summary>
    private readonly Dictionary<int, TunnelPipe> _pipes = new();
    private readonly object _gate = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly Action<SessionMessageType, byte[]> _send;
    /// <summary>
    /// Only changed through Interlocked.Increment, so ids stay unique across all listeners; the
    /// first tunnel gets id 1.
    /// </summary>
    private int _nextId;

    public PortForwarder(Action<SessionMessageType, byte[]> send) => _send = send;

    public void AddForward(int localPort, string remoteHost, int remotePort)
    {
        // Binding to loopback means only processes on this machine can reach the forwarded port.
        var listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        lock (_gate) _listeners.Add(listener);
        Log?.Invoke($"تونل فعال شد: localhost:{localPort} → {remoteHost}:{remotePort}");

        // The accept loop runs in the background until the listener fails. An
        // ObjectDisposedException ends it quietly; any other exception is logged.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    Socket client = await listener.AcceptSocketAsync();
                    int id = Interlocked.Increment(ref _nextId);
                    Log?.Invoke($"تونل {id}: اتصالِ محلی روی پورت {localPort} پذیرفته شد ⇒ درخواستِ باز کردنِ {remoteHost}:{remotePort}");

                    var pipe = new TunnelPipe(id, client, _send, RemovePipe, m => Log?.Invoke(m));
                    // The pipe is stored before TunnelOpen is sent, so an ack that arrives right
                    // away finds it.
                    lock (_gate) _pipes[id] = pipe;

                    _send(SessionMessageType.TunnelOpen,
                        TunnelOpenPayload.Encode(id, remoteHost, remotePort));
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Log?.Invoke($"⚠ گوش دادن روی پورتِ محلیِ {localPort} متوقف شد: {ex.Message}"); }
        });
    }

    public async Task HandleMessageAsync(SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case SessionMessageType.TunnelAck:
            {
                var (id, ok, error) = TunnelAckPayload.Decode(payload);
                if (!ok)
                {
                    Log?.Invoke($"⚠ تونل {id} باز نشد: {error}");
                    CloseLocal(id);
                }
                else
                {
                    // Local data is not pumped until the other side confirms the connection. An
                    // ack for an id that is already gone is ignored.
                    TunnelPipe? pipe; lock (_gate) _pipes.TryGetValue(id, out pipe);
                    pipe?.StartPumping();
                }
                break;
            }
            case SessionMessageType.TunnelData:
            {
                var (id, data) = TunnelDataPayload.Decode(payload);
                TunnelPipe? pipe; lock (_gate) _pipes.TryGetValue(id, out pipe);
                // Data for an unknown or already closed id is dropped.
                if (pipe is not null) await pipe.WriteAsync(data);
                break;
            }
            case SessionMessageType.TunnelClose:
                CloseLocal(TunnelClosePayload.Decode(payload));
                break;
        }
    }

    private void CloseLocal(int id)
    {
        TunnelPipe? pipe; lock (_gate) _pipes.Remove(id, out pipe);
        pipe?.Dispose();
    }

    /// <summary>
    /// Handed to each pipe as its removal callback; it only unregisters the pipe and does not
    /// dispose it.
    /// </summary>
    private void RemovePipe(int id) { lock (_gate) _pipes.Remove(id); }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var l in _listeners) { try { l.Stop(); } catch { } }
            _listeners.Clear();
            foreach (var p in _pipes.Values) p.Dispose();
            _pipes.Clear();
        }
    }
}
