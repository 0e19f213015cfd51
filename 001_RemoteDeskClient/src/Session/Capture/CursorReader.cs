using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>Reads what the capture side needs from the input desktop.</summary>
public static class CursorReader
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformationW(nint obj, int index, [Out] char[] info, int length, out int needed);

    [DllImport("user32.dll")] static extern bool CloseDesktop(nint desktop);

    const uint DESKTOP_READOBJECTS = 0x0001;
    const int UOI_NAME = 2;

    /// <summary>
    /// Name of the desktop that receives input ("Default", "Winlogon", "Screen-saver"), or null when
    /// it cannot be opened (the secure desktop refuses processes that are not SYSTEM).
    /// </summary>
    public static string? GetInputDesktopSafe()
    {
        try
        {
            var desk = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (desk == 0) return null;
            try
            {
                var buf = new char[256];
                if (!GetUserObjectInformationW(desk, UOI_NAME, buf, buf.Length * sizeof(char), out _)) return null;
                var end = Array.IndexOf(buf, '\0');
                return new string(buf, 0, end < 0 ? buf.Length : end);
            }
            finally { CloseDesktop(desk); }
        }
        catch { return null; }
    }
}
