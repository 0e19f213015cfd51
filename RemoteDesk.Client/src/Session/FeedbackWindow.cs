/*
 * Builds a right-to-left WPF form that collects a support message and submits it through
 * FeedbackClient. The message has a kind, an optional name and contact, a subject, a body, file
 * attachments and, if the box is checked, the tail of the app log. The constructor lays out every
 * control and wires the events. Loaded fetches a captcha only when no access token was given.
 * AddFiles and RemoveFile keep _attachments and the _files list box aligned index by index. Send
 * validates the input and waits on SubmitAsync, then on success reports the tracking code and
 * closes, or on failure shows the error and, for guests, reloads the captcha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// فرمِ ارسالِ پیام به پشتیبانی — گزارشِ ایرادِ نرم‌افزار، پیشنهاد و … با امکانِ پیوستِ چند فایل و لاگِ برنامه.
///
/// دو حالت: وقتی کاربر وارد شده + فعال است (accessToken) بدونِ کدِ امنیتی ثبت می‌شود؛
/// در غیرِ این صورت کدِ امنیتی می‌گیرد.
/// </summary>
public sealed class FeedbackWindow : Window
{
    private readonly FeedbackClient _api;
    private readonly string? _token;      // اگر کاربر وارد شده باشد و فعال
    private readonly string _deviceId;
    /// <summary>
    /// Invoked only after a successful submission, and only when the returned tracking code is
    /// non-empty.
    /// </summary>
    private readonly Action<string> _onSent;   // بعد از ثبت: کدِ پیگیری

    private readonly ComboBox _kind = new();
    private readonly TextBox _name = new(), _contact = new(), _subject = new(), _body = new();
    private readonly ListBox _files = new();
    private readonly CheckBox _attachLog = new();
    private readonly Image _captchaImg = new();
    private readonly TextBox _captcha = new();
    private readonly StackPanel _captchaRow = new();
    private readonly TextBlock _status = new();
    private readonly Button _send = new();
    /// <summary>
    /// Kept parallel to _files.Items, so index i in both refers to the same file; RemoveFile
    /// depends on this alignment.
    /// </summary>
    private readonly List<FeedbackClient.Attachment> _attachments = new();
    /// <summary>
    /// Empty until LoadCaptcha succeeds; it is sent with guest submissions together with the typed
    /// code.
    /// </summary>
    private string _captchaId = "";

    public FeedbackWindow(string serverUrl, string? accessToken, string deviceId,
                          string? name, string? contact, Action<string> onSent, int initialKind = 0)
    {
        _api = new FeedbackClient(serverUrl);
        // A null or whitespace token becomes null, and that null alone selects the guest path:
        // captcha row visible, captcha loaded and required, captcha fields sent.
        _token = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken;
        _deviceId = deviceId;
        _onSent = onSent;

        Title = "ارسال پیام به پشتیبانی — PeldeNor";
        Width = 600; Height = 760; MinWidth = 500; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI, Tahoma");
        SetResourceReference(BackgroundProperty, "BgBrush");

        var root = new StackPanel { Margin = new Thickness(20) };

        // نوع
        root.Children.Add(Label("نوعِ پیام"));
        // Display order differs from the kind codes because the general message (code 0) is listed
        // last, so SelectedIndex is not the kind; SelectedKind reads the Tag instead.
        var kinds = new[] {
            ("گزارشِ ایرادِ نرم\u200Cافزار", 1),
            ("پیشنهاد", 2),
            ("درخواستِ همکاری", 3),
            ("خرید سازمانی", 4),
            ("پیام / سؤال", 0),
        };
        foreach (var (text, kind) in kinds)
            _kind.Items.Add(new ComboBoxItem { Content = text, Tag = kind });
        // Maps a kind code to its list position, e.g. initialKind 3 selects index 2, whose Tag is
        // 3; 0 or any unknown value falls to index 4, whose Tag is 0.
        _kind.SelectedIndex = initialKind switch
        {
            1 => 0,
            2 => 1,
            3 => 2,
            4 => 3,
            _ => 4,
        };
        // Every kind change resets the log checkbox: checked for bug reports (kind 1), unchecked
        // otherwise, overwriting any manual choice.
        _kind.SelectionChanged += (_, _) => _attachLog.IsChecked = SelectedKind() == 1;
        _kind.Height = 34;
        root.Children.Add(_kind);

        // نام و موبایل
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        left.Children.Add(Label("نام (اختیاری)"));
        left.Children.Add(Field(_name, 100));
        var right = new StackPanel();
        right.Children.Add(Label("موبایل یا ایمیل برای پاسخ (اختیاری)"));
        right.Children.Add(Field(_contact, 150, ltr: true));
        // Column 1 is the fixed 12-unit gap; the left panel stays in column 0 by default.
        Grid.SetColumn(right, 2);
        row.Children.Add(left);
        row.Children.Add(right);
        root.Children.Add(row);
        _name.Text = name ?? "";
        _contact.Text = contact ?? "";

        // موضوع
        root.Children.Add(Label("موضوع"));
        root.Children.Add(Field(_subject, 150));

        // متن
        root.Children.Add(Label("متنِ پیام"));
        _body.AcceptsReturn = true;
        _body.TextWrapping = TextWrapping.Wrap;
        _body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // This limits what can be typed, while Send separately rejects bodies shorter than 10
        // characters after trimming.
        _body.MaxLength = 5000;
        _body.Height = 150;
        _body.Padding = new Thickness(6);
        root.Children.Add(_body);

        // پیوست‌ها
        root.Children.Add(Label($"پیوست (اختیاری): تا {FeedbackClient.MaxFiles} فایل، هر کدام حداکثر ۲ مگابایت — تصویر، PDF یا متن"));
        _files.Height = 70;
        root.Children.Add(_files);
        var fileRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        fileRow.Children.Add(SmallButton("افزودنِ فایل…", AddFiles));
        fileRow.Children.Add(SmallButton("حذفِ انتخاب\u200Cشده", RemoveFile));
        root.Children.Add(fileRow);

        // لاگ
        _attachLog.Content = new TextBlock { Text = "پیوست کردنِ لاگِ برنامه (به رفعِ سریع\u200Cترِ ایراد کمک می\u200Cکند)", TextWrapping = TextWrapping.Wrap };
        _attachLog.SetResourceReference(ForegroundProperty, "TextBrush");
        _attachLog.Margin = new Thickness(0, 10, 0, 0);
        // Set explicitly because SelectedIndex was assigned before the SelectionChanged handler
        // was attached, so that handler never ran for the initial kind.
        _attachLog.IsChecked = SelectedKind() == 1;
        root.Children.Add(_attachLog);

        // کدِ امنیتی (فقط مهمان)
        _captchaRow.Visibility = _token == null ? Visibility.Visible : Visibility.Collapsed;
        _captchaRow.Children.Add(Label("کدِ امنیتی"));
        var capRow = new StackPanel { Orientation = Orientation.Horizontal };
        _captchaImg.Width = 200; _captchaImg.Height = 64;
        capRow.Children.Add(new Border { Child = _captchaImg, Background = Brushes.White, CornerRadius = new CornerRadius(6) });
        // The lambda returns a Task, so the Func<Task> overload is chosen and the click awaits the
        // captcha download.
        capRow.Children.Add(SmallButton("کدِ جدید", async () => await LoadCaptcha()));
        var capBox = Field(_captcha, 8, ltr: true);
        capBox.Width = 140;
        capBox.Margin = new Thickness(8, 0, 0, 0);
        capRow.Children.Add(capBox);
        _captchaRow.Children.Add(capRow);
        root.Children.Add(_captchaRow);

        // وضعیت + ارسال
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Margin = new Thickness(0, 12, 0, 0);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
        root.Children.Add(_status);
        _send.Content = "ارسالِ پیام";
        _send.Height = 40;
        _send.Margin = new Thickness(0, 12, 0, 0);
        _send.FontWeight = FontWeights.SemiBold;
        _send.Click += async (_, _) => await Send();
        root.Children.Add(_send);

        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The captcha fetch runs after the window is shown; focus goes to the subject, not the
        // first field.
        Loaded += async (_, _) =>
        {
            if (_token == null) await LoadCaptcha();
            _subject.Focus();
        };
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 10, 0, 4),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return label;
    }

    /// <summary>
    /// Mutates and returns the same box so it can be added to a panel inline; ltr is used for the
    /// contact and captcha inputs.
    /// </summary>
    private static TextBox Field(TextBox box, int max, bool ltr = false)
    {
        box.MaxLength = max;
        box.Height = 34;
        box.Padding = new Thickness(6, 0, 6, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        if (ltr) box.FlowDirection = FlowDirection.LeftToRight;
        return box;
    }

    private static Button SmallButton(string text, Func<Task> onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0), MinHeight = 30 };
        b.Click += async (_, _) => await onClick();
        return b;
    }

    /// <summary>
    /// Adapts a synchronous handler to the Task-based overload by returning an already completed
    /// task.
    /// </summary>
    private static Button SmallButton(string text, Action onClick) =>
        SmallButton(text, () => { onClick(); return Task.CompletedTask; });

    /// <summary>
    /// Returns 0 when nothing is selected or the Tag is not an int, which is the same code as the
    /// general message kind.
    /// </summary>
    private int SelectedKind() => _kind.SelectedItem is ComboBoxItem { Tag: int kind }
        ? kind
        : 0;

    // ─── پیوست ────
    private void AddFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخابِ پیوست",
            Multiselect = true,
            Filter = "تصویر، PDF یا متن|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.txt;*.log",
        };
        // ShowDialog returns null or false when the dialog is cancelled, so nothing changes.
        if (dlg.ShowDialog(this) != true) return;

        foreach (var path in dlg.FileNames)
        {
            // The count limit is checked before each file, and the break drops every remaining
            // selected file at once.
            if (_attachments.Count >= FeedbackClient.MaxFiles) { ShowStatus($"حداکثر {FeedbackClient.MaxFiles} پیوست مجاز است."); break; }
            // Lower-cased so "Photo.PNG" yields ".png" before the membership test.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (!FeedbackClient.AllowedExtensions.Contains(ext))
            {
                ShowStatus($"نوعِ «{Path.GetFileName(path)}» مجاز نیست.");
                continue;
            }
            var info = new FileInfo(path);
            if (info.Length > FeedbackClient.MaxFileBytes)
            {
                ShowStatus($"حجمِ «{info.Name}» بیشتر از ۲ مگابایت است.");
                continue;
            }
            // Adds the new file's size on disk to the bytes already read; a rejected file does not
            // stop a later, smaller one from fitting.
            if (_attachments.Sum(a => (long)a.Data.Length) + info.Length > FeedbackClient.MaxTotalBytes)
            {
                ShowStatus("مجموعِ حجمِ پیوست\u200Cها بیشتر از ۵ مگابایت می\u200Cشود.");
                continue;
            }
            try
            {
                // The file is read before either collection is touched, so a read failure leaves
                // both lists unchanged.
                var data = File.ReadAllBytes(path);
                _attachments.Add(new FeedbackClient.Attachment(info.Name, data));
                // Integer division shows whole kilobytes, e.g. 1,500 bytes displays as 1 KB.
                _files.Items.Add($"{info.Name}  ({info.Length / 1024:N0} KB)");
            }
            catch (Exception ex)
            {
                ShowStatus($"خواندنِ فایل ممکن نشد: {ex.Message}");
            }
        }
    }

    private void RemoveFile()
    {
        int i = _files.SelectedIndex;
        // SelectedIndex is -1 when no row is selected.
        if (i < 0) return;
        _files.Items.RemoveAt(i);
        // Same index removed from both lists to keep them aligned.
        _attachments.RemoveAt(i);
    }

    // ─── کدِ امنیتی ────
    private async Task LoadCaptcha()
    {
        var captcha = await _api.GetCaptchaAsync();
        // On failure the previous captcha id and image stay as they were.
        if (captcha == null)
        {
            ShowStatus("دریافتِ کدِ امنیتی ممکن نشد — اتصالِ اینترنت را بررسی کنید.");
            return;
        }
        _captchaId = captcha.Value.Id;
        var img = new BitmapImage();
        img.BeginInit();
        img.StreamSource = new MemoryStream(captcha.Value.Image);
        // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap immutable
        // before it is assigned.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        _captchaImg.Source = img;
        // Clears the typed code because it belonged to the previous image.
        _captcha.Text = "";
    }

    private void ShowStatus(string? text)
    {
        _status.Text = text;
    }

    // ─── ارسال ────
    private async Task Send()
    {
        var body = _body.Text.Trim();
        if (_subject.Text.Trim().Length == 0) { ShowStatus("موضوع را بنویسید."); return; }
        if (body.Length < 10) { ShowStatus("متنِ پیام خیلی کوتاه است (حداقل ۱۰ نویسه)."); return; }
        // Only guests must enter a captcha code.
        if (_token == null && _captcha.Text.Trim().Length == 0) { ShowStatus("کدِ امنیتی را وارد کنید."); return; }

        // A copy, so the log attachment never enters _attachments and a retry after failure does
        // not add a second log.
        var files = new List<FeedbackClient.Attachment>(_attachments);
        // The log is attached only if a file slot is still free under MaxFiles.
        if (_attachLog.IsChecked == true && files.Count < FeedbackClient.MaxFiles)
        {
            var log = AppLog.Dump();
            var bytes = System.Text.Encoding.UTF8.GetBytes(log);
            // Keeps the final 1,500,000 bytes, e.g. a 2,000,000-byte dump loses its first 500,000;
            // the cut may split a multi-byte UTF-8 character at the start.
            if (bytes.Length > 1_500_000) bytes = bytes[^1_500_000..];
            // An empty log, or one that would push the total past MaxTotalBytes, is skipped
            // without any message.
            if (bytes.Length > 0 && files.Sum(a => (long)a.Data.Length) + bytes.Length <= FeedbackClient.MaxTotalBytes)
                files.Add(new FeedbackClient.Attachment($"peldenor-log-{DateTime.Now:yyyyMMdd-HHmm}.txt", bytes));
        }

        // Disabling the button while awaiting prevents a second click from sending a duplicate
        // submission.
        _send.IsEnabled = false;
        _send.Content = "در حالِ ارسال…";
        ShowStatus("");
        // Captcha id and text go only with guest requests, while the token is null for guests; the
        // fourth tuple element is discarded.
        var (ok, trackingCode, error, _) = await _api.SubmitAsync(
            SelectedKind(), _name.Text.Trim(), _contact.Text.Trim(),
            _subject.Text.Trim(), body, files,
            _token == null ? _captchaId : null,
            _token == null ? _captcha.Text.Trim() : null,
            _token, _deviceId);
        _send.IsEnabled = true;
        _send.Content = "ارسالِ پیام";

        if (ok)
        {
            // The callback runs before the message box, so the caller receives the code even while
            // the dialog is still open.
            if (!string.IsNullOrEmpty(trackingCode)) _onSent(trackingCode);
            MessageBox.Show(this,
                "پیامِ شما ثبت شد. ممنون!\n\n" +
                (string.IsNullOrEmpty(trackingCode) ? "" : $"کدِ پیگیری: {trackingCode}\n\n") +
                "پاسخِ ما را در منوی حساب ← «پیام\u200Cهای من» می\u200Cبینید (یا با کدِ پیگیری در سایت support.example/contact).",
                "ارسالِ پیام", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return;
        }
        ShowStatus(error);
        // After every failed guest submission a new captcha image is fetched and the typed code is
        // cleared.
        if (_token == null) await LoadCaptcha();
    }
}
