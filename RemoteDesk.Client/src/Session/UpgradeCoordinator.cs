using System.Collections.Concurrent;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// ارتقای ۲-فازیِ جلسهٔ رله به مسیرِ مستقیم، با توافقِ هر دو طرف:
/// مسیرِ مستقیم اوّل «پایدار» می‌شود، بعد خودش offer می‌دهد و مسیرِ اصلی را فقط وقتی عوض می‌کند
/// که طرفِ مقابل قبول کرده و با probe از همان مسیرِ مستقیم مطمئن شده که واقعاً زنده است.
/// probe همیشه روی مسیرِ کاندیداست، نه روی لینک‌ای که قرار است ترک شود، پس حتماً دادهٔ زنده
/// است نه echo به خودِ فرستنده.
/// </summary>
public sealed class UpgradeCoordinator : IDisposable
{
    /// <summary>
    /// A candidate must stay stored this long, counted from OfferCandidate, before an offer is
    /// sent.
    /// </summary>
    private static readonly TimeSpan StableFor = TimeSpan.FromSeconds(4);
    private readonly MigratingChannel _channel;
    private readonly Action<SessionMessageType, byte[]> _send;
    private readonly Action _requestKeyframe;
    private readonly object _gate = new();
    private IMessageChannel? _candidate;
    private string _candidateName = "";
    private DateTime _candidateSince;
    private bool _offerSent;
    private bool _peerAccepted;
    private bool _peerProbed;
    private bool _done;

    public UpgradeCoordinator(MigratingChannel channel, Action<SessionMessageType, byte[]> send,
                              Action requestKeyframe)
    {
        _channel = channel;
        _send = send;
        _requestKeyframe = requestKeyframe;
    }

    public bool Upgraded { get { lock (_gate) return _done; } }

    /// <summary>
    /// مسیر مستقیم زنده شده — فقط ذخیره می‌کنیم و منتظرِ Tick می‌مانیم؛ ارتقا هنوز شروع نمی‌شود.
    /// </summary>
    public void OfferCandidate(IMessageChannel direct, string name)
    {
        lock (_gate)
        {
            // Only the first candidate is kept. Later ones are ignored until a fallback reset or a
            // failed probe clears it.
            if (_done || _candidate != null) return;
            _candidate = new ProbeWatch(direct, this);
            _candidateName = name;
            _candidateSince = DateTime.UtcNow;
        }
        AppLog.Log("UPGRADE", "مسیرِ مستقیم پیدا شد (" + name + ") — در حالِ سنجشِ پایداری.");
    }

    /// <summary>
    /// صدا زدنِ دوره‌ای: پس از بازگشت به رله حالت را برای تلاشِ دوباره پاک می‌کند و وقتی
    /// مسیرِ مستقیم به‌اندازهٔ کافی پایدار ماند پیشنهادِ ارتقا می‌فرستد.
    /// </summary>
    public void Tick()
    {
        lock (_gate)
        {
            // Once the migrated session has fallen back to the relay, all flags are cleared so a
            // new candidate can go through both phases again.
            if (_done && _channel.OnFallback)
            {
                _done = false;
                _offerSent = false;
                _peerAccepted = false;
                _peerProbed = false;
                _candidate = null;   // حافظهٔ کاندیدِ قبلی دیگر معتبر نیست
                AppLog.Log("UPGRADE", "مسیرِ مستقیم از دست رفت — آماده\u200Cی تلاشِ دوباره.");
            }
        }
        // CanUpgradeNow is queried without holding _gate.
        if (!_channel.CanUpgradeNow) return;

        lock (_gate)
        {
            if (_done || _offerSent || _candidate == null) return;
            if (DateTime.UtcNow - _candidateSince < StableFor) return;
            // The flag is set under the lock before sending, so concurrent Ticks send only one
            // offer.
            _offerSent = true;
        }
        AppLog.Log("UPGRADE", "لینک پایدار است — پیشنهادِ ارتقا ارسال شد.");
        TrySend(SessionMessageType.UpgradeOffer, Array.Empty<byte>());
    }

