using System.IO;

namespace RemoteDesk.Client.Session;

/// <summary>آنچه کاربرِ کنترل‌شده به اشتراک گذاشته است. فهرستِ خالی یعنی «چیزی به اشتراک گذاشته نشده»،
/// مگر اینکه همه‌چیز صریحاً مجاز شده باشد. تا وقتی کنترل‌شده نخواهد، چیزی به اشتراک
/// گذاشته نمی‌شود.</summary>
public sealed class SharedFolders
{
    private readonly object _gate = new();
    private readonly List<SharedEntry> _entries = new();

    public bool ShareEverything { get; private set; }

    /// <summary>همه‌چیز را به اشتراک می‌گذارد.</summary>
    public void AllowEverything()
    {
        lock (_gate) ShareEverything = true;
        Changed?.Invoke();
    }

    /// <summary>وقتی فهرست عوض شد خبر می‌دهد.</summary>
    public event Action? Changed;

    public IReadOnlyList<SharedEntry> Entries
    {
        // Returns a copy, so callers can enumerate it without holding the gate while other threads
        // add or remove entries.
        get { lock (_gate) return _entries.ToArray(); }
    }

    /// <summary>یک مسیر/پوشه/درایو را به اشتراک می‌گذارد. نام اختیاری‌ست.</summary>
    public bool Add(string path, string? displayName = null, bool readOnly = false)
    {
        try
        {
            // Normalises the path for comparison, so "D:\Data\" becomes "D:\Data". A root "C:\" is
            // trimmed to "C:" here and restored on the next line.
            var full = Path.GetFullPath(path).TrimEnd('\\');
            if (full.Length == 2 && full[1] == ':') full += "\\";      // خودِ درایو: "C:" معنایی ندارد

            if (!Directory.Exists(full)) return false;

            var name = !string.IsNullOrWhiteSpace(displayName) ? displayName!
                : new DirectoryInfo(full).Name is { Length: > 0 } leaf ? leaf
                : full;                                                  // درایو ریشه — مثلاً "C:\"

            lock (_gate)
            {
                // Duplicates are matched case-insensitively and rejected. Add also returns false
                // for a missing folder or for any path that throws.
                if (_entries.Any(e => string.Equals(e.FullPath, full, StringComparison.OrdinalIgnoreCase)))
                    return false;

                _entries.Add(new SharedEntry(name, full, readOnly));
                // Adding any entry switches share-everything off, so access falls back to the
                // list.
                ShareEverything = false;                                 // به‌صورتِ انتخابیِ سفت
            }
            // Raised after the lock is released, so handlers never run while the gate is held.
            Changed?.Invoke();
            return true;
        }
        catch { return false; }
    }

    public void Remove(string fullPath)
    {
        lock (_gate) _entries.RemoveAll(e => string.Equals(e.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
        // Fires even when no entry matched.
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
        Changed?.Invoke();
    }

    /// <summary>آیا این مسیر (داخلِ یکی از پوشه‌های به اشتراک گذاشته‌شده) اجازه دارد؟
    /// اگر فهرست خالی باشد هیچ‌چیز مجاز نیست، مگر اینکه همه‌چیز به اشتراک گذاشته شده باشد.</summary>
    public bool IsAllowed(string path, out bool readOnly)
    {
        readOnly = false;

        lock (_gate)
        {
            // Share-everything leaves readOnly false, so it grants write access too.
            if (ShareEverything) return true;
            if (_entries.Count == 0) return false;
        }

        string full;
        try
        {
            full = Path.GetFullPath(path).TrimEnd('\\');
            if (full.Length == 2 && full[1] == ':') full += "\\";
        }
        catch { return false; }

        int best = -1;
        lock (_gate)
        {
            foreach (var e in _entries)
            {
                var root = e.FullPath.TrimEnd('\\');
                // The trailing separator stops "D:\Data" from matching "D:\Database". The most
                // specific (longest) matching entry decides readOnly. If "D:\A" is writable and
                // "D:\A\B" read-only, then "D:\A\B\x" is read-only, in whatever order they were
                // added.
                if ((string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    (root.Length == 2 && root[1] == ':' && full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)))
                    && root.Length > best)
                {
                    readOnly = e.ReadOnly;
                    best = root.Length;
                }
            }
        }
        return best >= 0;
    }

    public bool IsWritable(string path) => IsAllowed(path, out var ro) && !ro;

    public sealed record SharedEntry(string DisplayName, string FullPath, bool ReadOnly);
}
