/*
 * Provides ordered reliable messages and fire-and-forget messages to one peer over a UdpClient
 * that this class never reads. The owner passes each received datagram to Deliver and calls Start
 * to launch the retransmit, keep-alive and watchdog loops. Every packet begins with a kind byte,
 * and reliable packets and acks add a 4-byte big-endian sequence number. The sender keeps
 * unacknowledged packets in _pending, uses a TCP-like congestion window, and derives its timeout
 * from measured round trips. The receiver acks each packet, reorders through _recvBuffer and
 * raises ReliableReceived in sequence order.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace RemoteDesk.Client.Services.Nat;

public sealed class UdpLink : IDisposable
{
    private const byte KindUnreliable = 0;
    private const byte KindReliable = 1;
    private const byte KindAck = 2;
    private const byte KindKeepAlive = 3;

    private const int IdleTimeoutMs = 10000;
    private const int InitialRtoMs = 500;
    private const int MinRtoMs = 200;
    private const int MaxRtoMs = 3000;
    private const int MaxBackoffMs = 5000;
    private const int GiveUpMs = 30000;

    private const double InitialCwnd = 16.0;
    private const double MinCwnd = 4.0;
    private const double MaxCwnd = 512.0;
    private const int SmallPacketBytes = 256;
    private const int MaxWindowWaitMs = 3000;
    /// <summary>
    /// This accepts 512 × 4 = 2048 sequence numbers ahead of the expected one.
    /// </summary>
    private const int MaxReorderWindow = (int)MaxCwnd * 4;

    private readonly UdpClient _udp;
    private IPEndPoint _peer;
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;
    private long _lastRecv = Environment.TickCount64;

    private readonly object _sendLock = new();
    private readonly ConcurrentDictionary<uint, Pending> _pending = new();
    private readonly record struct Pending(byte[] Packet, long LastSent, int Retries, long FirstSent);
    private uint _sendSeq;
    private readonly object _cwLock = new();
    private double _cwnd = InitialCwnd;
    private double _ssthresh = MaxCwnd;
    private int _inFlight;
    private double _srtt = -1;
    private double _rttVar;
    private int _rtoMs = InitialRtoMs;
    /// <summary>
    /// Records when the window was last cut, so one burst of losses cuts it only once.
    /// </summary>
    private long _lastLossTick;

    private readonly object _recvLock = new();
    private uint _expectedSeq;
    private readonly SortedDictionary<uint, byte[]> _recvBuffer = new();

    private long _firstSeqTick;

    public event Action<byte[]>? UnreliableReceived;
    public event Action<byte[]>? PeerRestarted;
    public event Action<byte[]>? ReliableReceived;
    public event Action<string>? Log;
    public event Action? Closed;

    public UdpLink(UdpClient udp, IPEndPoint peer)
    {
        _udp = udp;
        _peer = peer;
    }

    public IPEndPoint Peer => _peer;

    public void Rebind(IPEndPoint newPeer)
    {
        _peer = newPeer;
        // The idle timer is reset so the watchdog doesn't close the link for silence on the old
        // address.
        _lastRecv = Environment.TickCount64;
    }

    public long LastReceiveTick => _lastRecv;

    public int SmoothedRttMs
    {
        get { lock (_cwLock) { return _srtt < 0 ? -1 : (int)_srtt; } }
    }

    public void Start()
    {
        _lastRecv = Environment.TickCount64;
        _ = Task.Run(RetransmitLoop);
        _ = Task.Run(KeepAliveLoop);
        _ = Task.Run(WatchdogLoop);
    }

    public void SendUnreliable(byte[] payload)
    {
        var pkt = new byte[1 + payload.Length];
        pkt[0] = KindUnreliable;
        payload.CopyTo(pkt, 1);
        RawSend(pkt);
    }

    public void SendReliable(byte[] payload)
    {
        // Packets of at most 256 bytes, including the 5-byte header, skip the window check. A
        // 251-byte payload goes straight out, while a 252-byte one may wait.
        if (5 + payload.Length > SmallPacketBytes)
            WaitForWindow();

        var pkt = new byte[5 + payload.Length];
        pkt[0] = KindReliable;
        payload.CopyTo(pkt, 5);
        // Sequence assignment and the send share one lock, so numbers leave in increasing order
        // starting at 1.
        lock (_sendLock)
        {
            uint seq = ++_sendSeq;
            BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(1), seq);
            long now = Environment.TickCount64;
            lock (_cwLock) _inFlight++;
            _pending[seq] = new Pending(pkt, now, 0, now);
            RawSend(pkt);
        }
    }

    private void WaitForWindow()
    {
        lock (_cwLock)
        {
            long deadline = Environment.TickCount64 + MaxWindowWaitMs;
            // Waits in 100 ms slices until an ack frees a slot, the link is cancelled or 3 s pass.
            // On timeout it simply returns and the packet is sent anyway.
            while (_inFlight >= (int)_cwnd && !_cts.IsCancellationRequested)
            {
                int remain = (int)(deadline - Environment.TickCount64);
                if (remain <= 0) return;
                Monitor.Wait(_cwLock, Math.Min(remain, 100));
            }
        }
    }

    private void RawSend(byte[] pkt)
    {
        try { _udp.Send(pkt, pkt.Length, _peer); }
        catch { }
    }

    public void Deliver(byte[] buf)
    {
        if (buf.Length < 1) return;
        _lastRecv = Environment.TickCount64;
        switch (buf[0])
        {
            case KindUnreliable:
                UnreliableReceived?.Invoke(buf[1..]);
                break;

            case KindReliable:
                if (buf.Length < 5) break;
                uint rseq = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(1));
                // A new sequence 1 counts as a peer restart when delivery has already passed 1 and
                // more than 3 s have gone by since the first sequence 1. For example, first seen
                // at tick 10000, a new one at 14000 qualifies. It goes to PeerRestarted without an
                // ack. With no subscriber it falls through to normal handling.
                if (rseq == 1 && _expectedSeq > 1 && _firstSeqTick > 0
                    && Environment.TickCount64 - _firstSeqTick > 3000
                    && PeerRestarted != null)
                {
                    Log?.Invoke("طرفِ مقابل لینکِ تازه ساخته (جلسه\u200Cی جدید) — لینکِ قدیمی بسته و لینکِ جدید ساخته می\u200Cشود.");
                    PeerRestarted(buf);
                    return;
                }
                // Sequences too far ahead are dropped without an ack, so the sender retries later.
                // Old duplicates pass and are acked again, which stops resends whose ack was lost.
                if (!InReceiveWindow(rseq)) break;
                SendAck(rseq);
                DeliverReliable(rseq, buf[5..]);
                break;

            case KindAck:
                if (buf.Length >= 5)
                {
                    uint aseq = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(1));
                    if (_pending.TryRemove(aseq, out var pending))
                        OnAcked(pending);
                }
                break;

            case KindKeepAlive:
                break;
        }
    }

    private void OnAcked(Pending p)
    {
        lock (_cwLock)
        {
            _inFlight = Math.Max(0, _inFlight - 1);
            // Only packets never resent give RTT samples, because an ack for a resent packet can't
            // be matched to one particular send.
            if (p.Retries == 0)
            {
                double sample = Environment.TickCount64 - p.FirstSent;
                if (_srtt < 0)
                {
                    _srtt = sample;
                    _rttVar = sample / 2;
                }
                else
                {
                    _rttVar = 0.75 * _rttVar + 0.25 * Math.Abs(_srtt - sample);
                    _srtt = 0.875 * _srtt + 0.125 * sample;
                }
                // Example: a first sample of 100 ms gives srtt 100 and variance 50, so RTO = 100 +
                // 200 = 300 ms. The result is kept within 200–3000 ms.
                _rtoMs = (int)Math.Clamp(_srtt + Math.Max(4 * _rttVar, 50), MinRtoMs, MaxRtoMs);
            }
            // Below ssthresh each ack adds 1. Above it each ack adds 1/cwnd, about one per full
            // window.
            _cwnd = _cwnd < _ssthresh ? _cwnd + 1 : _cwnd + 1 / _cwnd;
            if (_cwnd > MaxCwnd) _cwnd = MaxCwnd;
            Monitor.PulseAll(_cwLock);
        }
    }

    private void SendAck(uint seq)
    {
        var pkt = new byte[5];
        pkt[0] = KindAck;
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(1), seq);
        RawSend(pkt);
    }

    private bool InReceiveWindow(uint seq)
    {
        lock (_recvLock)
        {
            ulong expected = _expectedSeq == 0 ? 1UL : _expectedSeq;
            return seq < expected + MaxReorderWindow;
        }
    }

    private void DeliverReliable(uint seq, byte[] payload)
    {
        lock (_recvLock)
        {
            if (_expectedSeq == 0) _expectedSeq = 1;
            if (seq == 1 && _firstSeqTick == 0) _firstSeqTick = Environment.TickCount64;
            if (seq < _expectedSeq) return;
            _recvBuffer[seq] = payload;
            // Drains consecutive buffered payloads. Handlers run while _recvLock is held, so they
            // see payloads one at a time and in order.
            while (_recvBuffer.TryGetValue(_expectedSeq, out var next))
            {
                _recvBuffer.Remove(_expectedSeq);
                _expectedSeq++;
                ReliableReceived?.Invoke(next);
            }
        }
    }

    private async Task RetransmitLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                if (!await RetransmitOnce()) break;
            }
            catch (Exception ex)
            {
                Log?.Invoke("خطا در حلقه\u200Cی ارسالِ مجدد (ادامه می\u200Cدهد): " + ex.Message);
                try { await Task.Delay(50, _cts.Token); }
                catch { break; }
            }
        }
    }

    private async Task<bool> RetransmitOnce()
    {
        int rto;
        int budget;
        lock (_cwLock) { rto = _rtoMs; budget = Math.Max(4, (int)_cwnd); }
        long now = Environment.TickCount64;
        bool resent = false;
        // The snapshot is sorted by sequence so the oldest packets are resent first, at most
        // max(4, cwnd) per pass.
        foreach (var kv in _pending.ToArray().OrderBy(k => k.Key))
        {
            if (budget <= 0) break;
            // Backoff doubles per retry up to 16× and is capped at 5000 ms. For example, RTO 300
            // with 3 retries waits 2400 ms.
            int timeout = Math.Min(rto << Math.Min(kv.Value.Retries, 4), MaxBackoffMs);
            if (now - kv.Value.LastSent < timeout) continue;
            // A packet still unacknowledged 30 s after its first send closes the whole link.
            if (now - kv.Value.FirstSent > GiveUpMs)
            {
                Log?.Invoke($"ارسالِ مطمئن #{kv.Key} پس از {GiveUpMs / 1000} ثانیه نرسید — لینک بسته می\u200Cشود تا اتصال از نو برقرار شود.");
                Dispose();
                return false;
            }
            RawSend(kv.Value.Packet);
            // The update compares against the snapshot value, so a packet acked in the meantime is
            // not put back.
            _pending.TryUpdate(kv.Key, kv.Value with { LastSent = now, Retries = kv.Value.Retries + 1 }, kv.Value);
            budget--;
            resent = true;
        }
        if (resent)
        {
            lock (_cwLock)
            {
                // The window is cut at most once per max(rto, 100) ms. For example, cwnd 20
                // becomes 10, and it never goes below 4.
                if (now - _lastLossTick > Math.Max(rto, 100))
                {
                    _ssthresh = Math.Max(_cwnd / 2, MinCwnd);
                    _cwnd = _ssthresh;
                    _lastLossTick = now;
                }
            }
        }
        try { await Task.Delay(Math.Clamp(rto / 4, 20, 100), _cts.Token); }
        catch { return false; }
        return true;
    }

    private async Task KeepAliveLoop()
    {
        // A one-byte keep-alive every 5 s refreshes the peer's idle timer even when no data flows.
        var ka = new[] { KindKeepAlive };
        while (!_cts.IsCancellationRequested)
        {
            RawSend(ka);
            try { await Task.Delay(5000, _cts.Token); }
            catch { break; }
        }
    }

    private async Task WatchdogLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(2000, _cts.Token); }
            catch { break; }
            // The check runs every 2 s, so the link closes between 10 and about 12 s after the
            // last datagram.
            if (Environment.TickCount64 - _lastRecv > IdleTimeoutMs)
            {
                Log?.Invoke("peer بی\u200Cپاسخ ماند؛ اتصال بسته شد.");
                Dispose();
                break;
            }
        }
    }

    public void Dispose()
    {
        // Only the first call acts, and the UdpClient is left open for its owner.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts.Cancel(); } catch { }
        lock (_cwLock) { Monitor.PulseAll(_cwLock); }
        try { Closed?.Invoke(); } catch { }
    }
}
