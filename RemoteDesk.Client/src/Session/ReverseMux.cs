using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>The logical streams a session carries in the reverse direction.</summary>
public enum ReverseStream : byte
{
    /// <summary>This side's screen, shown to the peer (a reverse host session).</summary>
    Screen = 1,
    /// <summary>This side's shared folders, browsed by the peer.</summary>
    Files = 2,
}

/// <summary>
/// Carries the reverse streams inside one session channel as ReverseMuxData messages.
/// Payload: [stream:1][op:1][innerType:1][innerPayload…] for data (op 0), [stream:1][op:1] for
/// close (op 1). A stream's inbox is made on the first data that arrives for it, so data that
/// comes before this side opens the stream is kept for its reader.
/// </summary>
public sealed class ReverseMux : IDisposable
{
    private const byte OpData = 0, OpClose = 1;

    private readonly IMessageChannel _channel;
    private readonly Dictionary<ReverseStream, MuxStream> _streams = new();
    private readonly object _gate = new();
    private bool _disposed;

    public ReverseMux(IMessageChannel channel) => _channel = channel;

    /// <summary>The open stream of this kind, or a new one.</summary>
    public IMessageChannel GetStream(ReverseStream s)
    {
        lock (_gate) return GetOrAdd(s);
    }

    /// <summary>Ends the stream here and tells the peer, whose reader then ends too.</summary>
    public void CloseStream(ReverseStream s) => Close(s, null);

    /// <summary>Hands one ReverseMuxData payload from the peer to its stream.</summary>
    public void Deliver(byte[] payload)
    {
        if (payload.Length < 2) return;
        var s = (ReverseStream)payload[0];
        MuxStream? st;
        if (payload[1] == OpClose)
        {
            lock (_gate) _streams.Remove(s, out st);
            st?.Complete();
            return;
        }
        if (payload.Length < 3) return;
        lock (_gate)
        {
            if (_disposed) return;
            st = GetOrAdd(s);
        }
        st.Add(((SessionMessageType)payload[2], payload.AsSpan(3).ToArray()));
    }

    /// <summary>Ends every stream's reader; the session channel itself stays with its owner.</summary>
    public void Dispose()
    {
        List<MuxStream> all;
        lock (_gate)
        {
            _disposed = true;
            all = new List<MuxStream>(_streams.Values);
            _streams.Clear();
        }
        foreach (var st in all) st.Complete();
    }

    private MuxStream GetOrAdd(ReverseStream s)
    {
        if (!_streams.TryGetValue(s, out var st)) _streams[s] = st = new MuxStream(this, s);
        return st;
    }

    /// <summary>With <paramref name="only"/> set, closes the stream only while it is still the open one of its kind.</summary>
    private void Close(ReverseStream s, MuxStream? only)
    {
        MuxStream? st;
        lock (_gate)
        {
            if (!_streams.TryGetValue(s, out st) || (only is not null && !ReferenceEquals(st, only))) return;
            _streams.Remove(s);
        }
        st.Complete();
        _channel.Send(SessionMessageType.ReverseMuxData, new[] { (byte)s, OpClose });
    }

    private sealed class MuxStream : IMessageChannel
    {
        private readonly ReverseMux _mux;
        private readonly BlockingCollection<(SessionMessageType Type, byte[] Payload)> _inbox = new();
        private volatile bool _closed;
        public ReverseStream Kind { get; }

        public MuxStream(ReverseMux mux, ReverseStream kind) { _mux = mux; Kind = kind; }

        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
        {
            // A closed stream sends nothing: the peer would open a fresh inbox for it.
            if (_closed) throw new IOException("جریانِ معکوس بسته شده است.");
            var frame = new byte[3 + payload.Length];
            frame[0] = (byte)Kind;
            frame[1] = OpData;
            frame[2] = (byte)type;
            payload.CopyTo(frame.AsSpan(3));
            _mux._channel.Send(SessionMessageType.ReverseMuxData, frame);
        }

        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
        {
            // Queued messages are still returned after Complete; then Take throws.
            try { return _inbox.Take(ct); }
            catch (InvalidOperationException) { throw new OperationCanceledException("جریانِ معکوس بسته شد."); }
        }

        public void Add((SessionMessageType, byte[]) m)
        {
            try { _inbox.Add(m); } catch (InvalidOperationException) { }
        }

        public void Complete()
        {
            _closed = true;
            try { _inbox.CompleteAdding(); } catch { }
        }

        public void Dispose()
        {
            try { _mux.Close(Kind, this); } catch { }
        }
    }
}
