using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Services;

/// <summary>
/// بررسی و ترمیم قاعده‌های فایروال برای ورودی‌های TCP/UDP برنامه.
/// </summary>
public static class FirewallHelper
{
    public const string RuleNameTcp = "PeldeNor (TCP-In)";
    public const string RuleNameUdp = "PeldeNor (UDP-In)";
    public const string RuleNameOut = "PeldeNor (Out)";

    /// <summary>
    /// دو قاعده (TCP و UDP) هردو ضروری هستند. UDP بدون قاعده‌ی اختصاصی اغلب توسط
    /// پروفایل «Public» فایروال بلاک می‌شود و در نتیجه سوراخ‌کردن NAT شکست می‌خورد
    /// و همه‌چیز به‌جای P2P به رله می‌افتد.
    /// </summary>
    public static FirewallStatus Check()
    {
        try
        {
            // A missing firewall COM class gives Unknown, not Missing, so callers can tell "cannot
            // check" from "rules absent".
            var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (t is null) { AppLog.Log("FIREWALL", "COM فایروال در دسترس نیست — بررسی ممکن نشد."); return FirewallStatus.Unknown; }
            var policy = Activator.CreateInstance(t);
            if (policy is null) return FirewallStatus.Unknown;
            // The policy COM object is released in the finally on every path, including early
            // returns.
            try
            {
                var rules = policy.GetType().InvokeMember("Rules", BindingFlags.GetProperty, null, policy, null);
                if (rules is null) return FirewallStatus.Unknown;

                // Only the two inbound rules are checked. The outbound rule does not affect the
                // result.
                var tcp = RuleIsEnabled(rules, RuleNameTcp);
                var udp = RuleIsEnabled(rules, RuleNameUdp);

                if (tcp && udp) { AppLog.Log("FIREWALL", "قواعدِ ورودیِ TCP و UDP موجود و فعال\u200Cاند. ✅"); return FirewallStatus.Ok; }
                AppLog.Log("FIREWALL",
                    $"⚠\uFE0F قاعده\u200Cی ناقص — TCP: {(tcp ? "هست" : "نیست")}، UDP: {(udp ? "هست" : "نیست")}. " +
                    "بدونِ قاعده\u200Cی UDP ورودی، سوراخ\u200Cکردنِ NAT شکست می\u200Cخورد و همیشه رله استفاده می\u200Cشود.");
                return FirewallStatus.Missing;
            }
            finally { if (OperatingSystem.IsWindows()) Marshal.FinalReleaseComObject(policy); }
        }
        catch (Exception ex) { AppLog.Log("FIREWALL", "بررسیِ فایروال ممکن نشد: " + ex.GetType().Name + ": " + ex.Message); return FirewallStatus.Unknown; }
    }

    private static bool RuleIsEnabled(object rules, string name)
    {
        try
        {
            // Item throws when no rule has that name. The catch maps that to false, the same as a
            // disabled rule.
            var rule = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { name });
            if (rule is null) return false;
            var en = rule.GetType().InvokeMember("Enabled", BindingFlags.GetProperty, null, rule, null);
            return en is bool b && b;
        }
        catch { return false; }   // قاعده وجود ندارد
    }

    /// <summary>
    /// حذف‌وساختنِ هر سه قاعده با مسیرِ جاری. <paramref name="elevate"/> اگر false باشد
    /// پنجره‌ی UAC باز نمی‌شود و فقط نتیجه را گزارش می‌کند — تا حلقه‌ی ترمیم خودکار
    /// در هر بار اجرا کاربر را بلوکه نکند.
    /// </summary>
    public static bool Repair(bool elevate = true)
    {
        // The rules are bound to this exact executable path, so a moved executable fails to match
        // until repaired again.
        var exe = Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location ?? "";
        if (string.IsNullOrWhiteSpace(exe)) { AppLog.Log("FIREWALL", "مسیرِ اجراییِ برنامه پیدا نشد — ترمیم ممکن نیست."); return false; }
        // The " & " makes each netsh run even if an earlier one fails. Deleting first removes
        // rules that point to an old path. cmd's exit code is that of the last command, the
        // outbound add.
        var cmd = string.Join(" & ",
            Del(RuleNameTcp), Del(RuleNameUdp), Del(RuleNameOut),
            Add(RuleNameTcp, "in", "TCP", exe),
            Add(RuleNameUdp, "in", "UDP", exe),
            Add(RuleNameOut, "out", null, exe));
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + cmd,
            UseShellExecute = elevate,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // runas only works with UseShellExecute, which elevate turns on. Without elevation, netsh
        // lacks the admin rights to change rules, and this returns false.
        if (elevate) psi.Verb = "runas";   // ساختنِ قاعده ادمین می‌خواهد
        try
        {
            using var p = Process.Start(psi);
            // If the process is still running after 15 s, reading ExitCode throws and the result
            // is false. Declining the UAC prompt also throws and ends up in the catch.
            p?.WaitForExit(15000);
            var ok = p is not null && p.ExitCode == 0;
            AppLog.Log("FIREWALL", ok ? "قواعدِ فایروال ساخته شدند. ✅" : $"netsh با کدِ {p?.ExitCode} تمام شد.");
            return ok;
        }
        catch (Exception ex) { AppLog.Log("FIREWALL", "ترمیمِ فایروال انجام نشد: " + ex.Message); return false; }
    }

    private static string Del(string name) =>
        $"netsh advfirewall firewall delete rule name=\"{name}\" >nul 2>&1";
    /// <summary>
    /// An Add call with a null protocol writes no protocol clause, so the outbound rule covers
    /// every protocol.
    /// </summary>
    private static string Add(string name, string dir, string? proto, string exe) =>
        $"netsh advfirewall firewall add rule name=\"{name}\" dir={dir} action=allow " +
        $"program=\"{exe}\"" + (proto is null ? "" : $" protocol={proto}") + " profile=any enable=yes >nul 2>&1";
}
