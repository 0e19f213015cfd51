/*
 * Shows a themed dialog about administrator access, configured by the mode passed to the
 * constructor. The constructor sets title, subtitle, list header, icon colour and notices per
 * mode, and builds the bullet list of items that remote input can reach. The Service mode adds one
 * extra item to that list. The Elevated and Service modes hide the checkbox and cancel button,
 * leaving one acknowledgement button, while any other mode keeps the XAML defaults.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace RemoteDesk.Client;

/// <summary>
/// پنجرهء توضیحی برای دسترسیِ مدیر — جایگزینِ MessageBox
/// که با تم و چیدمانِ اصلیِ برنامه هماهنگ باشد.
/// </summary>
public partial class ElevationDialog : Window
{
    /// <summary>وضعیتِ چک‌باکسِ «همیشه» را بر می‌گرداند.</summary>
    public bool AlwaysElevated => AlwaysCheck.IsChecked == true;

    public ElevationDialog(ElevationDialogMode mode, bool alwaysElevated)
    {
        InitializeComponent();
        // Starts from the caller's stored choice; AlwaysElevated reads back whatever the user
        // leaves ticked.
        AlwaysCheck.IsChecked = alwaysElevated;

        // Three base entries, so the Service mode shows four bullets and the other modes show
        // three.
        var work = new List<string>
        {
            "Device Manager، Registry Editor، Services و Task Manager",
            "نرم‌افزارهایی که با دسترسیِ مدیر اجرا می‌شوند (مثلاً حسابداری، انبار، قفلِ سخت‌افزاری)",
            "تنظیماتِ سیستمیِ ویندوز و نصب/حذفِ برنامه‌ها",
        };

        switch (mode)
        {
            case ElevationDialogMode.Elevated:
                TitleText.Text     = "با دسترسیِ مدیر اجرا شده";
                SubtitleText.Text  = "این سیستم از راه دور تقریباً کامل قابلِ کنترل است";
                ListHeaderText.Text = "این موارد از راه دور کلیک و کیبورد می‌گیرند:";
                IconCircle.Background = (System.Windows.Media.Brush)Application.Current.Resources["OnlineBrush"];
                WarningText.Text = "خودِ کادرِ UAC (پیغامِ تأییدِ ویندوز) هنوز قابلِ کنترل نیست؛ برای آن، برنامه را با گزینه‌ی «نصب برای همه‌ی کاربران» نصب کنید.";
                NoteText.Visibility = Visibility.Collapsed;
                ShowInfoOnly();
                break;

            case ElevationDialogMode.Service:
                TitleText.Text      = "دسترسیِ کامل";
                SubtitleText.Text   = "سرویسِ سیستمیِ PeldeNor فعال است";
                ListHeaderText.Text = "همه‌ی این موارد از راه دور کلیک و کیبورد می‌گیرند:";
                // Added before ItemsSource is assigned below, so the bound list includes it.
                work.Add("خودِ کادرِ UAC (پیغامِ تأییدِ ویندوز) و صفحه‌ی قفل");
                IconCircle.Background = (System.Windows.Media.Brush)Application.Current.Resources["OnlineBrush"];
                WarningBox.Visibility = Visibility.Collapsed;
                NoteText.Visibility   = Visibility.Collapsed;
                ShowInfoOnly();
                break;

            // The Request mode keeps the checkbox, the cancel button and the XAML texts.
            default: // Request
                break;
        }

        // Assigned after the switch so that items added inside a case are shown.
        BulletList.ItemsSource = work;
    }

    private void ShowInfoOnly()
    {
        AlwaysCheck.Visibility  = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        PrimaryButton.Content   = "باشه";
    }

    /// <summary>
    /// Setting DialogResult closes a dialog opened with ShowDialog.
    /// </summary>
    private void OnPrimary(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e)  => DialogResult = false;

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws when the left button is not down, and any exception here is ignored.
            try { DragMove(); } catch { }
        }
    }
}
