using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows;

namespace RemoteDesk.Client.Services;

/// <summary>بررسی و دانلود آپدیت و اجرای نصب‌کننده.</summary>
public static class UpdateChecker
{
    /// <summary>
    /// The signature check runs on the fetched text before any line is parsed, so the URL is only
    /// trusted through the key in ManifestTrusted.
    /// </summary>
    private const string VersionUrl = "https://product-updates.example/version.txt";

    /// <summary>
    /// Fixed temp file name: each non-portable download overwrites the previous one at this path.
    /// </summary>
    private static readonly string DownloadPath = Path.Combine(Path.GetTempPath(), "PeldeNor-Update.exe");

    /// <summary>
    /// نسخهٔ تازه‌تر در دسترسِ سرور — null اگر نباشد یا هنوز نپرسیده باشیم.
    /// </summary>
    public static Version? AvailableVersion { get; private set; }

    /// <summary>موقعِ تغییرِ حالتِ «در دسترس بودنِ آپدیت» رخ می‌دهد.</summary>
    public static event Action<Version?>? UpdateAvailabilityChanged;

    /// <summary>
    /// فقط بررسی می‌کند (بدون نمایش دیالوگ) و نسخهٔ در دسترس را به‌روز می‌کند.
    /// </summary>
    public static async Task<Version?> PeekAsync()
    {
        // A network or parse exception keeps the last known AvailableVersion instead of clearing
        // it; an untrusted or malformed manifest publishes null.
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(8));
            var body = await http.GetStringAsync(VersionUrl);

            if (!ManifestTrusted(body, out _))
                return Publish(null);

