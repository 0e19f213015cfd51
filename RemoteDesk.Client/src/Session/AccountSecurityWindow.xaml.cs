/*
 * Builds a WPF dashboard for the open session's account security on top of AccountSecurityClient:
 * it loads an overview object from the server, then fills in the two-factor state, a row per
 * session and a line per recent login. Every server call goes through Run, which shows the busy
 * indicator and, on an unauthorized result, sets SessionExpired, shows the message, closes the
 * window and returns null. Callers stop on a null or unsuccessful result. On success they clear
 * their inputs and call ReloadAsync, which rebuilds the display from a fresh overview. JSON fields
 * are read through Str and Shamsi, which fall back to an empty string or a dash instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// داشبوردِ امنیتِ حسابِ کاربریِ نشستِ باز: احراز هویت دومرحله‌ای (راه‌اندازی با QR و
/// کدهای بازیابی)، تغییرِ رمز و نام کاربری، و مرورِ نشست‌ها و فعالیتِ اخیر.
/// اگر سرور نشست را منقضی اعلام کند، پنجره با پیامِ «نشستِ منقضی» بسته می‌شود.
/// </summary>
public partial class AccountSecurityWindow : Window
{
    /// <summary>
    /// Created once in the constructor from the server URL and access token, and shared by every
    /// action in the window.
    /// </summary>
    private readonly AccountSecurityClient _api;

    /// <summary>اگر نشست در حین کار منقضی شد، true می‌شود.</summary>
    public bool SessionExpired { get; private set; }

    public AccountSecurityWindow(string serverUrl, string accessToken)
    {
        InitializeComponent();
        _api = new AccountSecurityClient(serverUrl, accessToken);
        // The first load waits for Loaded, so the named XAML controls it fills already exist;
        // later reloads follow each successful action.
        Loaded += async (_, _) => await ReloadAsync();
    }

    // ---------- بارگذاری ----------

    private async Task ReloadAsync()
    {
        // عمداً showOk=false: بارگذاری خودکارِ پس از هر عمل؛ پیامِ مخصوصِ همان عمل روی نوارِ وضعیت
        // می‌ماند و در همین لحظه بازنویسی نمی‌شود.
        var r = await Run(() => _api.GetOverviewAsync(), showOk: false);
        // A null result (the session expired and the window is closing) or a response without Data
        // leaves the current display unchanged.
        if (r?.Data is not { } data) return;

        // A field of another JSON type than expected throws in Get*/EnumerateArray; that is shown
        // instead of leaving the window half filled.
        try { ShowOverview(data); }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", "پاسخِ امنیتِ حساب خوانا نبود: " + ex.Message);
            ShowStatus("پاسخِ سرور قابل خواندن نبود.", ok: false);
        }
    }

    private void ShowOverview(JsonElement data)
    {
        var username = Str(data, "username");
        var mobile = Str(data, "mobile");
        // Empty parts are dropped so no separator is left dangling. For example, username "u1"
        // with an empty mobile gives just "u1".
        HeaderSub.Text = string.Join(" · ", new[] { username, mobile }.Where(s => s.Length > 0));

        // A missing twoFactorEnabled counts as disabled, and a missing recoveryCodesLeft counts as
        // 0.
        var enabled = data.TryGetProperty("twoFactorEnabled", out var te) && te.GetBoolean();
        var left = data.TryGetProperty("recoveryCodesLeft", out var rl) ? rl.GetInt32() : 0;
        SetTfaState(enabled, left);

        // The list is cleared and rebuilt on every reload, so revoked sessions disappear; a
        // missing array leaves it empty.
        SessionsList.Children.Clear();
        if (data.TryGetProperty("sessions", out var sessions))
            foreach (var s in sessions.EnumerateArray())
                SessionsList.Children.Add(SessionRow(s));

        LoginsList.Children.Clear();
        if (data.TryGetProperty("recentLogins", out var logins))
            foreach (var l in logins.EnumerateArray())
                LoginsList.Children.Add(LoginRow(l));
    }

    private void SetTfaState(bool enabled, int recoveryLeft)
    {
        TfaOffPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        TfaOnPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // The setup panel is hidden on every state change, so the reload after confirming ends the
        // QR step.
        TfaSetupPanel.Visibility = Visibility.Collapsed;

        TfaBadge.Background = new SolidColorBrush(enabled
            ? Color.FromRgb(0x16, 0xA3, 0x4A)
            : Color.FromRgb(0xD9, 0x77, 0x06));
        TfaBadgeText.Text = enabled ? "فعال" : "غیرفعال";
        // The advice is appended at 2 or fewer codes. For example, 2 gets the warning, while 3
        // shows only the count.
        RecoveryLeftText.Text = $"کدهای بازیابیِ باقی‌مانده: {recoveryLeft}" +
            (recoveryLeft <= 2 ? " — بهتر است کدهای تازه بسازید." : "");
    }

    // ---------- سطرهای نمایشی ----------

    private UIElement SessionRow(JsonElement s)
    {
        // id is required: GetProperty throws if it is absent, and that lands in ReloadAsync's
        // catch.
        var id = s.GetProperty("id").GetInt64();
        var isCurrent = s.TryGetProperty("current", out var cur) && cur.GetBoolean();

        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

        // Only sessions not marked current get a revoke button, so the user cannot log out this
        // device from here.
        if (!isCurrent)
        {
            var revoke = new Button
            {
                Content = "خروج",
                Padding = new Thickness(10, 3, 10, 3),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)),
                Background = Brushes.Transparent,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each button captures its own row's id, and a successful revoke reloads the whole
            // list.
            revoke.Click += async (_, _) =>
            {
                var r = await Run(() => _api.RevokeSessionAsync(id));
                if (r?.Success == true) await ReloadAsync();
            };
            // Docking the button left lets the last child, the text panel, fill the rest of the
            // row.
            DockPanel.SetDock(revoke, Dock.Left);
            row.Children.Add(revoke);
        }

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = (isCurrent ? "✅ همین دستگاه — " : "") + Str(s, "deviceInfo"),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = (Brush)FindResource("TextBrush")
        });
        text.Children.Add(new TextBlock
        {
            Text = $"آخرین استفاده: {Shamsi(s, "lastUsedAt")} · ورود: {Shamsi(s, "createdAt")}",
            FontSize = 11,
            Opacity = 0.65,
            Foreground = (Brush)FindResource("TextBrush")
        });
        row.Children.Add(text);
        return row;
    }

    private UIElement LoginRow(JsonElement l)
    {
        // A login without a success flag is shown as failed.
        var ok = l.TryGetProperty("success", out var sc) && sc.GetBoolean();
        return new TextBlock
        {
            Text = $"{(ok ? "✅" : "⛔")}  {Shamsi(l, "createdAt")}  ·  {Str(l, "ip")}  ·  {Str(l, "reason")}",
            Margin = new Thickness(0, 2, 0, 2),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TextBrush")
        };
    }

    // ---------- ورودِ دومرحله‌ای ----------

    private async void OnBeginTfa(object sender, RoutedEventArgs e)
    {
        var r = await Run(() => _api.BeginTwoFactorAsync(), showOk: false);
        // The setup panel opens only for a successful response that carries data.
        if (r?.Success != true || r.Data is not { } data) return;

        SecretText.Text = Str(data, "secret");
        // The QR arrives as base64 PNG bytes and is turned into a frozen bitmap by Png.
        QrImage.Source = Png(Convert.FromBase64String(Str(data, "qrPng")));
        SetupCode.Text = "";
        TfaOffPanel.Visibility = Visibility.Collapsed;
        TfaSetupPanel.Visibility = Visibility.Visible;
        SetupCode.Focus();
    }

    private async void OnConfirmTfa(object sender, RoutedEventArgs e)
    {
        var r = await Run(() => _api.EnableTwoFactorAsync(SetupCode.Text.Trim()), showOk: true);
        if (r?.Success != true) return;

        // The codes are shown before the reload, and ReloadAsync never touches RecoveryPanel, so
        // they stay visible until OnCodesSaved.
        ShowRecoveryCodes(r.Data);
        await ReloadAsync();
    }

    private async void OnRegenerateCodes(object sender, RoutedEventArgs e)
    {
        // The current two-factor code is taken from TfaCode and cleared only on success, so a
        // wrong code can be corrected and retried.
        var r = await Run(() => _api.RegenerateRecoveryCodesAsync(TfaCode.Text.Trim()), showOk: true);
        if (r?.Success != true) return;

        TfaCode.Text = "";
        ShowRecoveryCodes(r.Data);
        await ReloadAsync();
    }

    private async void OnDisableTfa(object sender, RoutedEventArgs e)
    {
        // No is the default button, and any answer other than Yes cancels before the server is
        // called.
        if (MessageBox.Show(this, "ورودِ دومرحله‌ای غیرفعال شود؟ امنیتِ حساب کمتر می‌شود.",
                "غیرفعال‌سازی", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
            return;

        // Both password and code are sent; the fields are cleared only after success, so a failed
        // attempt keeps them for retry.
        var r = await Run(() => _api.DisableTwoFactorAsync(TfaPassword.Password, TfaCode.Text.Trim()));
        if (r?.Success != true) return;

        TfaPassword.Password = "";
        TfaCode.Text = "";
        await ReloadAsync();
    }

    private void ShowRecoveryCodes(JsonElement? data)
    {
        // Without data or a recoveryCodes property, the panel and its text are left as they are.
        if (data is not { } d || !d.TryGetProperty("recoveryCodes", out var codes)) return;
        // JSON null entries become empty strings.
        var list = codes.EnumerateArray().Select(x => x.GetString() ?? "").ToList();

        // دو ستونه برای خوانایی
        RecoveryCodesText.Text = string.Join(Environment.NewLine,
            list.Select((c, i) => (i % 2 == 0 && i + 1 < list.Count) ? $"{c}     {list[i + 1]}" : (i % 2 == 0 ? c : null))
                .Where(x => x != null));
        RecoveryPanel.Visibility = Visibility.Visible;
        RecoveryPanel.BringIntoView();
    }

    private void OnCopyCodes(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed; the status message appears only if SetText returned.
        try { Clipboard.SetText(RecoveryCodesText.Text); ShowStatus("کدها کپی شدند.", ok: true); }
        catch { /* ignore */ }
    }

    private void OnCodesSaved(object sender, RoutedEventArgs e)
    {
        // Clearing the text removes the codes from the window once the user confirms they are
        // saved.
        RecoveryCodesText.Text = "";
        RecoveryPanel.Visibility = Visibility.Collapsed;
    }

    // ---------- رمزِ عبور ----------

    private async void OnChangePassword(object sender, RoutedEventArgs e)
    {
        // The only local check is that the two new entries match; everything else is left to the
        // server.
        if (PwNew.Password != PwRepeat.Password)
        {
            ShowStatus("تکرارِ رمز یکسان نیست.", ok: false);
            return;
        }
        var r = await Run(() => _api.ChangePasswordAsync(PwCurrent.Password, PwNew.Password));
        if (r?.Success != true) return;

        // All three boxes are cleared only after the server accepts the change.
        PwCurrent.Password = PwNew.Password = PwRepeat.Password = "";
        await ReloadAsync();
    }

    // ---------- نام کاربری ----------

    private async void OnChangeUsername(object sender, RoutedEventArgs e)
    {
        // The new username is trimmed; the password is sent as typed.
        var r = await Run(() => _api.ChangeUsernameAsync(NewUsername.Text.Trim(), UsernamePassword.Password));
        if (r?.Success != true) return;

        NewUsername.Text = "";
        UsernamePassword.Password = "";
        await ReloadAsync();
    }

    // ---------- نشست‌ها ----------

    private async void OnRevokeOthers(object sender, RoutedEventArgs e)
    {
        var r = await Run(() => _api.RevokeOthersAsync());
        if (r?.Success == true) await ReloadAsync();
    }

    // ---------- ابزارها ----------

    /// <summary>اجرای یک فراخوانی با نشانگرِ درحال‌کار و مدیریت «نشستِ منقضی».</summary>
    private async Task<AccountSecurityClient.Result?> Run(Func<Task<AccountSecurityClient.Result>> call, bool showOk = true)
    {
        // The busy indicator covers the whole call, and finally hides it even when the call
        // throws; exceptions still propagate to the caller.
        Busy.Visibility = Visibility.Visible;
        try
        {
            var r = await call();
            // Unauthorized is checked before Success. The window closes, and the null return makes
            // every caller's null-safe Success check fail, so nothing runs after Close.
            if (r.Unauthorized)
            {
                SessionExpired = true;
                MessageBox.Show(this, r.Message, "امنیتِ حساب", MessageBoxButton.OK, MessageBoxImage.Information,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                Close();
                return null;
            }
            // عمداً پیامِ شکست هم در نوارِ وضعیتِ همان عمل نشان داده می‌شود؛ بارگذاری‌ها showOk=false می‌گیرند.
            if (!r.Success || showOk)
                ShowStatus(r.Message, r.Success);
            return r;
        }
        finally
        {
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowStatus(string message, bool ok)
    {
        // A blank message hides the bar instead of showing it empty.
        if (string.IsNullOrWhiteSpace(message)) { StatusBar.Visibility = Visibility.Collapsed; return; }
        StatusText.Text = message;
        StatusBar.Background = new SolidColorBrush(ok ? Color.FromRgb(0xDC, 0xFC, 0xE7) : Color.FromRgb(0xFE, 0xE2, 0xE2));
        StatusText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0x16, 0x65, 0x34) : Color.FromRgb(0xDC, 0x26, 0x26));
        StatusBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Missing, non-string or null values all yield "", so callers can concatenate without checks.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string Shamsi(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "—";
        // The string is parsed with the invariant culture. A value without an offset is assumed
        // UTC, and one with an offset is converted to UTC. It is then moved to local time before
        // the Shamsi conversion; an unparseable value shows a dash.
        if (!DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var dt)) return "—";
        return PersianDate.ToShamsi(dt.ToLocalTime());
    }

    private static System.Windows.Media.Imaging.BitmapImage Png(byte[] bytes)
    {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        using var ms = new System.IO.MemoryStream(bytes);
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns. Freeze then makes the bitmap immutable.
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
