using System.IO;
using System.Security.Cryptography;
using System.Text;

using System.Text.Json;
using Microsoft.Win32;

namespace RemoteDesk.Client.Services;

/// <summary>
/// شناسه و رمزِ ماشین روی روشن کردنِ تجهیز، ذخیره می‌شود تا سرویس پس از ریستارت همان را ادامه دهد (نه شناسه‌ای تازه).
///
/// <para>
/// جای فایل در ProgramData است که در ارتقا و ری‌دیپلوی پاک نمی‌شود، نه در پوشهٔ نصب (که با هر ارتقا عوض می‌شود).
/// رمز با DPAPI در سطح ماشین محافظت می‌شود تا خوانده شدنِ فایل توسطِ فرآیندهای معمول و کلونِ ماشین شناسنامه لو ندهد.
/// </para>
/// </summary>
internal static class MachineIdentity
{
    /// <summary>
    /// This must stay byte-identical between Save and Load, or every stored secret fails to
    /// unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PeldeNor.MachineIdentity.v1");

    /// <summary>ماشین «فعال» شده است یا نه.</summary>
    public static bool IsActive { get; private set; }

    /// <summary>شناسهٔ ماشین از رجیستری ویندوز (همان MachineGuid که خودِ ویندوز هم روی آن تکیه دارد).</summary>
    public static string MachineGuid
    {
        get
        {
            try
            {
                // The 64-bit view is requested so a 32-bit process reads the real key rather than
                // the redirected one.
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                // Returns an empty string when the key or value is missing or unreadable. Load
                // treats empty as unknown.
                return key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// پایدارسازیِ شناسه فقط با یک شرطِ ساختاری مجاز می‌شود: نسخهٔ نصب‌شده.
    /// نسخهٔ پرتابل به هیچ‌وجه شناسه را ذخیره یا برنمی‌گرداند.
    /// </summary>
    public static bool Applies
    {
        get
        {
            if (App.IsPortable || App.IsServiceHost || App.IsSessionAgent) return false;

            // ساختار (نه نام‌خانواده): فایلِ اجرایی در پوشهٔ نصب است و پوشه‌ی ProgramData وجود دارد.
            var exe = Environment.ProcessPath ?? "";
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // The separator is appended so a folder whose name merely begins with the Program
            // Files path does not match.
            var inInstallDir = (!string.IsNullOrEmpty(pf) && exe.StartsWith(pf + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            || (!string.IsNullOrEmpty(pf86) && exe.StartsWith(pf86 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

            // The folder is only checked here, never created. Without it, nothing is saved or
            // loaded.
            return inInstallDir && Directory.Exists(FolderPath);
        }
    }

    /// <summary>ماشین را فعال علامت می‌زند.</summary>
    public static void Activate() => IsActive = true;

    public static string FolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PeldeNor", "Identity");

    private static string FilePath => Path.Combine(FolderPath, "identity.json");

    /// <summary>شناسهٔ پایدار و رمزِ ذخیره‌شده؛ اگر فایل نبود یا شکسته بود یا مال ماشینِ دیگری (کپی) بود، null.</summary>
    public static (string Id, string Secret)? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            if (data is null || string.IsNullOrEmpty(data.Id) || string.IsNullOrEmpty(data.Secret)) return null;

            // شناسنامهٔ ماشینِ دیگر را به‌عنوان شناسهٔ این ماشین به کار نگیر (ایمیجِ کلون‌شده / ماشینِ مجازی).
            var currentGuid = MachineGuid;
            // The copy is rejected only when both GUIDs are known and differ. If either one is
            // empty, the file is accepted.
            if (!string.IsNullOrEmpty(data.MachineGuid) && !string.IsNullOrEmpty(currentGuid)
                && !string.Equals(data.MachineGuid, currentGuid, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Log("ID", "شناسه‌ی ماشینِ ذخیره‌شده مالِ کامپیوترِ دیگری است (کپی/کلون) — نادیده گرفته شد.");
                return null;
            }

            // A secret protected on another computer, or with different entropy, throws here and
            // ends in the catch as null.
            var secret = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(data.Secret), Entropy, DataProtectionScope.LocalMachine));
            return (data.Id, secret);
        }
        catch (Exception ex)
        {
            AppLog.Log("ID", "خواندنِ شناسه‌ی ماشین ممکن نشد: " + ex.Message);
            return null;
        }
    }

    public static bool Save(string id, string secret)
    {
        try
        {
            // If the registry read fails, an empty MachineGuid is stored here, and Load will then
            // skip the clone check.
            var data = new Stored
            {
                Id = id,
                Secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine)),
                MachineGuid = MachineGuid,   // ماشین را به شناسه می‌چسباند — کپی/کلونی که همین فایل را ببرد شناخته می‌شود
                UpdatedUtc = DateTime.UtcNow,
            };
            // A leftover .tmp from an earlier failed save is simply overwritten here.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(tmp, FilePath, overwrite: true);   // خواننده‌ی هم‌زمان هرگز فایلِ نیمه‌نوشته را نمی‌بیند
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Log("ID", "ذخیره‌ی شناسه‌ی ماشین ممکن نشد: " + ex.Message);
            return false;
        }
    }

    /// <summary>فقط در ریست‌فکتوری یا حذفِ نصب.</summary>
    public static void Clear()
    {
        // A failed delete is ignored, and the file may remain.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    private sealed class Stored
    {
        public string? Id { get; set; }
        public string? Secret { get; set; }
        public string? MachineGuid { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
