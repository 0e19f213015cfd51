using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;

namespace RemoteDesk.Client.Session;

/// <summary>
/// چاپِ راه دور بدونِ پرینترِ مجازی: سندی که به‌صورتِ PDF در پوشهٔ چاپ ذخیره شود،
/// دیده می‌شود و روی پرینترِ انتخاب‌شدهٔ همین دستگاه چاپ می‌شود.
/// </summary>
public sealed class PrinterBridge : IDisposable
{
    public static string SpoolFolder
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeNor", "print");
            // Called on every access so the watcher and the copied path never point at a missing
            // folder; an existing folder is left as is.
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public static IReadOnlyList<string> InstalledPrinters
    {
        get
        {
            var list = new List<string>();
            try
            {
                // The filter matches substrings, so any printer whose name contains one of these
                // words is hidden as well.
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    // خروجی‌های مجازی (PDF، XPS، OneNote، فکس) پرینترِ واقعی نیستند.
                    if (name.Contains("PDF", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("XPS", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("OneNote", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("Fax", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(name);
                }
            }
            catch { }
            // If enumeration throws, whatever was added before the failure is returned, possibly
            // nothing.
            return list;
        }
    }

    public static string DefaultPrinter
    {
        get
        {
            // Empty when no default can be read; PrinterWindow then selects the first listed
            // printer.
            try { return new PrinterSettings().PrinterName; } catch { return ""; }
        }
    }

    /// <summary>رویداد: سندِ تازه در پوشهٔ چاپ آماده شده (مسیر کاملِ فایلِ PDF).</summary>
    public event Action<string>? DocumentReady;
    /// <summary>پیام‌های وضعیت برای نمایش به کاربر.</summary>
    public event Action<string>? Status;

    private readonly object _gate = new();
    private FileSystemWatcher? _watcher;

    public void StartWatching()
    {
        lock (_gate)
        {
            // A second call keeps the existing watcher, so each new file is reported only once.
            if (_watcher != null) return;
            string folder = SpoolFolder;
            _watcher = new FileSystemWatcher(folder, "*.pdf") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size, EnableRaisingEvents = true };
            _watcher.Created += (_, e) => OnNewFile(e.FullPath);
            Status?.Invoke($"🖨 پوشه‌ی چاپ آماده است: {folder}");
        }
    }

    /// <summary>
    /// صبر تا فایلِ تازه کامل نوشته شود (هر نیم ثانیه، حداکثر ۲۰ ثانیه) و سپس اعلامِ آمادگیِ سند.
    /// </summary>
    private void OnNewFile(string path)
    {
        _ = Task.Run(async () =>
        {
            // 40 tries × 500 ms gives the 20 s limit; the first check comes after 500 ms.
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(500);
                try
                {
                    // FileShare.None throws IOException while the writer still has the file open,
                    // which means wait; a zero-length file is also retried.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    if (fs.Length > 0) { fs.Close(); Status?.Invoke($"🖨 سندِ چاپ آماده شد: {Path.GetFileName(path)}"); DocumentReady?.Invoke(path); return; }
                }
                catch (IOException) { /* هنوز در حالِ نوشتن است */ }
                catch (Exception ex) { Status?.Invoke($"⚠ خطا در خواندنِ سندِ چاپ: {ex.Message}"); return; }
            }
            Status?.Invoke("⚠ سندِ چاپ در مهلتِ مقرر کامل نشد.");
        });
    }

    /// <summary>
    /// ارسالِ سند به پرینترِ داده‌شده با فعلِ printto برنامهٔ پیش‌فرضِ PDF.
    /// </summary>
    public bool Print(string pdfPath, string printerName)
    {
        try
        {
            if (!File.Exists(pdfPath)) return false;
            // Quotes are removed from the printer name so it stays one quoted argument; null
            // becomes an empty name.
            var psi = new ProcessStartInfo { FileName = pdfPath, Verb = "printto", Arguments = "\"" + (printerName ?? "").Replace("\"", "") + "\"", UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Returns once the PDF handler starts, so true means handed off, not printed.
            using (Process.Start(psi)) { }
            Status?.Invoke($"🖨 ارسال به پرینترِ «{printerName}» انجام شد.");
            return true;
        }
        catch (Exception ex)
        {
            Status?.Invoke($"⚠ چاپ ممکن نشد: {ex.Message}\nبررسی کنید برنامه‌ای برای بازکردنِ PDF نصب باشد.");
            return false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try { _watcher?.Dispose(); } catch { }
            _watcher = null;
        }
    }
}
