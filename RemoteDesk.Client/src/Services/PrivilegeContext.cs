using System.Diagnostics;
using System.Security.Principal;

namespace RemoteDesk.Client.Services;

/// <summary>
/// What this process runs as: elevation, the SYSTEM roles (service host, session agent), and
/// whether the PeldeNor system service is up.
/// </summary>
public static class PrivilegeContext
{
    /// <summary>
    /// The token holds the Administrators group enabled: true when elevated or SYSTEM, false for an
    /// administrator running unelevated under UAC.
    /// </summary>
    public static bool IsElevated { get; } = CheckElevated();

    /// <summary>Set at start in service-host and session-agent mode.</summary>
    public static bool IsSystemAgent { get; set; }

    private static bool CheckElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>The --service-host instance is up: its heartbeat in the machine store is fresh.</summary>
    public static bool IsServiceRunning() => MachineStore.ReadServiceHeartbeat().Active;

    /// <summary>One log line: account, SID, SYSTEM, elevation, role and Windows session.</summary>
    public static string Describe()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            using var me = Process.GetCurrentProcess();
            return $"کاربر: {id.Name} · SID: {id.User?.Value} · SYSTEM: {YesNo(id.IsSystem)} · " +
                   $"دسترسیِ مدیر: {YesNo(IsElevated)} · نقشِ سیستمی: {YesNo(IsSystemAgent)} · " +
                   $"نشستِ ویندوز: {me.SessionId}";
        }
        catch (Exception ex) { return "هویتِ پروسه خوانده نشد: " + AppLog.Ex(ex); }
    }

    private static string YesNo(bool b) => b ? "بله" : "خیر";
}
