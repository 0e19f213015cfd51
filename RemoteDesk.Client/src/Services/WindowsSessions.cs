/*
 * Lists the interactive Windows sessions on this machine through the WTS API, for fast user
 * switching. List enumerates every session and keeps the console session plus active sessions that
 * have a user. It reads each user's name and domain through Query and marks the session that
 * matches the caller's id. Native buffers are freed in finally blocks, and any exception quietly
 * ends enumeration with whatever was gathered so far.
 */
using System.Runtime.InteropServices;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Services;

/// <summary>
/// شمارشِ نشست‌های فعالِ ویندوز (ورودِ همزمان — fast user switching).
/// </summary>
public static class WindowsSessions
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        [MarshalAs(UnmanagedType.LPWStr)] public string? WinStationName;
        public int State; // WTS_CONNECTSTATE_CLASS — 0 = WTSActive
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version,
        out nint sessionInfo, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass,
        out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    public static List<WindowsSessionInfo> List(int currentSessionId)
    {
        var list = new List<WindowsSessionInfo>();
        // The console id is read once, so every session is compared against the same value.
        var consoleId = WTSGetActiveConsoleSessionId();
        var infoPtr = nint.Zero;
        try
        {
            if (!WTSEnumerateSessions(nint.Zero, 0, 1, out infoPtr, out var count))
                return list;
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // Entries sit back to back in one native array, so entry i starts at infoPtr plus
                // i times the marshalled struct size.
                var wsi = Marshal.PtrToStructure<WTS_SESSION_INFO>(infoPtr + i * size);
                if (wsi.SessionId == 0) continue; // نشستِ خدمات
                var isConsole = wsi.SessionId == (int)consoleId;
                // فقط نشستِ کنسول و نشست‌های فعال
                if (!isConsole && wsi.State != 0) continue;
                var user = Query(wsi.SessionId, 5 /* WTSUserName */);
                var domain = Query(wsi.SessionId, 7 /* WTSDomainName */);
                if (!isConsole && string.IsNullOrEmpty(user)) continue; // نشست‌های بی‌کاربر
                var userName = string.IsNullOrEmpty(user) ? "" : string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
                list.Add(new WindowsSessionInfo(wsi.SessionId, userName,
                    wsi.WinStationName ?? "", isConsole, wsi.SessionId == currentSessionId));
            }
        }
        catch { }
        finally { if (infoPtr != nint.Zero) WTSFreeMemory(infoPtr); }

        // Sorting puts the console session first, then the rest alphabetically by user name.
        return list.OrderByDescending(s => s.IsConsole).ThenBy(s => s.UserName).ToList();
    }

    private static string Query(int sessionId, int infoClass)
    {
        var ptr = nint.Zero;
        try
        {
            // Any failed query yields an empty string, which List treats as no user.
            if (!WTSQuerySessionInformation(nint.Zero, sessionId, infoClass, out ptr, out _))
                return "";
            return Marshal.PtrToStringUni(ptr) ?? "";
        }
        catch { return ""; }
        finally { if (ptr != nint.Zero) WTSFreeMemory(ptr); }
    }
}
