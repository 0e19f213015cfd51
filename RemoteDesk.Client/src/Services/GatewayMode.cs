/*
 * Keeps a process-wide table of gateways heard through network announcements, holding at most five
 * entries, and raises Discovered when a gateway is new, has changed host or port, or reappears
 * after more than two minutes of silence. Recent, Candidates and PreferredCandidates combine that
 * table with the address book's manual address into an ordered list of host/port targets without
 * duplicates. VerifyAsync then fetches a gateway's signed policy, checks its signature against an
 * embedded public key, and compares the TLS key hash observed for the host with the policy. It
 * pins that hash only when every check passes.
 */
using System.Collections.Concurrent;
using System.Text;
using RemoteDesk.Client.Models;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client.Services;

/// <summary>
/// کشفِ گیت\u200Cویِ محلی و کمکی‌های بخشِ گیت\u200Cویِ دفترچه\u200Cٔ آدرس.
/// </summary>
internal static class GatewayMode
{
    /// <summary>
    /// Entries are immutable, so each announcement replaces the stored record, and SeenUtc drives
    /// every freshness window below.
    /// </summary>
    public sealed record Found(string GatewayId, string Name, string Host, int Port, DateTime SeenUtc);

    /// <summary>روی آمدن یا تغییرِ یک گیت\u200Cوی در شبکه</summary>
    public static event Action<Found>? Discovered;

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Found> _found =
        new(StringComparer.Ordinal);

    /// <summary>یک اعلام از شبکه</summary>
    public static void OnAnnouncement(GatewayAnnouncement a, string ip)
    {
        // Ids must be 1 to 12 ASCII digits, so "12a" or a 13-digit id is dropped without logging.
        if (string.IsNullOrEmpty(a.Id) || a.Id.Length > 12 || !a.Id.All(char.IsAsciiDigit)) return;

        // ظرفیت: سقفِ ۵ گیت\u200Cویِ شناخته؛ قدیمی\u200Cترین فقط اگر یک دقیقه دیده نشده باشد کنار می\u200Cرود
        if (!_found.ContainsKey(a.Id) && _found.Count >= 5)
        {
            // With five entries, the oldest is evicted only if it is at least a minute old. If it
            // was seen 90 seconds ago it goes; if it was seen 30 seconds ago, the new gateway is
            // ignored.
            var oldest = _found.Values.OrderBy(x => x.SeenUtc).First();
            if (DateTime.UtcNow - oldest.SeenUtc < TimeSpan.FromMinutes(1)) return;
            _found.TryRemove(oldest.GatewayId, out _);
        }
        // A port outside 1–65535 falls back to 8587, and names longer than 80 characters are cut.
        var hub = new Found(a.Id, Trim(a.Name, 80), ip, a.HubPort > 0 && a.HubPort < 65536 ? a.HubPort : 8587, DateTime.UtcNow);
        // This is computed before the overwrite below, because it compares against the previous
        // record.
        var fresh = !_found.TryGetValue(a.Id, out var prev) || prev.Host != ip || prev.Port != hub.Port
                    || DateTime.UtcNow - prev.SeenUtc > TimeSpan.FromMinutes(2);
        _found[a.Id] = hub;
        if (fresh)
        {
            AppLog.Log("GATEWAY", $"گیت‌وی در شبکه دیده شد: {a.Name} ({a.Id}) روی {ip}:{hub.Port}");
            Discovered?.Invoke(hub);
        }
    }

    /// <summary>گیت\u200Cوی\u200Cهایِ تازه (یک دقیقه اخیر)، تازه\u200Cترین اول</summary>
    public static List<Found> Recent() =>
        _found.Values.Where(f => DateTime.UtcNow - f.SeenUtc < TimeSpan.FromMinutes(1))
            .OrderByDescending(f => f.SeenUtc).ToList();

    /// <summary>
    /// This uses the same one-minute window as Recent.
    /// </summary>
    public static bool AnyRecent => _found.Values.Any(f => DateTime.UtcNow - f.SeenUtc < TimeSpan.FromMinutes(1));

    /// <summary>
    /// A null input yields an empty string.
    /// </summary>
    private static string Trim(string s, int max) => (s ?? "").Length <= max ? s ?? "" : s[..max];

    /// <summary>نامزدِ اتصال: آدرسِ دستی، اعلامِ شبکه یا DNS</summary>
    public sealed record Candidate(string Host, int Port, string Source);

    /// <summary>
    /// The manual address is always kept. A network candidate survives only if a recent gateway at
    /// that host and port has a stored credential, found by taking the part of each credential key
    /// before '|', the layout CredentialKey produces.
    /// </summary>
    public static List<Candidate> PreferredCandidates(AddressBookData d)
    {
        var member = d.GatewayCredentials.Keys.Select(k => k.Split('|')[0]).ToHashSet();
        var all = Candidates(d, false);
        var recent = Recent();
        return all.Where(c => c.Source == "آدرسِ دستی" || recent.Any(f => f.Host == c.Host && f.Port == c.Port && member.Contains(f.GatewayId))).ToList();
    }

