using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;

namespace RemoteDesk.Client.Session;

/// <summary>
/// Client-side protection against network sources that flood the listener: any
/// device that can reach the port can send hello, hold handshakes open, or push
/// requests into the connection-request dialog. The defences are a per-IP limit
/// on handshakes in flight, strike counters over a 10-minute window, and
/// temporary blocks once a limit is exceeded.
/// </summary>
public static class ClientGuard
{
    public const int MaxPendingPerIp  = 4;   // hellos in flight at once
    public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);
    public const int BadHelloLimit    = 6;   // per IP per 10 min
    /// <summary>Hard password tries per IP per 10 min.</summary>
    public const int BadPasswordLimit = 5;
    public const int ApprovalPrompts  = 3;   // requests surfaced per IP per 10 min
    public const int ApprovalLimit    = 8;   // beyond this the IP is blocked outright

    /// <summary>Length of a block in minutes; set by the app.</summary>
    public static int BanMinutes { get; set; } = 60;
    public static event Action<string, string>? Blocked; // (ip, reason)

    private static readonly ConcurrentDictionary<string, DateTime> _bans = new();
    private static readonly ConcurrentDictionary<string, int> _pending = new();
    private static readonly ConcurrentDictionary<string, System.Collections.Generic.Queue<long>> _counters = new();

    // ---- identity --------------------------------------------------------

    public static string IpOf(EndPoint? ep)
    {
        // A non-IP endpoint yields "", which Exempt treats as exempt.
        if (ep is not IPEndPoint ip) return "";
        // IPv4-mapped IPv6 is converted to plain IPv4 so one client shares the same bans and
        // counters on either socket family.
        return (ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address).ToString();
    }

    /// <summary>
    /// Loopback and unknown sources are never counted or blocked.
    /// </summary>
    private static bool Exempt(string ip) => string.IsNullOrEmpty(ip) || ip == "127.0.0.1" || ip == "::1";

    // ---- state -----------------------------------------------------------

    public static bool IsBlocked(string ip)
    {
        if (Exempt(ip) || !_bans.TryGetValue(ip, out var until)) return false;
        if (until > DateTime.UtcNow) return true;
        // An expired block is removed lazily, on the first lookup after it ends.
        _bans.TryRemove(ip, out _);
        return false;
    }

    public static bool BeginHandshake(string ip)
    {
        if (Exempt(ip)) return true;
        if (IsBlocked(ip)) return false;
        // The count is raised before it is checked, so the fifth concurrent hello is refused.
        // EndHandshake undoes that increment, and every true return needs a matching EndHandshake.
        if (_pending.AddOrUpdate(ip, 1, (_, v) => v + 1) > MaxPendingPerIp)
        {
            EndHandshake(ip);
            return false; // deliberately silent — no ban on the knock
        }
        return true;
    }

    public static void EndHandshake(string ip)
    {
        if (Exempt(ip)) return;
        // The count floors at 0 and its entry is never removed.
        _pending.AddOrUpdate(ip, 0, (_, v) => Math.Max(0, v - 1));
    }

    // ---- strikes ---------------------------------------------------------

    public static void BadHello(string ip, string kind) => Count(ip, "hello", BadHelloLimit, kind);
    public static void BadPassword(string ip) => Count(ip, "pw", BadPasswordLimit, "auth-flood");

    /// <summary>Called before surfacing each connection request. False means the
    /// request is dropped silently — the operator stops being asked.</summary>
    public static bool AllowApprovalPrompt(string ip)
    {
        if (Exempt(ip)) return true;
        // Within 10 minutes, requests 1–3 are surfaced, 4–8 are dropped silently, and the 9th
        // blocks the IP.
        var n = Tick(ip, "approval");
        if (n > ApprovalLimit) { Ban(ip, "approval-flood"); return false; }
        return n <= ApprovalPrompts;
    }

    /// <summary>
    /// A session was established: every strike counter starts again from zero. Blocks stay.
    /// </summary>
    public static void ResetLockdown() => _counters.Clear();

    private static void Count(string ip, string bucket, int limit, string kind)
    {
        if (Exempt(ip)) return;
        // A strike over the limit blocks the IP, e.g. the sixth bad password within 10 minutes.
        if (Tick(ip, bucket) > limit) Ban(ip, kind);
    }

    private static int Tick(string ip, string bucket)
    {
        var q = _counters.GetOrAdd(bucket + "|" + ip, _ => new System.Collections.Generic.Queue<long>());
        lock (q)
        {
            // TickCount64 is monotonic, so wall-clock changes do not shrink or extend the window.
            var now = Environment.TickCount64;
            var cutoff = now - 600_000; // 10 minutes
            while (q.Count > 0 && q.Peek() < cutoff) q.Dequeue();
            q.Enqueue(now);
            return q.Count;
        }
    }

    private static void Ban(string ip, string kind)
    {
        // A BanMinutes below 1 is raised to 1 minute.
        _bans[ip] = DateTime.UtcNow.AddMinutes(Math.Max(1, BanMinutes));
        // Every bucket for the IP is cleared, so it starts with no strikes once the block ends.
        foreach (var key in _counters.Keys.Where(k => k.EndsWith("|" + ip)))
            _counters.TryRemove(key, out _);
        // Exceptions from Blocked subscribers are swallowed so a handler cannot stop the block.
        try { Blocked?.Invoke(ip, kind); } catch { }
    }
}