    public void OnOfferReceived()
    {
        bool haveCandidate;
        lock (_gate) { haveCandidate = _candidate != null && !_done; if (haveCandidate) _peerAccepted = true; }
        // The reply is 1 to accept and 0 to decline. On accept, this side also probes the direct
        // path so the offerer can finish, and moves over itself once the offerer's probe arrives.
        TrySend(SessionMessageType.UpgradeAccept, new[] { haveCandidate ? (byte)1 : (byte)0 });
        if (!haveCandidate)
        {
            AppLog.Log("UPGRADE", "پیشنهادِ ارتقا رد شد — مسیرِ مستقیمی نداریم.");
            return;
        }
        SendProbeOnCandidate();
        TryFinish();
    }

    public void OnAcceptReceived(bool accepted)
    {
        if (!accepted)
        {
            AppLog.Log("UPGRADE", "طرفِ مقابل ارتقا را نپذیرفت — روی رله می\u200Cمانیم.");
            // Clearing _offerSent while keeping the candidate lets the next Tick offer again.
            lock (_gate) { _offerSent = false; }
            return;
        }
        lock (_gate) { _peerAccepted = true; }
        SendProbeOnCandidate();
        // This finishes only if the peer's probe has already arrived. Otherwise OnProbeReceived
        // completes it.
        TryFinish();
    }

    public void OnProbeReceived()
    {
        lock (_gate) { _peerProbed = true; }
        AppLog.Log("UPGRADE", "probe از مسیرِ مستقیم رسید — مسیر تأیید شد.");
        TryFinish();
    }

    private void SendProbeOnCandidate()
    {
        IMessageChannel? c;
        lock (_gate) c = _candidate;
        if (c == null) return;
        try { c.Send(SessionMessageType.UpgradeProbe, ReadOnlySpan<byte>.Empty); }
        catch (Exception ex)
        {
            AppLog.Log("UPGRADE", "ارسالِ probe ناموفق: " + ex.Message);
            // A failed probe discards the candidate, so no offer is repeated until a new candidate
            // arrives.
            lock (_gate) { _candidate = null; _offerSent = false; }
        }
    }

    /// <summary>
    /// طرفِ مقابل پیشنهاد را پذیرفته و probe از مسیرِ مستقیم رسیده — کانال را به مسیرِ مستقیم
    /// منتقل کن و یک keyframe تازه بخواه.
    /// </summary>
    private void TryFinish()
    {
        IMessageChannel? c;
        string name;
        lock (_gate)
        {
            // All three conditions are required. Setting _done and clearing the candidate inside
            // the lock ensures only one caller migrates.
            if (_done || !_peerAccepted || !_peerProbed || _candidate == null) return;
            c = _candidate; name = _candidateName;
            _done = true; _candidate = null;
        }
        _channel.MigrateTo(c, name);
        // Picture messages travel unreliably, so the picture restarts from a full frame on the new
        // path.
        try { _requestKeyframe(); } catch { }
        AppLog.Log("UPGRADE", "✅ جلسه به مسیرِ مستقیم (" + name + ") منتقل شد.");
    }

    private void TrySend(SessionMessageType type, byte[] payload)
    {
        try { _send(type, payload); } catch { }
    }

    /// <summary>
    /// The candidate's only reader: passes the peer's probe to OnProbeReceived and keeps every other
    /// message for Read, which MigratingChannel takes over once the candidate becomes a leg.
    /// </summary>
    private sealed class ProbeWatch : IMessageChannel
    {
        private readonly IMessageChannel _inner;
        private readonly BlockingCollection<(SessionMessageType Type, byte[] Payload)> _inbox = new();

        public ProbeWatch(IMessageChannel inner, UpgradeCoordinator owner)
        {
            _inner = inner;
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var m = inner.Read(CancellationToken.None);
                        if (m.Type == SessionMessageType.UpgradeProbe) owner.OnProbeReceived();
                        else _inbox.Add(m);
                    }
                }
                catch { }
                finally { _inbox.CompleteAdding(); }
            });
        }

        public long LastActivityTick => _inner.LastActivityTick;
        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload) => _inner.Send(type, payload);

        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
        {
            try { return _inbox.Take(ct); }
            catch (InvalidOperationException) { throw new OperationCanceledException("کانال بسته شد."); }
        }

        public void Dispose() => _inner.Dispose();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The candidate is disposed only while it is unused. After migration, _channel holds
            // it.
            if (!_done && _candidate != null)
            {
                try { _candidate.Dispose(); } catch { }
            }
            _candidate = null;
        }
    }
}
