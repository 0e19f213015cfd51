using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesk.Client.Services;

/// <summary>Names Windows gives this user and machine.</summary>
public static class SystemIdentity
{
    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder nameBuffer, ref uint size);
    private const int NameDisplay = 3;

    /// <summary>
    /// The name this device first shows to others: the account's display name (domain accounts
    /// only), else the logon name, else the machine name.
    /// </summary>
    public static string DefaultDisplayName()
    {
        try
        {
            uint size = 256;
            var sb = new StringBuilder((int)size);
            if (GetUserNameEx(NameDisplay, sb, ref size) && !string.IsNullOrWhiteSpace(sb.ToString()))
                return sb.ToString().Trim();
        }
        catch { }   // secur32 missing (not Windows)
        var user = Environment.UserName;
        return string.IsNullOrWhiteSpace(user) ? Environment.MachineName : user;
    }
}
