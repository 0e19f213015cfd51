using Microsoft.Win32;

namespace RemoteDesk.Client.Services;

/// <summary>
/// Start with Windows through the Run keys, value "PeldeNor": the user's own entry (HKCU), and the
/// all-users entry an installer writes (HKLM), which the user cannot switch off here.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PeldeNor";

    /// <summary>The launch line for this exe, or null when its path is unknown.</summary>
    private static string? Command =>
        string.IsNullOrEmpty(Environment.ProcessPath) ? null : "\"" + Environment.ProcessPath + "\"";

    public static bool IsEnabled() => UserEntry() != null || IsMachineWide();

    public static bool IsMachineWide()
    {
        try
        {
            // A 32-bit installer writes under WOW6432Node; Windows runs both views at logon.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(RunKey, false);
                if (key?.GetValue(ValueName) != null) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Writes or removes the user's entry. False when that failed, or when switching off while an
    /// all-users entry keeps it on.
    /// </summary>
    public static bool SetEnabled(bool on)
    {
        try
        {
            var machineWide = IsMachineWide();
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            // Beside an all-users entry a user entry would only start a second copy.
            if (!on || machineWide) key.DeleteValue(ValueName, false);
            else if (Command is { } cmd) key.SetValue(ValueName, cmd);
            else return false;
            AppLog.Log("AUTOSTART", on ? "اجرای خودکار با ویندوز روشن شد." : "اجرای خودکار با ویندوز خاموش شد.");
            return on || !machineWide;
        }
        catch (Exception ex) { AppLog.Log("AUTOSTART", "تنظیمِ اجرای خودکار ممکن نشد: " + ex.Message); return false; }
    }

    /// <summary>
    /// Points an existing user entry at this exe when it names another path; beside an all-users
    /// entry the user entry is removed instead.
    /// </summary>
    public static void RefreshIfEnabled()
    {
        try
        {
            var current = UserEntry();
            if (current is null) return;
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key is null) return;
            if (IsMachineWide())
            {
                key.DeleteValue(ValueName, false);
                AppLog.Log("AUTOSTART", "اجرای خودکارِ کاربری حذف شد؛ نصبِ همگانی اجرا می\u200Cشود.");
            }
            else if (Command is { } cmd && !string.Equals(current, cmd, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, cmd);
                AppLog.Log("AUTOSTART", $"مسیرِ اجرای خودکار به‌روز شد: {current} → {cmd}");
            }
        }
        catch (Exception ex) { AppLog.Log("AUTOSTART", "به‌روزرسانیِ اجرای خودکار ممکن نشد: " + ex.Message); }
    }

    private static string? UserEntry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(ValueName) as string;
        }
        catch { return null; }
    }
}
