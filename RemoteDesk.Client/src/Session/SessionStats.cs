namespace RemoteDesk.Client.Session;

/// <summary>
/// What the viewer received over the last <c>windowSeconds</c>: frames per second, kilobits per
/// second and keyframes, plus the last ping round trip. Fed by the receive thread, read by the UI.
/// </summary>
public sealed class SessionStats(int windowSeconds)
{
    private readonly object _gate = new();
    private readonly Queue<(long Tick, int Bytes, bool Key)> _frames = new();
    private int? _rtt;

    /// <summary>The frame rate the viewer asked the host for.</summary>
    public int RequestedFps { get; set; }

    public void NoteRtt(int ms) { lock (_gate) _rtt = ms; }

    public void AddFrame(int bytes, bool isKeyframe)
    {
        lock (_gate)
        {
            _frames.Enqueue((Environment.TickCount64, bytes, isKeyframe));
            Trim();
        }
    }

    /// <summary>Last ping round trip in milliseconds; null before the first pong.</summary>
    public int? RttMs { get { lock (_gate) return _rtt; } }

    public double Fps { get { lock (_gate) { Trim(); return _frames.Count / (double)windowSeconds; } } }

    public double Kbps { get { lock (_gate) { Trim(); return _frames.Sum(f => (long)f.Bytes) * 8 / 1000.0 / windowSeconds; } } }

    public int Keyframes { get { lock (_gate) { Trim(); return _frames.Count(f => f.Key); } } }

    private void Trim()
    {
        var from = Environment.TickCount64 - windowSeconds * 1000L;
        while (_frames.Count > 0 && _frames.Peek().Tick < from) _frames.Dequeue();
    }
}
