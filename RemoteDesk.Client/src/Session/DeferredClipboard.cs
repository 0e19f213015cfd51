using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// کلیپ‌بوردِ فایل در نشست به‌صورت دومرحله‌ای کار می‌کند:
///
/// • کپی = فقط «آنونس» (فهرست و حجم) به طرف مقابل؛ هیچ فایلی منتقل نمی‌شود.
/// • Paste در مقصد = درخواست به مبدأ؛ مبدأ فایل‌های همان آفر را با انتقال فایل می‌فرستد.
/// • مبدأ فقط چند آفرِ آخر را نگه می‌دارد.
/// </summary>
public sealed class DeferredClipboard
{
    private readonly object _gate = new();
    private readonly Dictionary<int, List<ClipEntry>> _outgoing = new();
    private int _nextOfferId;
    private const int KeepOffers = 3;

    private (int id, List<(string, long)> files)? _incoming;
    public event Action<int, IReadOnlyList<(string RelPath, long Size)>>? OfferReceived;
    public event Action<string>? Status;

    public string PendingOfferSummary
    {
        get
        {
            lock (_gate)
            {
                if (_incoming is not { } v) return "";
                var files = v.files;
                long total = 0;
                // Directories (size -1) are neither counted nor summed.
                foreach (var f in files) if (f.Item2 > 0) total += f.Item2;
                return $"{files.Count(f => f.Item2 >= 0)} فایل — {FileSizeFormatter.Format(total)}";
            }
        }
    }

    /// <summary>آنونس کپی (فهرست و حجم): مبدأ فهرست را
    /// در آفر نگه می‌دارد.</summary>
    public void AnnounceCopy(string[] paths, Action<SessionMessageType, byte[]> send)
    {
        var entries = ClipEntries.Expand(paths, out string? note);
        // When nothing expands, no offer is made and no id is used up.
        if (entries.Count == 0) return;
        if (note is not null) Status?.Invoke(note);
        // Ids start at 1.
        int offerId = Interlocked.Increment(ref _nextOfferId);
        lock (_gate)
        {
            // The entries are stored before sending, so a request that arrives quickly can find
            // them.
            _outgoing[offerId] = entries;
            // Only the last 3 offers are kept. For example, offer 5 evicts ids 2 and below,
            // keeping 3, 4 and 5.
            foreach (var k in _outgoing.Keys.Where(k => k <= offerId - KeepOffers).ToList()) _outgoing.Remove(k);
        }
        var list = entries.Select(x => (x.RelPath, x.Size)).ToList();
        try
        {
            send(SessionMessageType.ClipboardOffer, ClipboardOfferPayload.Encode(offerId, list));
            var files = entries.Count(x => !x.IsDirectory);
            var dirs = entries.Count(x => x.IsDirectory);
            // Directories are counted on their own, and only file sizes are summed.
            long bytes = entries.Where(x => !x.IsDirectory).Sum(x => x.Size);
            string what = dirs > 0 ? $"{files} فایل در {dirs} پوشه" : $"{files} فایل";
            Status?.Invoke($"📋 {what} در کلیپ‌بورد اعلام شد " +
                           $"({FileSizeFormatter.Format(bytes)}) — با Paste در مقصد منتقل می‌شود.");
        }
        catch { /* پیوند افتاده */ }
    }

    public void OnRequestReceived(int offerId, FileTransfer files,
                                   Action<SessionMessageType, byte[]> send)
    {
        List<ClipEntry>? entries;
        // An id that is unknown or was evicted produces only a status message.
        lock (_gate) _outgoing.TryGetValue(offerId, out entries);
        if (entries is null || entries.Count == 0)
        {
            Status?.Invoke("⚠ درخواستِ کلیپ‌بورد رسید ولی فایل‌ها دیگر در دسترس نیستند.");
            return;
        }
        Status?.Invoke("📤 ارسالِ فایل‌های کلیپ‌بورد (Paste در مقصد) ...");
        files.SendClipboardEntries(entries, send);
    }

    /// <summary>مقصد: آنونس رسید — نگه داشته و اعلام می‌شود؛
    /// Paste بعدی فایل‌ها را درخواست می‌کند.</summary>
    public void OnOfferReceived(int offerId, List<(string, long)> files)
    {
        // Only the newest incoming offer is kept, and it replaces any earlier one.
        lock (_gate) _incoming = (offerId, files);
        long total = 0; foreach (var f in files) if (f.Item2 > 0) total += f.Item2;
        Status?.Invoke($"📋 {files.Count(f => f.Item2 >= 0)} فایل در طرفِ مقابل کپی شد " +
            $"({FileSizeFormatter.Format(total)}) — برای دریافت، Paste کنید.");
        OfferReceived?.Invoke(offerId, files);
    }

    public bool RequestPendingFiles(Action<SessionMessageType, byte[]> send)
    {
        int id;
        lock (_gate)
        {
            // The id is read under the lock, and the request is sent outside it.
            if (_incoming is null) return false;
            id = _incoming.Value.id;
        }
        try
        {
            send(SessionMessageType.ClipboardRequest, ClipboardRequestPayload.Encode(id));
            Status?.Invoke("📥 در حال دریافتِ فایل‌های کلیپ‌بورد ...");
            return true;
        }
        catch { Status?.Invoke("⚠ ارسالِ درخواستِ کلیپ‌بورد ناموفق بود."); return false; }
    }

    public void ClearIncoming() { lock (_gate) _incoming = null; }

    public void Reset() { lock (_gate) { _outgoing.Clear(); _incoming = null; } }
}