            // Signature is checked on the raw body; CRLF is then normalised and blank lines
            // dropped, so line indices count only non-empty lines.
            var lines = body.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) return Publish(null);
            if (!Version.TryParse(lines[0].Trim(), out var remoteVer)) return Publish(null);

            var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            return Publish(remoteVer > local ? remoteVer : null);
        }
        catch (Exception ex) { AppLog.Log("UPDATE", "بررسیِ نسخه ناموفق: " + ex.Message); return AvailableVersion; }
    }

    /// <summary>بررسیِ همان لحظهٔ آپدیت (برایِ دکمهٔ تنظیمات) — AvailableVersion را هم به‌روز می‌کند.</summary>
    public static async Task<(bool ok, Version? next, Version local)> CheckNowAsync()
    {
        var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(10));
            var body = await http.GetStringAsync(VersionUrl);
            if (!ManifestTrusted(body, out _)) // همان تأیید امضاء — فایلِ جعلی آپدیت به حساب نمی‌آید
            {
                AppLog.Log("UPDATE", "⛔ بررسیِ دستی: امضای فایلِ نسخه نامعتبر است — آپدیت نادیده گرفته شد.");
                // On failure the cached AvailableVersion is returned with ok=false, so callers
                // must read ok to tell failure from "up to date".
                return (false, AvailableVersion, local);
            }
            var lines = body.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 1 || !Version.TryParse(lines[0].Trim(), out var remoteVer))
            {
                AppLog.Log("UPDATE", "بررسیِ دستی: فایلِ نسخه قابلِ خواندن نبود.");
                return (false, AvailableVersion, local);
            }
            var next = Publish(remoteVer > local ? remoteVer : null);
            AppLog.Log("UPDATE", next == null
                ? $"بررسیِ دستی: آخرین نسخه نصب است ({local})."
                : $"بررسیِ دستی: نسخه‌ی {next} موجود است (نسخه‌ی فعلی {local}).");
            return (true, next, local);
        }
        catch (Exception ex) { AppLog.Log("UPDATE", "بررسیِ دستی ناموفق: " + ex.Message); return (false, AvailableVersion, local); }
    }

    /// <summary>نسخهٔ در دسترس را ثبت می‌کند و رویداد را فقط وقتی رخ می‌دهد که چیزی تغییر کرده باشد.</summary>
    private static Version? Publish(Version? v)
    {
        // Version's == compares values, so repeating a check that finds the same version does not
        // raise the event again.
        if (AvailableVersion == v) return v;
        AvailableVersion = v;
        UpdateAvailabilityChanged?.Invoke(v);
        return v;
    }

    /// <summary>
    /// متنِ نسخه‌فایل را با کلیدِ عمومیِ امضای آپدیت تأیید می‌کند و هش‌های امضاشده را برمی‌گرداند.
    /// </summary>
    private static bool ManifestTrusted(string body, out Dictionary<string, string>? hashes)
    {
        hashes = null;
        const string pubKeyB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDpB4DYw6oNinu73Ep4vhWkc4jV4cP3/NeFNOSNT9kZzUz3o0a8uuU6NHKOOoJA2ZPryIImCh1BzLswIdpIXrig==";
        if (string.IsNullOrEmpty(pubKeyB64))
        {
            AppLog.Log("UPDATE", "⛔ کلیدِ عمومیِ امضای آپدیت در این نسخه تنظیم نشده — آپدیت پذیرفته نمی‌شود.");
            return false;
        }
        if (RemoteDesk.Shared.UpdateManifest.Verify(body, pubKeyB64, out var verified, out var why))
        {
            hashes = verified;
            return true;
        }
        AppLog.Log("UPDATE", "⛔ " + why);
        return false;
    }

    public static async Task<bool> CheckAndUpdateAsync()
    {
        // Anything not handled inside returns false with no message or log, including a failed
        // manifest download.
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(8));

            var body = await http.GetStringAsync(VersionUrl);

            // امضای فایلِ نسخه باید معتبر باشد — بدونِ آن نه اطلاعِ نسخه پذیرفته می‌شود و نه دانلود.
            if (!ManifestTrusted(body, out var signedHashes))
            {
                MessageBox.Show("امضای دیجیتالِ به‌روزرسانی نامعتبر است، پس به‌روزرسانی انجام نشد.\n\n" +
                                "این ممکن است نشانه‌ی دستکاریِ سایت یا مسیرِ دانلود باشد. لطفاً به پشتیبانی اطلاع دهید.",
                    "به‌روزرسانی PeldeNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            var lines = body.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length < 2) return false;

            var versionStr = lines[0].Trim();

            // انتخاب لینک دانلود بر اساس معماری سیستم عامل (x86 یا x64)
            string downloadUrl;
            if (Environment.Is64BitProcess)
            {
                // 64-bit process → use line 2 (x64 download, win-x64)
                downloadUrl = lines[1].Trim();
                AppLog.Log("UPDATE", "معماری فعلی: x64 → لینک دانلود: " + downloadUrl);
            }
            else
            {
                // 32-bit process → use line 3 (x86 download, win-x86) if it is a link, otherwise fall back to line 2
                downloadUrl = lines.Length >= 3 && lines[2].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? lines[2].Trim() : lines[1].Trim();
                AppLog.Log("UPDATE", "معماری فعلی: x86 → لینک دانلود: " + downloadUrl);
            }

            // اگر برنامه به‌صورت Portable اجرا شده، به‌روزرسانی باید نسخه‌ی Portable باشد
            if (App.IsPortable)
            {
                // Takes effect only when the URL contains "PeldeNor-Setup-"; otherwise the installer
                // URL is used unchanged.
                downloadUrl = downloadUrl.Replace("PeldeNor-Setup-", "PeldeNor-Portable-", StringComparison.OrdinalIgnoreCase);
                AppLog.Log("UPDATE", "نسخه‌ی پرتابل → لینک دانلود: " + downloadUrl);
            }

            // مقصد: پرتابل → فایلِ موقتِ جایگزینی؛ عادی → فایلِ نصب‌کننده
            var targetPath = App.IsPortable
                ? Path.Combine(Path.GetTempPath(), "PeldeNor-Portable-Update.exe")
                : DownloadPath;

            if (!Version.TryParse(versionStr, out var remoteVer)) return false;

            var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            // Equal or older remote versions never prompt.
            if (remoteVer <= local) return false;

            var ask = MessageBox.Show(
                $"نسخه‌ی جدیدی از PeldeNor موجود است.\n\n" +
                $"نسخه‌ی شما : {local}\n" +
                $"نسخه‌ی جدید: {remoteVer}\n\n" +
                $"آیا می‌خواهید هم‌اکنون به‌روزرسانی شود؟",
                "به‌روزرسانی PeldeNor",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (ask != MessageBoxResult.Yes) return false;

            // نوار پیشرفت
            var progress = new UpdateProgressWindow(remoteVer.ToString());
            progress.Show();

            try
            {
                // ResponseHeadersRead lets the body stream through the 64 KB buffer instead of
                // being loaded whole into memory.
                using var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();

                // Without a Content-Length, total stays 0 and no progress is reported, which also
                // avoids dividing by zero below.
                var total = resp.Content.Headers.ContentLength ?? 0L;
                await using var src = await resp.Content.ReadAsStreamAsync();
                // File.Create truncates any earlier file at the target path.
                await using var dst = File.Create(targetPath);

                var buf = new byte[65536];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    read += n;
                    if (total > 0) progress.ReportProgress(read / (double)total, read, total);
                }
            }
            catch (Exception ex)
            {
                progress.Close();
                MessageBox.Show("دانلود ناموفق بود:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // فایلِ دانلودشده باید با هشِ امضاشده یکی باشد.
            if (signedHashes != null)
            {
                // The hash is looked up by the file name of the final URL, after any portable
                // rename, so the manifest must list each package under its own file name.
                var name = Path.GetFileName(new Uri(downloadUrl).LocalPath);
                var actual = RemoteDesk.Shared.UpdateManifest.FileSha256(targetPath);
                if (!signedHashes.TryGetValue(name, out var expected)
                    || !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                {
                    // The mismatched file is removed so it cannot be run later; a failed delete is
                    // ignored.
                    try { File.Delete(targetPath); } catch { }
                    progress.Close();
                    AppLog.Log("UPDATE", $"⛔ هشِ فایلِ دانلودشده ({name}) با نسخه‌ی امضاشده نمی‌خواند — اجرا نشد.");
                    MessageBox.Show("فایلِ دانلودشده با نسخه‌ی امضاشده یکی نیست، پس اجرا نشد.\n\n" +
                                    "ممکن است فایل روی سایت دستکاری یا ناقص دانلود شده باشد.",
                        "به‌روزرسانی PeldeNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                AppLog.Log("UPDATE", $"✅ امضا و هشِ {name} تأیید شد.");
            }

            progress.SetInstalling();

            // نسخهٔ پرتابل: به‌جایِ نصب‌کننده، با یک اسکریپتِ کوچک فایلِ دانلودشده را رویِ
            // فایلِ در حالِ اجرا (خودِ برنامه) کپی و سپس برنامه را اجرا می‌کند — بدونِ نصب.
            if (App.IsPortable)
            {
                try
                {
                    var sourcePath = Environment.ProcessPath ?? "";
                    var portableBatPath = Path.Combine(Path.GetTempPath(), "PeldeNor-Portable-Updater.cmd");
                    // Waits about 3 s (ping -n 4 spaces four echoes a second apart) for this exe
                    // to be released, copies the download over it, starts the replaced exe and
                    // deletes the download; if the copy fails it starts the downloaded file
                    // instead, and finally deletes itself.
                    var portableScript = "@echo off\r\nchcp 65001 > nul\r\n" +
                                         "ping -n 4 127.0.0.1 > nul\r\n" + // تا پایانِ نمونهٔ فعلیِ برنامه مهلت بده
                                         $"copy /y \"{targetPath}\" \"{sourcePath}\" > nul\r\n" +
                                         $"if errorlevel 1 (start \"\" \"{targetPath}\") else (start \"\" \"{sourcePath}\" & del \"{targetPath}\")\r\n" +
                                         "(goto) 2>nul & del \"%~f0\"\r\n";
                    File.WriteAllText(portableBatPath, portableScript, new UTF8Encoding(false));
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = portableBatPath,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    });
                }
                catch (Exception ex)
                {
                    progress.Close();
                    MessageBox.Show("جایگزینیِ نسخه‌ی پرتابل ناموفق بود:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // True means the replacement script was started, not that the copy succeeded.
                return true;
            }

            // با امضای معتبر، اول نصبِ بی‌صدا از طریقِ سرویس امتحان می‌شود؛ اگر نشد، روشِ معمولی.
            if (signedHashes != null)
            {
                if (ServiceUpdater.IsAvailable(out var availWhy))
                {
                    var (ok, svcWhy, reqId) = await ServiceUpdater.SubmitAsync(
                        targetPath, body, Path.GetFileName(new Uri(downloadUrl).LocalPath), remoteVer);
                    if (ok)
                    {
                        AppLog.Log("UPDATE", $"✅ سرویس آپدیت را پذیرفت ({remoteVer}) — نصبِ بی‌صدا بدونِ UAC در جریان است.");
                        // The relaunch script's result is not checked; the update is reported as
                        // accepted either way.
                        StartRelaunchAfterServiceUpdate(reqId);
                        return true;
                    }
                    AppLog.Log("UPDATE", "⚠ آپدیت از طریقِ سرویس ممکن نشد (" + svcWhy + ") — روشِ معمولی (ممکن است UAC بخواهد).");
                }
                else
                    AppLog.Log("UPDATE", "آپدیتِ بی‌صدا از طریقِ سرویس در دسترس نیست (" + availWhy + ") — روشِ معمولی.");
            }

            // اسکریپت مستقل که: منتظر اتمام پروسه می‌ماند ← نصاب سایلنت را اجرا می‌کند ← تا آماده شدن اپ جدید صبر می‌کند ← اگر هنوز اجرا نشده، اجرا می‌کند ← خودش را حذف می‌کند.
            // روشِ پشتیبان: اجرای نصب‌کننده (ممکن است UAC بخواهد).
            try
            {
                var batPath = Path.Combine(Path.GetTempPath(), "PeldeNor-Updater.cmd");
                var sourcePath = Environment.ProcessPath ?? "";
                var exeName = Path.GetFileName(sourcePath);
                // With no known process path the relaunch line is empty, so the script only
                // installs.
                var relaunch = string.IsNullOrEmpty(sourcePath) ? ""
                    : $"tasklist /FI \"IMAGENAME eq {exeName}\" /NH | find /I \"{exeName}\" > nul || start \"\" \"{sourcePath}\"\r\n";

                // /wait holds until the silent installer exits, then about 5 s pass before the
                // tasklist check starts the app only if it is not already running.
                var script = "@echo off\r\n" +
                             "chcp 65001 > nul\r\n" +
                             "REM صبر کن تا برنامه‌ی جاری کاملاً بسته شود (فایل exe آزاد شود)\r\n" +
                             "ping -n 4 127.0.0.1 > nul\r\n" +
                             "REM اجرای نصب‌کننده در حالت سایلنت و صبر تا پایانش. Inno Setup با CloseApplications و AppMutex\r\n" +
                             "REM مطمئن می‌شود که هیچ نمونه‌ی برنامه در حال اجرا نیست.\r\n" +
                             $"start \"\" /wait \"{DownloadPath}\" /SILENT /NORESTART\r\n" +
                             "REM چند ثانیه فرصت تا برنامه‌ای که نصب‌کننده اجرا کرده بالا بیاید\r\n" +
                             "ping -n 6 127.0.0.1 > nul\r\n" +
                             relaunch +
                             "REM اسکریپت خودش را پاک کند\r\n" +
                             "(goto) 2>nul & del \"%~f0\"\r\n";

                File.WriteAllText(batPath, script, new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Exception ex)
            {
                progress.Close();
                MessageBox.Show("اجرای نصب‌کننده ناموفق:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Returning true only means the installer script was launched.
            return true;
        }
        catch
        {
            // بی‌سروصدا رد شود
            return false;
        }
    }

    /// <summary>
    /// پس از پذیرفتنِ آپدیت توسطِ سرویس، یک اسکریپتِ کوچکِ مستقل می‌سازد: تا وقتی نشانگرِ انجام یا
    /// شکست نیامده (حداکثر ۲۰۰ دور) صبر می‌کند ← برنامه را در صورتِ بسته‌بودن باز می‌کند ←
    /// نشانگرِ انجام را پاک می‌کند. خودش را هم پاک می‌کند.
    /// </summary>
    private static bool StartRelaunchAfterServiceUpdate(string requestId)
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (string.IsNullOrEmpty(exe)) return false;
            var exeName = Path.GetFileName(exe); // برای `tasklist` (چک کردن اینکه اجرا شده یا نه)
            var done = ServiceUpdater.DoneMarker(requestId);
            var failedMarker = ServiceUpdater.FailedMarker(requestId);
            var batPath = Path.Combine(Path.GetTempPath(), "PeldeNor-SvcUpdater.cmd");
            // Each round waits about 3 s, so 200 rounds cap the wait near ten minutes before
            // continuing as if done. tasklist|find succeeds when the exe is running, and || starts
            // it only otherwise, avoiding a second instance.
            var script =
                "@echo off\r\nchcp 65001 > nul\r\n" +
                "set n=0\r\n" +
                ":wait\r\n" +
                $"if exist \"{done}\" goto go\r\n" +
                $"if exist \"{failedMarker}\" goto go\r\n" +
                "set /a n+=1\r\n" +
                "if %n% GEQ 200 goto go\r\n" +
                "ping -n 4 127.0.0.1 > nul\r\n" +
                "goto wait\r\n" +
                ":go\r\n" +
                "ping -n 3 127.0.0.1 > nul\r\n" +
                $"tasklist /FI \"IMAGENAME eq {exeName}\" /NH | find /I \"{exeName}\" > nul || start \"\" \"{exe}\"\r\n" +
                $"del \"{done}\" > nul 2>&1\r\n" +
                "(goto) 2>nul & del \"%~f0\"\r\n";
            File.WriteAllText(batPath, script, new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Log("UPDATE", "ساختِ اسکریپتِ اجرای دوباره ناموفق بود: " + ex.Message);
            return false;
        }
    }
}