    /// <summary>
    /// The manual address comes first, then recent announcements newest first, skipping host/port
    /// pairs already listed. The DNS fallback is added only when requested and the list is
    /// otherwise empty.
    /// </summary>
    public static List<Candidate> Candidates(AddressBookData d, bool includeDns)
    {
        var list = new List<Candidate>();
        var manual = (d.GatewayManualAddress ?? "").Trim();
        if (manual.Length > 0)
        {
            var host = manual;
            var port = 8587;
            if (manual.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(manual, UriKind.Absolute, out var u))
            {
                host = u.Host;
                port = u.IsDefaultPort ? 8587 : u.Port;
            }
            else
            {
                var i = manual.LastIndexOf(':');
                if (i > 0 && int.TryParse(manual[(i + 1)..], out var p)) { host = manual[..i]; port = p; }
            }
            list.Add(new Candidate(host, port, "آدرسِ دستی"));
        }
        foreach (var f in Recent())
            if (!list.Any(c => c.Host == f.Host && c.Port == f.Port)) list.Add(new Candidate(f.Host, f.Port, "اعلامِ شبکه"));
        if (includeDns && list.Count == 0) list.Add(new Candidate("peldenor-gateway", 8587, "DNS"));
        return list;
    }

    /// <summary>
    /// This is true only when a forced id belongs to a gateway heard within the last minute.
    /// </summary>
    public static bool ForcedGatewayPresent(Models.AddressBookData d) =>
        d.GatewayForcedIds.Count > 0 && Recent().Any(f => d.GatewayForcedIds.Contains(f.GatewayId));

    /// <summary>اثرِ انگشتِ ماشین — SHA-256 روی شناسهٔ ماشین؛ بدونِ شناسه خالی است</summary>
    public static string MachineFingerprint
    {
        get
        {
            // Without a machine GUID the result is empty. Otherwise it is 64 lowercase hex
            // characters of SHA-256 over a fixed prefix plus the GUID.
            var guid = MachineIdentity.MachineGuid;
            return string.IsNullOrEmpty(guid)
                ? ""
                : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes("peldenor-gw-fp|" + guid))).ToLowerInvariant();
        }
    }

    /// <summary>کلیدِ احرازِ یک گیت\u200Cوی: شناسهٔ گیت\u200Cوی + شناسهٔ ماشین — اعتبارِ هر گیت\u200Cوی جدا می\u200Cماند</summary>
    public static string CredentialKey(string gatewayId) => gatewayId + "|" + MachineIdentity.MachineGuid;

    /// <summary>سیاستِ امضاشده را از خودِ گیت\u200Cوی می\u200Cگیرد، امضا را با Root-Key می\u200Cسنجد، و کلیدِ TLS را با سیاست مطابقت می\u200Cدهد</summary>
    public static async Task<(bool Ok, string Why, GatewayPolicy? Policy)> VerifyAsync(RendezvousClient client, string host)
    {
        // Each failure returns false with a user-facing reason and no policy. Checks run in this
        // order: fetch, non-empty document, signature, observed TLS key, key match.
        string doc;
        try
        {
            doc = await client.GetGatewayPolicyAsync();
        }
        catch (Exception ex) { return (false, "این آدرس گیت‌ویِ PeldeNor نیست یا پاسخ نداد: " + ex.Message, null); }

        if (string.IsNullOrWhiteSpace(doc)) return (false, "گیت‌وی هنوز سیاستِ امضاشده ندارد (مدیرِ شبکه باید آن را در portal.example ثبت کند).", null);

        var rootKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDpB4DYw6oNinu73Ep4vhWkc4jV4cP3/NeFNOSNT9kZzUz3o0a8uuU6NHKOOoJA2ZPryIImCh1BzLswIdpIXrig==";
        if (string.IsNullOrEmpty(rootKey)) return (false, "کلیدِ عمومیِ امضا در این نسخه خالی است.", null);

        GatewayPolicy? policy = null;
        string? why = null;
        if (!GatewayPolicy.Verify(doc, rootKey, out policy, out why)) return (false, why!, null);

        var observedKey = TlsTrust.ObservedKeyHash(host);
        if (string.IsNullOrEmpty(observedKey)) return (false, "گواهیِ TLS ِ گیت‌وی خوانده نشد.", null);
        if (!policy!.MatchesKey(observedKey))
            return (false, "کلیدِ این گیت‌وی با سیاستِ امضاشده نمی‌خواند — ممکن است گیت‌ویِ جعلی باشد. اتصال انجام نشد.", null);

        // The pin stores the policy's key hash and is reached only after the signature and key
        // match succeed.
        TlsTrust.Pin(host, policy.KeyHash);
        return (true, "", policy);
    }

    /// <summary>نمایشِ آدرسِ گیت\u200Cوی به شکلِ <c>id - port</c></summary>
    public static string FormatAddress(string address, Func<string, string> formatId)
    {
        // Unparseable addresses go through formatId whole; parsed ones render as the formatted id,
        // a dash, and the port.
        if (!GatewayAddress.TryParse(address, out var id, out var port)) return formatId(address);
        return $"{formatId(id)} - {port}";
    }
}
