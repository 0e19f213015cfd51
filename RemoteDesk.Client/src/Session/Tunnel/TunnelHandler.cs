/*
 * Opens the connections that the forwarder requests and bridges them to the session. A TunnelOpen
 * makes a TCP connection to the given host and port and always answers with a TunnelAck, positive
 * or negative. TunnelData and TunnelClose are routed by id to the registered pipes. A
 * ServiceListRequest is answered with the ServiceScanner results. Access to _pipes goes through
 * _gate because pipes remove themselves through RemovePipe.
 */
using System.Net.Sockets;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Tunnel;

/// <summary>
/// سمتِ مشتری: بازکردنِ اتصال به مقصد و پل‌زدن.
/// مقصد را پشتیبان تعیین می‌کند و اتصال از همین سمتِ مشتری باز می‌شود، پس هر چیزی که
/// از این سیستم در دسترس است باز می‌شود.
/// </summary>
public sealed class TunnelHandler : IDisposable
{
    public event Action<string>? Log;
    private readonly Dictionary<int, TunnelPipe> _pipes = new();
    private readonly object _gate = new();
    private readonly Action<SessionMessageType, byte[]> _send;

    public TunnelHandler(Action<SessionMessageType, byte[]> send) => _send = send;

    public async Task HandleMessageAsync(SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case SessionMessageType.TunnelOpen:
                await OpenAsync(payload);
                break;

            case SessionMessageType.TunnelData:
            {
                var (id, data) = TunnelDataPayload.Decode(payload);
                TunnelPipe? pipe; lock (_gate) _pipes.TryGetValue(id, out pipe);
                if (pipe is not null) await pipe.WriteAsync(data);
                break;
            }

            case SessionMessageType.TunnelClose:
            {
                int id = TunnelClosePayload.Decode(payload);
                TunnelPipe? pipe; lock (_gate) _pipes.Remove(id, out pipe);
                pipe?.Dispose();
                break;
            }

            case SessionMessageType.ServiceListRequest:
            {
                try
                {
                    var list = ServiceScanner.ScanAll();
                    _send(SessionMessageType.ServiceList, ServiceListPayload.Encode(list));
                    Log?.Invoke($"فهرستِ {list.Count} سرویس برای پشتیبان ارسال شد.");
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"⚠ اسکنِ سرویس‌ها شکست خورد: {ex.Message}");
                    // Even when the scan fails, an empty list is sent so the requester still gets
                    // a reply; a failure of that send is ignored.
                    try { _send(SessionMessageType.ServiceList, ServiceListPayload.Encode(new List<RemoteService>())); }
                    catch { }
                }
                break;
            }
        }
    }

    private async Task OpenAsync(byte[] payload)
    {
        var (id, host, port) = TunnelOpenPayload.Decode(payload);
        try
        {
            // AddressFamily.InterNetwork limits the connection to IPv4 endpoints.
            var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Cancels the connect after 5 seconds, which raises the OperationCanceledException
            // checked in the catch.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await sock.ConnectAsync(host, port, timeout.Token);

            var pipe = new TunnelPipe(id, sock, _send, RemovePipe, m => Log?.Invoke(m));
            // The pipe is registered before the ack goes out, so TunnelData that follows the ack
            // finds it.
            lock (_gate) _pipes[id] = pipe;
            _send(SessionMessageType.TunnelAck, TunnelAckPayload.Encode(id, true, ""));
            pipe.StartPumping();
            Log?.Invoke($"تونل {id} → {host}:{port} برقرار شد.");
        }
        catch (Exception ex)
        {
            // A timeout gets its own message; any other failure passes on the exception text.
            string reason = ex is OperationCanceledException ? $"{host}:{port} در ۵ ثانیه پاسخ نداد." : ex.Message;
            // پاسخِ منفی تا طرفِ مقابل اتصالِ محلی را ببندد و برنامه خطا نگیرد.
            _send(SessionMessageType.TunnelAck, TunnelAckPayload.Encode(id, false, reason));
            Log?.Invoke($"⚠ تونل {id} به {host}:{port} برقرار نشد: {reason}");
        }
    }

    private void RemovePipe(int id) { lock (_gate) _pipes.Remove(id); }

    /// <summary>
    /// Only pipes are owned here; there are no listeners on this side.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var p in _pipes.Values) p.Dispose();
            _pipes.Clear();
        }
    }
}
