using System.IO;
using System.Text;
using System.Text.Json;

namespace RemoteDesk.Client.Services
{
/// <summary>
/// آپدیتِ بی‌صدا از طریقِ سرویس: فایلِ نصب و درخواست در پوشۀ ProgramData گذاشته می‌شود
/// و سرویس آن را نصب می‌کند.
/// </summary>
internal static class ServiceUpdater
{
    public static string InboxPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PeldeNor", "Update");

    /// <summary>نشانگرهای وضعیتِ هر درخواست که سرویس می‌نویسد.</summary>
    public static string DoneMarker(string id) => Path.Combine(InboxPath, $"status-{id}.done");
    public static string FailedMarker(string id) => Path.Combine(InboxPath, $"status-{id}.failed");
    private static string AcceptedMarker(string id) => Path.Combine(InboxPath, $"status-{id}.accepted");

    /// <summary>آیا سرویسِ آپدیتِ بی‌صدا در دسترس است.</summary>
    public static bool IsAvailable(out string why)
    {
        why = "";
        // نسخۀ پرتابل سرویس ندارد
        if (App.IsPortable)
        {
            why = "نسخه‌ی پرتابل";
            return false;
        }

        // فقط نصبِ داخلِ Program Files سرویس دارد
        string exe = Environment.ProcessPath ?? "";
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The prefix must end at a separator, so a folder like "C:\Program FilesX" does not count
        // as an install directory.
        bool inInstallDir = (!string.IsNullOrEmpty(pf) && exe.StartsWith(pf + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            || (!string.IsNullOrEmpty(pf86) && exe.StartsWith(pf86 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (!inInstallDir)
        {
            why = "نصبِ «فقط برای من» (بدونِ سرویس)";
            return false;
        }

        // سرویس فایلِ service.ready را مرتب به‌روز می‌کند؛ اگر کهنه باشد سرویس در حالِ اجرا نیست.
        try
        {
            string ready = Path.Combine(InboxPath, "service.ready");
            if (!File.Exists(ready))
            {
                why = "سرویسِ PeldeNor (نسخه‌ی دارای آپدیتِ بی‌صدا) پیدا نشد";
                return false;
            }

            // A ready file older than 2 minutes counts as the service not running.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(ready) > TimeSpan.FromMinutes(2))
            {
                why = "سرویسِ PeldeNor در حالِ اجرا نیست";
                return false;
            }
        }
        catch (Exception ex) { why = ex.Message; return false; }
        return true;
    }

    /// <summary>فایلِ نصب و درخواست را به سرویس تحویل می‌دهد و تا ۳۰ ثانیه منتظرِ پذیرش یا خطا می‌ماند.</summary>
    public static async Task<(bool Ok, string Error, string Id)> SubmitAsync(string setupPath, string manifestBody, string signedFileName, Version version)
    {
        // This id links the setup file, the request and the status markers.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            string setupName = "setup-" + id + ".exe";
            // The installer is copied before the request exists, so a visible request always has
            // its setup file.
            File.Copy(setupPath, Path.Combine(InboxPath, setupName), overwrite: true);
            string json = JsonSerializer.Serialize(new
            {
                id,
                setup = setupName,
                setupFileName = signedFileName,
                version = version.ToString(),
                manifest = manifestBody
            });
            // Written as .tmp and then renamed, so the service never reads a half-written request.
            string tmp = Path.Combine(InboxPath, "request-" + id + ".tmp");
            await File.WriteAllTextAsync(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, Path.Combine(InboxPath, "request-" + id + ".json"), overwrite: true);
        }
        catch (Exception ex) { return (false, "نوشتن در پوشه‌ی آپدیتِ سرویس ممکن نشد: " + ex.Message, id); }

        // 60 polls × 500 ms = 30 seconds.
        for (int i = 0; i < 60; i++) // تا ۳۰ ثانیه
        {
            await Task.Delay(500);
            try
            {
                // Acceptance is success here; the done marker is not awaited, and installation
                // goes on after this returns. Accepted is checked before failed.
                if (File.Exists(AcceptedMarker(id))) return (true, "", id);
                if (File.Exists(FailedMarker(id)))
                {
                    string err = await File.ReadAllTextAsync(FailedMarker(id));
                    return (false, err.Trim(), id);
                }
            }
            catch { }
        }
        // سرویس پاسخ نداد — پاک‌سازیِ درخواست
        try { File.Delete(Path.Combine(InboxPath, "request-" + id + ".json")); } catch { }
        try { File.Delete(Path.Combine(InboxPath, "setup-" + id + ".exe")); } catch { }
        return (false, "سرویس در ۳۰ ثانیه پاسخ نداد", id);
    }
}
}
