using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RemoteDesk.Client;

/// <summary>
/// آیکون و پیغام‌های بالنی در نوار سیستم (Tray) — وقتی اپ کوچک شده حتی اگر در ریب‌بون
/// دیده نشود، وجودش مشهود است. یک بار ساخته می‌شود؛ هنگام خروج Dispose می‌شود.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _transfersItem;

    public TrayIcon(Action showAction, Action exitAction)
    {
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("باز کردن", null, (_, _) => showAction());

        // انتقال‌های فایل — فعالیت‌های پس‌زمینه وقتی پنجره بسته است از اینجا قابل دسترس‌اند
        _transfersItem = new ToolStripMenuItem("انتقال\u200Cهای فایل", null, (_, _) =>
        {
            // Errors opening the transfers window are swallowed so a tray click cannot bring down
            // the app.
            try { Session.FileTransferWindow.ShowWindow(); } catch { }
        });
        menu.Items.Add(_transfersItem);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("خروج", null, (_, _) => exitAction());

        _icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Visible = true,
            Text = "PeldeNor",
            ContextMenuStrip = menu
        };
        _icon.DoubleClick += (_, _) => showAction();
    }

    /// <summary>فعالیت انتقال فایل — null برای پاک کردن. خلاصه روی تولتیپ تری و آیتم منو نمایش داده می‌شود.</summary>
    public void SetTransferActivity(string? summary)
    {
        try
        {
            var tip = summary == null ? "PeldeNor" : $"PeldeNor — {summary}";
            // Capped at 63 characters to stay within the tooltip length NotifyIcon accepts. A
            // 70-character tip keeps its first 63.
            _icon.Text = tip.Length > 63 ? tip[..63] : tip;   // محدودیت طول تولتیپ نات‌آیکون در ویندوز
            _transfersItem.Text = summary == null ? "انتقال\u200Cهای فایل" : $"انتقال\u200Cهای فایل — {summary}";
        }
        catch { }
    }

    /// <summary>
    /// Tray updates may fail, for example after disposal. Failures are ignored because balloons are
    /// only informational.
    /// </summary>
    public void ShowBalloon(string title, string text)
    {
        try
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = text;
            _icon.ShowBalloonTip(2000);
        }
        catch { }
    }

    /// <summary>
    /// آیکون واقعی برنامه — از همان آیکونی که فایلِ اجرایی به Explorer داده استخراج می‌شود؛
    /// اگر مسیر یا آیکون به دست نیاید، آیکونِ پیش‌فرضِ سیستم.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            // Assembly.Location is empty in single-file deployments, so the process's main module
            // path is used instead.
            var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(path))
                path = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (!string.IsNullOrEmpty(path) && Icon.ExtractAssociatedIcon(path) is { } app)
                return app;
        }
        catch { }
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hide before disposing so the icon leaves the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
