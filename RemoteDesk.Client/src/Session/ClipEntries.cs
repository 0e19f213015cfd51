using System.IO;

namespace RemoteDesk.Client.Session;

/// <summary>
/// یک ورودیِ کلیپ‌بورد — یک فایل *یا* یک دایرکتوری (حتی خالی).
/// Size = -1 یعنی «دایرکتوری».
/// </summary>
public sealed record ClipEntry(string RelPath, string FullPath, long Size)
{
    public bool IsDirectory => Size < 0;
}

/// <summary>
/// انبساطِ paths (که ممکن است شامل پوشه هم باشد) به فهرستِ فایل‌ها و زیرپوشه‌های آن.
/// </summary>
public static class ClipEntries
{
    public const int MaxEntries = 10_000;
    public const int MaxRelPathLength = 250;

    public static List<ClipEntry> Expand(IEnumerable<string> paths, out string? warning)
    {
        var list = new List<ClipEntry>();
        var truncated = false;
        var tooLong = 0;
        // None overrides the default that skips hidden and system entries, so those are included
        // too.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None };

        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            try
            {
                if (Directory.Exists(p))
                {
                    var di = new DirectoryInfo(p);
                    // Drive roots have no parent and are never expanded.
                    if (di.Parent is null) continue;   // ریشه‌ی درایو
                    Walk(di, di.Name);
                }
                else if (File.Exists(p))
                {
                    var fi = new FileInfo(p);
                    AddFile(fi, fi.Name);
                }
            }
            catch { /* مسیری که دسترسی نداره نادیده */ }
        }

        warning = null;
        if (truncated) warning = $"⚠ تعدادِ موارد بیش از {MaxEntries:N0} بود؛ فقط همین تعداد منتقل می‌شود.";
        else if (tooLong > 0) warning = $"⚠ {tooLong} مورد به‌خاطرِ مسیرِ بیش از حد طولانی منتقل نمی‌شود.";
        return list;

        void AddFile(FileInfo fi, string rel)
        {
            // The count limit is checked first, so a truncated list reports only the count
            // warning.
            if (list.Count >= MaxEntries) { truncated = true; return; }
            if (rel.Length > MaxRelPathLength) { tooLong++; return; }
            list.Add(new ClipEntry(rel, fi.FullName, fi.Length));
        }

        void Walk(DirectoryInfo di, string rel)
        {
            if (list.Count >= MaxEntries) { truncated = true; return; }
            if (rel.Length > MaxRelPathLength) { tooLong++; return; }
            // هر دایرکتوری (حتی خالی) یک ورودی است؛ فایل‌های «داخل‌ش» رو بعداً با پیشوندش می‌زنیم.
            list.Add(new ClipEntry(rel, null!, -1));

            IEnumerable<FileSystemInfo> kids;
            // Materializing inside the try makes errors raised during enumeration skip only this
            // folder, rather than escaping the foreach below.
            try { kids = di.EnumerateFileSystemInfos("*", opts).ToList(); } catch { return; }
            foreach (var fsi in kids)
            {
                if (list.Count >= MaxEntries) { truncated = true; return; }
                // Paths are relative to the copied folder itself: copying C:\a\b yields "b" and
                // "b\x.txt".
                var childRel = rel + "\\" + fsi.Name;
                if (fsi is DirectoryInfo d)
                {
                    // Linked folders are skipped before recursing, so a link pointing back to an
                    // ancestor cannot loop.
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;    // لینکِ سمبولیک به پوشه: می‌پریم (حلقه!)
                    Walk(d, childRel);
                }
                else if (fsi is FileInfo f) AddFile(f, childRel);
            }
        }
    }
}
