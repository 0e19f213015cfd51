using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RemoteDesk.Client.Services;

/// <summary>
/// Keeps a window out of screen capture, so a window showing a peer that views this machine does
/// not feed its own picture back into the stream.
/// </summary>
public static class CaptureExclusion
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    const uint WDA_NONE = 0x00;
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static void SetExcluded(Window window, bool excluded)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0)
        {
            // No handle yet: apply once the window has one.
            window.SourceInitialized += (_, _) => SetExcluded(window, excluded);
            return;
        }
        // Before Windows 10 2004 the system applies WDA_EXCLUDEFROMCAPTURE as WDA_MONITOR (the window captures black).
        if (!SetWindowDisplayAffinity(hwnd, excluded ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE))
            AppLog.Log("CAP", $"SetWindowDisplayAffinity failed (error {Marshal.GetLastWin32Error()}).");
    }
}
