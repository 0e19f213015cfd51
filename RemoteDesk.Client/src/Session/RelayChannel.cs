using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Relay;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>The relay did not pair this connection with its partner in time.</summary>
public sealed class RelayPairingTimeoutException(string message) : TimeoutException(message);

/// <summary>
/// IMessageChannel through the relay of a <see cref="RelayAllocation"/>: TLS over TCP, frames as in
/// <see cref="RelayProtocol"/>. Each session message travels as one Data frame.
/// </summary>
public sealed class RelayChannel : IMessageChannel
{
    private readonly TcpClient _tcp;
    private readonly SslStream _stream;
    private readonly object _writeLock = new();
    private readonly BlockingCollection<(SessionMessageType Type, byte[] Payload)> _inbox = new();
    private readonly Timer _keepAlive;
    private long _lastRx = Environment.TickCount64;
    private int _closed;

    private RelayChannel(TcpClient tcp, SslStream stream)
    {
        _tcp = tcp;
        _stream = stream;
        // Synchronous reads give up after this much silence, which closes the channel.
        _tcp.ReceiveTimeout = RelayProtocol.IdleTimeoutMs;
        _keepAlive = new Timer(_ => { try { Write(RelayFrameType.KeepAlive, []); } catch { Close(false); } },
                               null, RelayProtocol.KeepAliveIntervalMs, RelayProtocol.KeepAliveIntervalMs);
        new Thread(ReadLoop) { IsBackground = true, Name = "relay-read" }.Start();
    }

    /// <summary>
    /// Connects, says Hello with the allocation's token and waits for the partner. Throws
    /// <see cref="RelayPairingTimeoutException"/> when no partner comes within
    /// <see cref="RelayProtocol.PairingTimeoutMs"/>, IOException when the relay refuses.
    /// </summary>
    public static async Task<RelayChannel> ConnectAsync(RelayAllocation alloc, bool asHost, string myId, CancellationToken ct = default)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var reg = ct.Register(tcp.Dispose);
            await tcp.ConnectAsync(alloc.RelayHost, alloc.RelayPort, ct);
            var ssl = new SslStream(tcp.GetStream(), false, TlsTrust.OnRemoteCertificate);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = alloc.RelayHost }, ct);
            ssl.Write(RelayProtocol.Frame(RelayFrameType.Hello, RelayProtocol.EncodeHello(asHost, alloc.Token, myId)));

            tcp.ReceiveTimeout = RelayProtocol.PairingTimeoutMs;
            (RelayFrameType Type, byte[] Payload) reply;
            try { reply = await Task.Run(() => RelayProtocol.ReadFrame(ssl)); }
            catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            { throw new RelayPairingTimeoutException("طرفِ مقابل در مهلت به رله نرسید."); }
            ct.ThrowIfCancellationRequested();
            if (reply.Type == RelayFrameType.Error)
            {
                var text = System.Text.Encoding.UTF8.GetString(reply.Payload);
                if (text == RelayProtocol.PairingTimeoutError) throw new RelayPairingTimeoutException("طرفِ مقابل در مهلت به رله نرسید.");
                throw new IOException("رله: " + text);
            }
            if (reply.Type != RelayFrameType.Paired) throw new IOException($"پاسخِ نامنتظرِ رله: {reply.Type}");
            return new RelayChannel(tcp, ssl);
        }
        catch
        {
            tcp.Dispose();
            // Cancelling closes the socket; report it as cancellation, not as the I/O error it causes.
            ct.ThrowIfCancellationRequested();
            throw;
        }
    }

    public long LastActivityTick => Interlocked.Read(ref _lastRx);

    public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        if (1 + payload.Length > RelayProtocol.MaxFramePayload)
            throw new InvalidDataException($"پیام برای رله بزرگ است: {payload.Length} بایت");
        var data = new byte[1 + payload.Length];
        data[0] = (byte)type;
        payload.CopyTo(data.AsSpan(1));
        Write(RelayFrameType.Data, data);
    }

    public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
    {
        try { return _inbox.Take(ct); }
        catch (InvalidOperationException) { throw new OperationCanceledException("اتصالِ رله قطع شد."); }
    }

    private void Write(RelayFrameType type, byte[] payload)
    {
        var frame = RelayProtocol.Frame(type, payload);
        lock (_writeLock) _stream.Write(frame);
    }

    private void ReadLoop()
    {
        try
        {
            while (true)
            {
                var (type, payload) = RelayProtocol.ReadFrame(_stream);
                Interlocked.Exchange(ref _lastRx, Environment.TickCount64);
                if (type == RelayFrameType.Data && payload.Length > 0)
                    _inbox.Add(((SessionMessageType)payload[0], payload[1..]));
                else if (type == RelayFrameType.Bye) break;
                else if (type == RelayFrameType.Error)
                {
                    AppLog.Log("RELAY", "رله خطا داد: " + System.Text.Encoding.UTF8.GetString(payload));
                    break;
                }
            }
        }
        catch (Exception ex) when (Volatile.Read(ref _closed) == 0)
        {
            AppLog.Log("RELAY", "کانالِ رله بسته شد: " + ex.Message);
        }
        catch { }
        Close(false);
    }

    private void Close(bool sayBye)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _keepAlive.Dispose();
        if (sayBye) { try { Write(RelayFrameType.Bye, []); } catch { } }
        try { _inbox.CompleteAdding(); } catch { }
        try { _stream.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
    }

    public void Dispose() => Close(true);
}
