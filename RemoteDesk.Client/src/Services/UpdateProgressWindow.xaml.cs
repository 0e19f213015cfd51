/*
 * Shows progress while an update downloads: the constructor labels the new version, ReportProgress
 * moves the bar and the byte counts, and SetInstalling turns the bar indeterminate once the
 * download has finished.
 */
using System.Windows;

namespace RemoteDesk.Client.Services;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow(string newVersion)
    {
        InitializeComponent();
        VersionText.Text = "نسخه " + newVersion;
    }

    public void ReportProgress(double fraction, long bytesRead, long total)
    {
        // Dispatcher.Invoke runs the change on the window's own thread, so a download loop on
        // another thread can still report.
        Dispatcher.Invoke(() =>
        {
            // The fraction runs from 0 to 1 and is scaled to a percent, e.g. 0.25 gives 25.
            Bar.Value = fraction * 100;
            StatusText.Text = $"{FileSizeFormatter.Format(bytesRead)} از {FileSizeFormatter.Format(total)}  ({fraction * 100:F1}%)";
        });
    }

    /// <summary>وقتی دانلود تمام شد و حالا در حال اجرای نصاب هستیم — نوار رو نامعیّن می‌کنیم.</summary>
    public void SetInstalling()
    {
        Dispatcher.Invoke(() =>
        {
            Bar.IsIndeterminate = true;
            StatusText.Text = "در حال اجرای نصب‌کننده — لطفاً صبر کنید ...";
        });
    }
}
