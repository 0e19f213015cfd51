/*
 * Keeps one process-wide list of copied file and folder paths, guarded by a single lock, and
 * raises Changed when that list is replaced or cleared. RefreshFromClipboard reads the WPF
 * clipboard and builds the new list outside the lock, then swaps it in only when it differs.
 * Readers get a count, a summary or a copy of the array, and TotalBytes sums sizes from such a
 * copy.
 */
using System.IO;

namespace RemoteDesk.Client.Session;

/// <summary>
/// حافظهٔ مشترکِ مسیرهای کلیپ‌بوردِ فایل.
/// فقط مسیرها نگهداری می‌شوند.
/// </summary>
public static class ClipboardHub
{
    private static readonly object _gate = new();
    private static string[] _paths = [];
    private static DateTime _copiedAt = DateTime.MinValue;

    public static event Action? Changed;

    public static bool HasFiles { get { lock (_gate) return _paths.Length > 0; } }
    public static int Count { get { lock (_gate) return _paths.Length; } }
    /// <summary>خلاصه: یک فایل → نام آن، وگرنه شمار.</summary>
    public static string Summary
    {
        get
        {
            lock (_gate)
            {
                if (_paths.Length == 0) return "";
                if (_paths.Length == 1) return Path.GetFileName(_paths[0]);
                return $"{_paths.Length} فایل";
            }
        }
    }

    /// <summary>
    /// Returns a clone so callers cannot alter the shared array, and TotalBytes can walk it without
    /// holding the lock.
    /// </summary>
    public static string[] Paths { get { lock (_gate) return (string[])_paths.Clone(); } }

    /// <summary>
    /// بارگیری از کلیپ‌برد جاری. false اگر همان مجموعهٔ قبلی باشد
    /// (رویداد بی‌مورد نمی‌دهد).
    /// </summary>
    public static bool RefreshFromClipboard()
    {
        try
        {
            string[] next = [];
            // Paths that no longer exist are dropped; with no file drop list, next stays empty, so
            // copying plain text clears the stored list.
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var drop = System.Windows.Clipboard.GetFileDropList();
                var list = new List<string>();
                foreach (var p in drop)
                    if (!string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p)))
                        list.Add(p);
                next = [.. list];
            }
            lock (_gate)
            {
                // The comparison keeps order but ignores case: {a.txt, B.txt} against {A.TXT,
                // b.txt} counts as the same, returning false with no Changed event.
                if (next.Length == _paths.Length)
                {
                    bool same = true;
                    for (int i = 0; i < next.Length; i++)
                        if (!string.Equals(next[i], _paths[i], StringComparison.OrdinalIgnoreCase))
                        { same = false; break; }
                    if (same) return false;
                }
                _paths = next;
                _copiedAt = DateTime.UtcNow;
            }
            // Handlers run only after the lock has been released.
            Changed?.Invoke();
            return true;
        }
        catch { return false; }
    }

    public static void Clear()
    {
        // Changed is raised even when the list was already empty.
        lock (_gate) _paths = [];
        Changed?.Invoke();
    }

    /// <summary>
    /// حجم کلی (پوشه‌ها به‌صورت بازگشتی شمرده می‌شوند).
    /// </summary>
    public static long TotalBytes()
    {
        long total = 0;
        foreach (var p in Paths)
        {
            try
            {
                if (File.Exists(p)) total += new FileInfo(p).Length;
                else if (Directory.Exists(p))
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                        try { total += new FileInfo(f).Length; } catch { }
            }
            catch { }
        }
        return total;
    }
}
