using System.Net.Sockets;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Tunnel;

/// <summary>
/// <b>یک اتصالِ تونل روی سمتِ کلاینت.</b>
/// داده‌های خوانده‌شده از سوکتِ محلی را به‌صورتِ <see cref="TunnelDataPayload"/> روی شبکه می‌فرستد
/// و داده‌های رسیده را روی همان سوکت می‌نویسد.
/// </summary>
internal sealed class TunnelPipe : IDisposable
{
    public const int MaxChunk = 32 * 1024;

    private readonly Socket _sock;
    private readonly CancellationTokenSource _cts = new();
    private readonly Action<SessionMessageType, byte[]> _send;
    private readonly Action<int> _onClosed;
    private readonly Action<string>? _log;
    private volatile bool _disposed;
    private int _closeNotified;

    private long _bytesOut, _bytesIn;
    /// <summary>شناسهٔ این اتصال در تونل / tunnel connection id.</summary>
    public int Id { get; }

    /// <summary>
    /// • <paramref name="send"/> فریم‌های داده و پایان را می‌فرستد.
    /// • <paramref name="onClosed"/> پس از بسته‌شدنِ اتصال یک‌بار با شناسهٔ آن صدا زده می‌شود.
    /// • <paramref name="log"/> گزارش‌ها را می‌گیرد.
    /// </summary>
    public TunnelPipe(int id, Socket sock, Action<SessionMessageType, byte[]> send, Action<int> onClosed, Action<string>? log = null)
    {
        Id = id; _sock = sock; _send = send; _onClosed = onClosed; _log = log;
    }

    /// <summary>
    /// <b>خواندن از سوکتِ محلی و فرستادنِ هر تکه روی شبکه / pump local socket data to the session.</b>
    /// تا پایانِ اتصال یا لغو ادامه می‌یابد و سپس اتصال را می‌بندد.
    /// </summary>
    public void StartPumping()
    {
        // The task is not awaited. Every exception is caught inside, so none escapes unobserved.
        _ = Task.Run(async () =>
        {
            var buf = new byte[MaxChunk];
            var why = "طرفِ مقابل اتصال را بست";
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    var n = await _sock.ReceiveAsync(buf, SocketFlags.None, _cts.Token);
                    // Zero bytes means the local side shut down its sending half.
                    if (n <= 0) break;                          // پایانِ عادی: EOF
                    _bytesOut += n;
                    // buf is reused by the next receive; only the encoded payload goes to _send.
                    _send(SessionMessageType.TunnelData, TunnelDataPayload.Encode(Id, buf.AsSpan(0, n)));
                }
            }
            catch (OperationCanceledException) { why = "جلسه بسته شد"; }
            catch (Exception ex) { why = ex.Message; }          // RST یا خطای سوکت
            finally
            {
                _log?.Invoke($"تونل {Id} بسته شد ({why}) — ارسال {_bytesOut} بایت، دریافت {_bytesIn} بایت.");
                // This runs on every exit path, so each pump ends with exactly one close
                // notification.
                NotifyClosedAndDispose();
            }
        });
    }

    /// <summary>داده را روی سوکتِ محلی می‌نویسد / write received data to the local socket.</summary>
    public async Task WriteAsync(ReadOnlyMemory<byte> data)
    {
        // After disposal, incoming data is dropped without error.
        if (_disposed) return;
        try { await _sock.SendAsync(data, SocketFlags.None, _cts.Token); _bytesIn += data.Length; }
        catch (Exception ex)
        {
            _log?.Invoke($"تونل {Id}: نوشتن در سوکتِ محلی نشد — {ex.Message}");
            // A failed local write closes the tunnel and tells the remote side.
            NotifyClosedAndDispose();
        }
    }

    /// <summary>
    /// اعلامِ پایانِ اتصال فقط یک‌بار، سپس آزادسازی.
    /// Sends TunnelClose and notifies once, then disposes.
    /// </summary>
    private void NotifyClosedAndDispose()
    {
        // The pump's end and a failed write can both reach here; only the first sends TunnelClose
        // and calls onClosed.
        if (Interlocked.Exchange(ref _closeNotified, 1) == 0)
        {
            try { _send(SessionMessageType.TunnelClose, TunnelClosePayload.Encode(Id)); } catch { }
            try { _onClosed(Id); } catch { }
        }
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first ends a pending ReceiveAsync, so the pump exits. Its finally sends
        // TunnelClose if this pipe has not yet done so.
        try { _cts.Cancel(); } catch { }
        try { _sock.Shutdown(SocketShutdown.Both); } catch { }
        try { _sock.Dispose(); } catch { }
        _cts.Dispose();
    }
}
