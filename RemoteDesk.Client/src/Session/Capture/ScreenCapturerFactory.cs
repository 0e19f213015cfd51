using System.Drawing;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// ضبط خودکار: DXGI Desktop Duplication (سریع و کم‌مصرف با CPU کمتر) در صورت امکان،
/// برگشت به GDI در هر شرایطی که DXGI در دسترس نباشد. متغیر محیطی PELDENOR_CAPTURE=gdi
/// ضبط GDI را اجباری می‌کند.
/// </summary>
public static class ScreenCapturerFactory
{
    private static bool _loggedFallback;

    public static IScreenCapturer Create(Rectangle bounds, int scalePercent)
    {
        // Only "gdi" (any case) forces GDI. If the variable is unset or has any other value, DXGI
        // is tried first.
        var forceGdi = string.Equals(
            Environment.GetEnvironmentVariable("PELDENOR_CAPTURE"), "gdi",
            StringComparison.OrdinalIgnoreCase);

        if (!forceGdi)
        {
            var dxgi = DxgiScreenCapturer.TryCreate(bounds, scalePercent, out var reason);
            if (dxgi is not null) return dxgi;

            // The static flag logs the fallback reason once per process, not once per capturer.
            if (!_loggedFallback)
            {
                _loggedFallback = true;
                AppLog.Log("CAP", $"DXGI در دسترس نیست ({reason}) — تصویربرداری با GDI.");
            }
        }

        // GDI is used when it is forced or when DXGI creation returns null.
        return new GdiScreenCapturer(bounds, scalePercent);
    }
}
