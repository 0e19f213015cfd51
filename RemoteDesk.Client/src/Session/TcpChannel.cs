using System.Net.Sockets;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// کانال TCP خام پیش از ورود به رلی ("برقرارکننده ارتباط اولیه"). همان قاب‌بندی
/// کانال رلی را دارد تا <see cref="ControlSession"/> و <see cref="FileServer"/> همانند باشند.
/// </summary>
public sealed class TcpChannel : IMessageChannel
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _writeLock = new();

    public TcpChannel(TcpClient client)
    {
        _client = client;
        // Disables Nagle, so small framed messages go out at once instead of waiting to coalesce.
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    public NetworkStream Stream => _stream;

    public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        // Serialises writers, so frames from different threads never interleave on the stream.
        lock (_writeLock) SessionProtocol.Write(_stream, type, payload);
    }

    public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
        => SessionProtocol.Read(_stream);

    public void Dispose()
    {
        try { _stream.Dispose(); } catch { }
        try { _client.Dispose(); } catch { }
    }
}
