/*
 * Turns session messages into datagrams on a UdpLink and rebuilds them on arrival. Send puts the
 * type byte in front of the payload. A result of up to 1000 bytes goes out as one Whole packet; a
 * larger one is split into Frag packets with a 9-byte header holding the id, the chunk index and
 * the chunk count. Screen and Keyframe travel on the unreliable path and everything else on the
 * reliable one. Incoming datagrams from both paths are reassembled under one lock and queued for
 * Read. Closing the link completes the queue, so Read then throws OperationCanceledException.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// IMessageChannel روی <see cref="UdpLink"/> — با قطعه‌سازیِ پیام‌های بزرگ. پیام‌های تصویری
/// (Screen/Keyframe، نوعِ ۲/۱۳) روی کانالِ بی‌اتکا می‌روند؛ باقیِ پیام‌ها قابل‌اتکا.
/// ارسالِ تعدادِ زیادی قطعهٔ بی‌اتکا با مکث‌های کوتاه پخش می‌شود.
/// </summary>
public sealed class UdpChannel : IMessageChannel
{
    private const int MaxChunk = 1000;
    private const byte Whole = 0;
    private const byte Frag = 1;

    private readonly UdpLink _link;
    private readonly BlockingCollection<(SessionMessageType, byte[])> _inbox = new();
    private int _sendMsgId;
    private readonly Dictionary<int, Reasm> _reasmLosable = new();
    private readonly Dictionary<int, Reasm> _reasmReliable = new();
    private readonly object _reasmLock = new();

    public UdpChannel(UdpLink link)
    {
        _link = link;
        // Each path feeds its own reassembly map, so chunks from the unreliable and reliable paths
        // are never combined.
        _link.UnreliableReceived += d => OnDatagram(d, losable: true);
        _link.ReliableReceived += d => OnDatagram(d, losable: false);
        _link.Closed += () => { try { _inbox.CompleteAdding(); } catch { } };
    }

    private readonly object _sendGate = new();

    public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        var framed = new byte[1 + payload.Length];
        framed[0] = (byte)type;
        payload.CopyTo(framed.AsSpan(1));
        bool losable = IsLosable(type);

        // The limit covers the type byte too, so a Whole packet is at most 1001 bytes.
        if (framed.Length <= MaxChunk)
        {
            var pkt = new byte[1 + framed.Length];
            pkt[0] = Whole;
            framed.CopyTo(pkt, 1);
            SendRaw(pkt, losable);
            return;
        }

        int id = Interlocked.Increment(ref _sendMsgId);
        // Ceiling division: a 2500-byte frame gives 3 chunks of 1000, 1000 and 500 bytes.
        int total = (framed.Length + MaxChunk - 1) / MaxChunk;
        // Holding this lock while sending keeps the chunks of two large messages sent at the same
        // time from interleaving.
        lock (_sendGate)
        {
            for (int c = 0; c < total; c++)
            {
                int off = c * MaxChunk;
                int len = Math.Min(MaxChunk, framed.Length - off);
                var pkt = new byte[9 + len];
                pkt[0] = Frag;
                BinaryPrimitives.WriteInt32BigEndian(pkt.AsSpan(1), id);
                BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(5), (ushort)c);
                BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(7), (ushort)total);
                Array.Copy(framed, off, pkt, 9, len);
                SendRaw(pkt, losable);
                // Pacing applies only to unreliable messages of more than 24 chunks, with a 1 ms
                // pause after chunks 15, 31, 47 and so on.
                if (losable && total > 24 && (c & 15) == 15) Thread.Sleep(1);
            }
        }
    }

    public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
    {
        // Take throws InvalidOperationException once adding is complete and the queue is empty;
        // callers see that as a cancelled read.
        try { return _inbox.Take(ct); }
        catch (InvalidOperationException) { throw new OperationCanceledException("اتصال قطع شد."); }
    }

    private void SendRaw(byte[] pkt, bool losable)
    {
        if (losable) _link.SendUnreliable(pkt);
        else _link.SendReliable(pkt);
    }

    private void OnDatagram(byte[] data, bool losable)
    {
        if (data.Length < 1) return;

        if (data[0] == Whole)
        {
            EnqueueFramed(data, 1, data.Length - 1);
            return;
        }

        if (data[0] != Frag || data.Length < 9) return;

        int id = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1));
        int chunkIdx = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5));
        int total = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(7));
        // A chunk count of zero, or an index outside the count, would break the indexing below, so
        // such packets are dropped.
        if (total == 0 || chunkIdx >= total) return;

        var map = losable ? _reasmLosable : _reasmReliable;
        lock (_reasmLock)
        {
            if (!map.TryGetValue(id, out var r))
            {
                r = new Reasm(total);
                map[id] = r;
                // Runs right after the insert, so a map that grows to 17 pending messages loses
                // the one created earliest.
                EvictStale(map);
            }
            // A chunk whose count differs from the first chunk's is ignored, and so is a duplicate
            // chunk.
            if (r.Count == total && r.Chunks[chunkIdx] == null)
            {
                r.Chunks[chunkIdx] = data[9..];
                r.Have++;
            }
            if (r.Have == r.Count)
            {
                map.Remove(id);
                int sum = 0;
                foreach (var c in r.Chunks) sum += c.Length;
                var full = new byte[sum];
                int at = 0;
                foreach (var c in r.Chunks)
                {
                    Array.Copy(c, 0, full, at, c.Length);
                    at += c.Length;
                }
                EnqueueFramed(full, 0, full.Length);
            }
        }
    }

    private void EnqueueFramed(byte[] buf, int offset, int len)
    {
        if (len < 1) return;
        var type = (SessionMessageType)buf[offset];
        var payload = len > 1 ? buf[(offset + 1)..(offset + len)] : Array.Empty<byte>();
        // After CompleteAdding, Add throws; the exception is swallowed, so late datagrams are
        // dropped.
        try { _inbox.Add((type, payload)); } catch { }
    }

    private static void EvictStale(Dictionary<int, Reasm> map)
    {
        if (map.Count <= 16) return;
        int oldest = -1;
        long oldestTick = long.MaxValue;
        foreach (var kv in map)
            if (kv.Value.Seen < oldestTick) { oldestTick = kv.Value.Seen; oldest = kv.Key; }
        if (oldest != -1) map.Remove(oldest);
    }

    private static bool IsLosable(SessionMessageType t) =>
        t == SessionMessageType.Screen || t == SessionMessageType.Keyframe;

    /// <summary>تیکِ آخرین داده‌ای که از این لینک رسیده (برای خود-ترمیم).</summary>
    public long LastActivityTick => _link.LastReceiveTick;

    public void Dispose()
    {
        try { _inbox.CompleteAdding(); } catch { }
        try { _link.Dispose(); } catch { }
    }

    private sealed class Reasm
    {
        public readonly int Count;
        public readonly byte[][] Chunks;
        public int Have;
        public readonly long Seen;
        /// <summary>
        /// Have counts distinct filled slots, and the message is complete when Have equals Count.
        /// Seen is the creation tick that EvictStale compares.
        /// </summary>
        public Reasm(int count) { Count = count; Chunks = new byte[count][]; Seen = Environment.TickCount64; }
    }
}
