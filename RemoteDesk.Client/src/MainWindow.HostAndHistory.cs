/*
 * Drives the host side of live sessions and the outgoing direct-IP connection path, and turns the
 * saved connection history into list views. A hidden key chord toggles a diagnostic mode that
 * shows the log tab and unlocks the server address and relay-only option. Host-session actions
 * resolve a session ID from the clicked control through FindHostSession and then open chat, file,
 * share or view-only controls for it. Direct IP connects go in two steps: ShowIpConnectOverlay
 * stores the target, then ContinueDirectIp opens the session window and logs a history record.
 * That record gets its duration when the window closes. LogConnection, RefreshDayGroups and the
 * tile builders all read the same newest-first ConnectionHistory list in _book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Session;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    #region حالت تشخیصی (صفحه‌کلید مخفی)

    /// <summary>
    /// نمایش/پنهانِ هر چیزی که فقط برایِ رفعِ مشکل لازم است: تبِ لاگ، و
    /// فیلدهایی که کاربرِ معمولی نباید دست بزند (آدرسِ سرور، relay).
    /// </summary>
    private void ApplyDiagnosticMode()
    {
        // Each call re-reads the current mode and sets every dependent control from it, so the
        // method can run at startup or after any toggle. Controls are null-checked because they
        // may not exist yet.
        bool on = DiagnosticMode.Enabled;
        if (TabLog != null)
            TabLog.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // تب اتصال همیشه قابل مشاهده است؛ تب لاگ فقط در حالت تشخیصی
        if (TabConnect != null)
            TabConnect.Visibility = Visibility.Visible;
        // When the mode is off, any edit the user typed is replaced with the saved address before
        // the box is locked. The box is dimmed to 0.70 opacity and gets a tooltip.
        if (ServerUrlBox != null)
        {
            // وقتی خاموش است، آدرسِ فعلی را نشان می‌دهیم ولی کاربر نمی‌تواند دستکاری‌اش کند.
            if (!on && ServerUrlBox.Text.Trim() != _book.Data.ServerUrl)
                ServerUrlBox.Text = _book.Data.ServerUrl;
            ServerUrlBox.IsReadOnly = !on;
            ServerUrlBox.Opacity = on ? 1.0 : 0.70;
            ServerUrlBox.ToolTip = on ? null : "آدرسِ سرور توسطِ پشتیبانی تنظیم می\u200cشود.";
        }
        var diagVis = on ? Visibility.Visible : Visibility.Collapsed;
        if (ForceRelayCheck != null) ForceRelayCheck.Visibility = diagVis;
        if (ForceRelayNote != null) ForceRelayNote.Visibility = diagVis;
        // A relay-only setting left on from a diagnostic session is cleared and saved here, so
        // normal mode never inherits it.
        if (!on && _book.Data.ForceRelay)
        {
            // حالتِ «فقط رله» فقط در حالتِ تشخیصی قابلِ ویرایش است؛ ولی اگر روش قبلاً روشن
            // مانده بود (مثلاً برنامه هنگامِ تست بسته شده)، پاکش می‌کنیم تا مسیرِ عادی برگردد.
            _forceRelayUiUpdating = true;
            if (ForceRelayCheck != null) ForceRelayCheck.IsChecked = false;
            _forceRelayUiUpdating = false;
            _book.Data.ForceRelay = false;
            // A save failure is swallowed. The in-memory value is already false, so this run still
            // uses the normal path.
            try { _book.Save(); } catch { }
            AppLog.Log("RELAY", "حالتِ تست «فقط رله» با خاموش شدنِ حالتِ تشخیصی خاموش شد — مسیرِ عادی (LAN/P2P، رله فقط در صورتِ نیاز).");
        }

        // اگر حالت تشخیصی خاموش شد و تبِ فعلی لاگ بود، به تبِ اتصال برگرد
        if (!on && MainTabs != null)
        {
            // If the selected tab has just been collapsed (the log tab), selection falls back to
            // the first tab, so the user never sits on a hidden tab.
            foreach (var item in MainTabs.Items)
            {
                if (item is TabItem ti && ti.IsSelected && ti.Visibility != Visibility.Visible)
                {
                    MainTabs.SelectedIndex = 0;
                    break;
                }
            }
        }
    }

    /// <summary>کلید ترکیبی Ctrl+Shift+Alt+D — حالت تشخیصی را روشن/خاموش می‌کند</summary>
    private void OnDiagnosticShortcut(object sender, KeyEventArgs e)
    {
        // مثل هر راه مخفیِ دسترسی: هیچ نشانی در رابط و هیچ راهنمایی برایش وجود ندارد.
        if (e.Key != Key.D) return;
        var mods = ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt;
        // The mask test only requires Ctrl, Shift and Alt to be held. Extra modifiers held at the
        // same time still match.
        if ((Keyboard.Modifiers & mods) != mods) return;
        // The event is marked handled before the repeat check, so auto-repeated D presses with the
        // chord held are also swallowed and never reach other controls.
        e.Handled = true;
        if (e.IsRepeat) return; // فشردنِ طولانیِ کلید نباید تکرار را روشن/خاموش کند
        bool nowOn = DiagnosticMode.Toggle();
        ApplyDiagnosticMode();
        SetStatus(nowOn
            ? "🔧 حالتِ تشخیصی روشن شد — تبِ لاگ نمایان و آدرسِ سرور قابلِ ویرایش شد."
            : "حالتِ تشخیصی خاموش شد.", _client?.IsConnected == true);
    }

    #endregion

    /// <summary>
    /// رمز تصادفی تنها بعد از پایان همه جلسات نو می‌شود؛ رمز ثابت عوض نمی‌شود.
    /// </summary>
    private void RotateAccessPassword()
    {
        // Rotation is skipped while any session is still connected, so a viewer already in a
        // session keeps a working password. The caller is expected to call again when the last
        // session ends.
        if (_security == null) return;
        if (_connected.Count > 0) return;

        try
        {
            // The new random password is shown in the UI only after rotation succeeds. On an
            // exception the old text stays and the error is only logged.
            _security.RotateAfterSession();
            if (RandomPwText != null)
                RandomPwText.Text = _security.RandomPassword;
            AppLog.Log("SECURITY", "رمزِ تصادفی پس از پایانِ جلسه نو شد.");
        }
        catch (Exception ex)
        {
            AppLog.Log("SECURITY", "نو کردنِ رمز ناموفق: " + ex.Message);
        }
    }

    /// <summary>
    /// The UDP session table is checked first and the listener second. A null result means the
    /// session has already ended, and every caller then does nothing.
    /// </summary>
    private HostSession? FindHostSession(string sessionId)
    {
        if (_udpHostSessions.TryGetValue(sessionId, out var uh)) return uh;
        return _listener.TryGetSession(sessionId);
    }

    private void OnBrowsePeerShares(object sender, RoutedEventArgs e)
    {
        // Each host-action handler below reads the session ID from the clicked control. It returns
        // silently if the control carries no ID or the session no longer exists.
        var id = SessionRef.From(sender);
        if (id == null) return;
        var h = FindHostSession(id);
        if (h == null) return;
        OpenPeerFileBrowser(h, "پوشه\u200cهای به\u200cاشتراک\u200cگذاشته\u200cشده توسطِ کاربرِ راه دور");
    }

    private void OnHostShares(object sender, RoutedEventArgs e)
    {
        var id = SessionRef.From(sender);
        if (id == null) return;
        var h = FindHostSession(id);
        if (h == null) return;
        // The dialog is modal and edits h.Shares directly. The entry count read after it closes
        // reflects the user's changes: zero entries means no restriction, any other count means
        // browsing is limited to that many paths.
        var win = new SharedFoldersWindow(h.Shares) { Owner = this };
        win.ShowDialog();
        int n = h.Shares.Entries.Count;
        SetStatus(n == 0 ? "📂 محدودیتی نیست — کلِ سیستم برای کاربرِ راه دور قابلِ مرور است."
                         : $"📂 دسترسیِ کاربرِ راه دور به {n} مسیر محدود شد.", _client?.IsConnected == true);
    }
    private void OnToggleViewOnly(object sender, RoutedEventArgs e)
    {
        var id = SessionRef.From(sender);
        if (id == null) return;
        var h = FindHostSession(id);
        if (h == null) return;
        // حالتِ کمکِ آنی: بیننده می‌بیند امّا هیچ موس/کلیدی به سیستمِ من نمی‌رسد.
        bool viewOnlyOn = sender is System.Windows.Controls.Primitives.ToggleButton tb && tb.IsChecked == true;
        h.SetViewerInputAllowed(!viewOnlyOn);
        if (sender is FrameworkElement fe) fe.ToolTip =
            viewOnlyOn ? "فعال‌کردنِ کنترلِ کاربرِ راه دور" : "فقط نمایش (غیرفعال کردنِ کنترلِ کاربرِ راه دور)";
        SetStatus(viewOnlyOn ? "👁 جلسه فقط‌نمایشی شد — کنترلِ کاربرِ راه دور غیرفعال است."
                             : "✅ کنترل به کاربرِ راه دور داده شد.", _client?.IsConnected == true);
    }
    /// <summary>ویندوز نمی‌گذارد برنامه‌های پس‌زمینه جلو بیایند؛ این ترفند محدود آن را دور می‌زند</summary>
    private void BringSelfToFront()
    {
        try
        {
            // The window is restored and shown before activation. Setting Topmost true and then
            // false lifts it above other windows without leaving it pinned on top.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Topmost = true;
            Activate();
            Topmost = false;
        }
        catch { }
    }
    private void OnHostChat(object sender, RoutedEventArgs e)
    {
        string? sessionId = SessionRef.From(sender);
        if (sessionId == null) return;
        var session = FindHostSession(sessionId);
        if (session == null) return;

        // One chat window is kept per session ID. A stored null entry is treated the same as a
        // missing one.
        if (!_chatWindows.TryGetValue(sessionId, out var win) || win == null)
        {
            // The send callback captures this session object, so messages from this window always
            // go to the session it was opened for.
            win = new ChatWindow(session.Info.ViewerName, text => session.SendChat(text));
            // Removing the entry on close means the next click builds a fresh window instead of
            // reusing a closed one.
            win.Closed += (_, _) => { _chatWindows.Remove(sessionId); };
            _chatWindows[sessionId] = win;
        }
        win.Show(); UpdateLoopGuard();
        // Show alone does not restore a minimized window, so its state is reset before Activate
        // brings it forward.
        if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
        win.Activate();
    }
    private void OnHostSendFile(object sender, RoutedEventArgs e)
    {
        string? sessionId = SessionRef.From(sender);
        if (sessionId == null) return;
        var h = FindHostSession(sessionId);
        if (h == null) return;

        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "انتخاب فایل برای ارسال به کاربر" };
        if (dlg.ShowDialog(this) == true)
        {
            // The send starts only after the user confirms a file. Cancelling the dialog does
            // nothing and shows no status.
            h.SendFile(dlg.FileName);
            SetStatus("ارسال فایل به " + h.Info.ViewerName + ": " + System.IO.Path.GetFileName(dlg.FileName), true);
        }
    }
    private void OnHostFileExplorer(object sender, RoutedEventArgs e)
    {
        string? sessionId = SessionRef.From(sender);
        if (sessionId == null) return;
        var session = FindHostSession(sessionId);
        if (session == null) return;
        OpenPeerFileBrowser(session, "مرورگرِ فایلِ کاربرِ راه دور");
    }

    private void OpenPeerFileBrowser(HostSession session, string title)
    {
        try
        {
            // The browser reads the remote side's files through the session's PeerFilesSession. A
            // failure here is logged and explained to the user with a message box instead of being
            // rethrown.
            var win = new FileExplorerWindow(session.PeerFilesSession)
            {
                Owner = this,
                Title = title
            };
            win.Show(); UpdateLoopGuard();
        }
        catch (Exception ex)
        {
            AppLog.Log("SHARE", "خطا در بازکردنِ مرورگرِ فایل: " + ex.Message);
            MessageBox.Show(this,
                "باز کردنِ مرورگرِ فایل ممکن نشد.\n\n" +
                "اگر کاربرِ راه دور هنوز پوشه‌ای به اشتراک نگذاشته باشد، فهرست خالی است.\n" +
                "او می‌تواند از دکمه‌ی 📂 در نوارِ جلسه‌اش پوشه اضافه کند.",
                "مرورگر فایل", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ConnectDirectIpOld(string ip, int port)
    {
        if (string.IsNullOrWhiteSpace(ip)) { MessageBox.Show("آدرس IP میزبان را وارد کنید."); return; }
        // An out-of-range port falls back to 7000. For example, 0 or 70000 both become 7000.
        if (port < 1 || port > IPEndPoint.MaxPort) port = 7000;
        var pw = InputDialog.ShowPassword(this, "اتصال به " + ip, "رمز عبورِ میزبان را وارد کنید (رمز ثابت یا رمز رندمِ او).");
        // An empty or cancelled password aborts the connect in this variant. ContinueDirectIp
        // instead sends an empty hash.
        if (string.IsNullOrEmpty(pw)) return;

        string pwHash = RemoteDesk.Shared.PasswordHasher.Hash(pw);
        // Any codec setting other than the exact string "H264" selects JPEG.
        var codec = _book.Data.DefaultCodec == "H264" ? RemoteDesk.Shared.Session.FrameCodec.H264 : RemoteDesk.Shared.Session.FrameCodec.Jpeg;
        AppLog.Log("VIEWER", $"▶ درخواستِ جلسه: کدک={codec}، کیفیت={_book.Data.DefaultQuality}، fps={_book.Data.DefaultFps}");
        var initial = new RemoteDesk.Shared.Session.SessionSettingsPayload(_book.Data.DefaultQuality, _book.Data.DefaultFps, 0, codec);

        var win = new RemoteSessionWindow(ip, port, "", pwHash,
            _book.Data.MyDisplayName, Environment.MachineName, initial, ip)
        { PeerIdForThumbnail = ip };
        win.SessionClosed    += () => RefreshPeerCards();
        win.FileSpeedLimit    = _book.Data.FileSpeedLimit;
        win.ScreenshotSaveDir = _book.Data.ScreenshotPath;
        win.Show(); UpdateLoopGuard();
        SetStatus($"در حال اتصال مستقیم به {ip}:{port} ...", _client?.IsConnected == true);
    }

    // ================ اتصال مستقیم به آی‌پی ================

    private void ConnectDirectIp(string ip, int port)
    {
        if (string.IsNullOrWhiteSpace(ip)) { MessageBox.Show("آدرس IP میزبان را وارد کنید."); return; }
        // The port is normalized here too, before it is stored for the overlay. The overlay then
        // collects the password and hands off to ContinueDirectIp.
        if (port < 1 || port > IPEndPoint.MaxPort) port = 7000;

        // رمز را در اوورلی جمع می‌کنیم — خالی بگذارید تا درخواستِ تأیید به میزبان برود
        ShowIpConnectOverlay(ip, port);
    }

    /// <summary>اوورلی اتصال مستقیم — پنل رمز نمایش داده می‌شود، بدون آیتم لیست</summary>
    private void ShowIpConnectOverlay(string ip, int port)
    {
        // Target and port are kept in fields because the actual connect happens later, from the
        // overlay's confirm action.
        _pendingConnectTarget = ip;
        _pendingIpPort = port;
        ShowConnectWaiting($"اتصال به {ip}:{port}", "رمزِ میزبان را وارد کنید، یا برای درخواستِ تأیید خالی بگذارید.");
        // The progress indicator is hidden because nothing is connecting yet; the overlay is
        // waiting for the password.
        ConnectProgress.Visibility = Visibility.Collapsed;
        ShowConnectPasswordPanel(true); // نمایش صریح رمز + اتصال
    }

    /// <summary>پس از تأیید اوورلی، اتصال واقعی مستقیم شروع می‌شود</summary>
    private void ContinueDirectIp(string ip, int port, string password)
    {
        // An empty password becomes an empty hash, not a hash of the empty string. This is how the
        // host is asked for approval instead.
        string pwHash = string.IsNullOrEmpty(password) ? "" : RemoteDesk.Shared.PasswordHasher.Hash(password);
        var codec = _book.Data.DefaultCodec == "H264" ? RemoteDesk.Shared.Session.FrameCodec.H264 : RemoteDesk.Shared.Session.FrameCodec.Jpeg;
        AppLog.Log("VIEWER", $"▶ اتصال مستقیم به {ip}:{port} — کدک={codec}، رمز={(string.IsNullOrEmpty(pwHash) ? "خالی" : "دارد")}");
        var initial = new RemoteDesk.Shared.Session.SessionSettingsPayload(_book.Data.DefaultQuality, _book.Data.DefaultFps, 0, codec);
        var win = new RemoteSessionWindow(ip, port, "", pwHash,
            _book.Data.MyDisplayName, Environment.MachineName, initial, ip)
        { PeerIdForThumbnail = ip + ":" + port };   // the history record below is keyed "ip:port" too
        win.SessionClosed   += RefreshPeerCards;
        win.FileSpeedLimit    = _book.Data.FileSpeedLimit;
        win.ScreenshotSaveDir = _book.Data.ScreenshotPath;
        var startTime = DateTime.Now;
        string peerName = ResolvePeerName(ip); // پیدا کردنِ نام در دفترچه/فهرستِ کشف
        // The record is saved before the window opens, with duration still unset. If no name is
        // found in contacts or discovery, the IP is used as the display name.
        LogConnection(new ConnectionRecord { PeerId = ip + ":" + port, PeerName = string.IsNullOrEmpty(peerName) ? ip : peerName, Direction = "Outgoing", StartedAt = startTime, ConnectionType = "Direct" });
        // پنهان کردن اوورلی و باز کردن پنجره
        HideConnectOverlay();
        CommitSavedPassword(ip);
        // A second SessionClosed handler finds the record by both peer ID and the exact start time
        // and fills in the duration. If the record was trimmed or cleared in the meantime, nothing
        // is updated.
        win.SessionClosed += () =>
        {
            var dur = (int)(DateTime.Now - startTime).TotalSeconds;
            var rec = _book.Data.ConnectionHistory.FirstOrDefault(r => r.PeerId == ip + ":" + port && r.StartedAt == startTime);
            if (rec != null) { rec.DurationSeconds = dur; _book.Save(); RefreshHistoryList(); }
        };
        win.Show(); UpdateLoopGuard();
        SetStatus($"در حال اتصال مستقیم به {ip}:{port} ...", _client?.IsConnected == true);
    }

    // ===================== تاریخچه =====================

    /// <summary>
    /// همهٔ نماهای تاریخچه را یکجا تازه می‌کند.
    /// </summary>
    private void RefreshAllHistoryViews()
    {
        RefreshHistoryList();
        RefreshRecentTiles();
        RefreshConnReportTiles();
    }

    private void LogConnection(ConnectionRecord rec)
    {
        try
        {
            // New records go to the front, so index 0 is always the newest. The recent tiles and
            // day view rely on this order.
            _book.Data.ConnectionHistory.Insert(0, rec);
            // History is capped at 100 entries. For example, with 101 entries RemoveRange(100, 1)
            // drops the single oldest record.
            if (_book.Data.ConnectionHistory.Count > 100)
                _book.Data.ConnectionHistory.RemoveRange(100, _book.Data.ConnectionHistory.Count - 100);
            _book.Save();
            // The views are refreshed after the save and before the event log entry. A failure
            // anywhere in the block is logged, not rethrown.
            RefreshAllHistoryViews();

            // لاگ سازمانی
            EventLogService.Instance.LogSimple("SessionStart", rec.PeerId, rec.PeerName ?? "",
                rec.Direction, "", new Dictionary<string, string> { ["connectionType"] = rec.ConnectionType });
            RefreshReports();

            AppLog.Log("HISTORY", $"ثبت شد: {rec.Direction} → {rec.PeerName ?? rec.PeerId} ({rec.PeerId})");
        }
        catch (Exception ex)
        {
            AppLog.Log("HISTORY", "خطا در ثبت تاریخچه: " + ex.Message);
        }
    }

    /// <summary>
    /// 45 gives "45s". 125 gives m=2, s=5, so "02:05". 3725 gives m=62, s=5, then h=1 and m=2, so
    /// "01:02:05".
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        if (seconds < 60) return $"{seconds}s";
        int m = seconds / 60;
        int s = seconds % 60;
        if (m < 60) return $"{m:D2}:{s:D2}";
        int h = m / 60;
        m %= 60;
        return $"{h:D2}:{m:D2}:{s:D2}";
    }

    private void RefreshHistoryList()
    {
        // فهرستِ قدیمی جایش را به نمای روزانه داده؛ همان تازه می‌شود تا مدتِ جلسهٔ تمام‌شده در ردیفش بیاید
        RefreshDayGroups();
    }

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show(this, "همه‌ی تاریخچه‌ی اتصالات پاک شود؟", "پاک‌سازی تاریخچه",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        _book.Data.ConnectionHistory.Clear();
        _book.Save();
        RefreshHistoryList();
        RefreshRecentTiles();
        RefreshConnReportTiles();
    }

    private void OnHistoryRowClick(object sender, RoutedEventArgs e)
    {
        // دکمه سطرِ تاریخچه: کلیکِ یک‌بارهٔ کاربر یعنی «به این شماره وصل بشو».
        if (sender is Button btn && btn.Tag is string peerId && !string.IsNullOrWhiteSpace(peerId))
        {
            // ID داخلی ("123456789:7000") برای کاربر قابل خواندن نیست؛ فقط آدرسِ IP را پُر می‌کنیم
            string target = FriendlyPeerLabel(peerId);
            ConnectBox.Text = target;
            ConnectTo(target);
        }
    }

    /// <summary>
    /// ID داخلی («هش ۹ رقمی:پورت») → شکلِ قابل‌خواندن برای کاربر.
    /// پورت پیش‌فرض را حذف می‌کنیم تا فقط آدرسِ واقعی (IP یا دامنه) دیده شود.
    /// </summary>
    private string FriendlyPeerLabel(string peerId)
    {
        if (string.IsNullOrEmpty(peerId)) return peerId;
        // The last colon is used, so only the final segment is treated as a port. No colon, or a
        // colon at index 0, returns the input unchanged.
        int colon = peerId.LastIndexOf(':');
        if (colon <= 0) return peerId; // همان‌طور که هست
        var host = peerId.Substring(0, colon);
        if (int.TryParse(peerId.AsSpan(colon + 1), out int port)
            && port == _book.Data.DefaultListenPort) return host;
        return peerId;
    }

    /// <summary>
    /// ساخت کاشی‌های «اتصال‌های اخیر» از تاریخچه:
    /// یک کاشی به ازای هر شماره‌ی یکتا، به‌ترتیب: جدیدترین اول. فقط ۱۲ تای اول نمایش داده می‌شود.
    /// </summary>
    private void RefreshRecentTiles()
    {
        try
        {
            // The first record seen for each peer ID is kept. Because history is newest-first,
            // that is the peer's latest connection.
            var seen = new HashSet<string>();
            var items = new List<RecentTileVm>();
            foreach (var rec in _book.Data.ConnectionHistory)
            {
                if (string.IsNullOrEmpty(rec.PeerId)) continue;
                if (!seen.Add(rec.PeerId)) continue;

                string dir = rec.Direction == "Incoming" ? "از:" : "به:";
                // The name is added in front of the address only when it differs from the raw ID,
                // which avoids labels such as "x • x".
                string label = !string.IsNullOrEmpty(rec.PeerName) && rec.PeerName != rec.PeerId
                    ? rec.PeerName + " • " + FriendlyPeerLabel(rec.PeerId)
                    : FriendlyPeerLabel(rec.PeerId);
                items.Add(new RecentTileVm
                {
                    Icon = rec.Direction == "Incoming" ? "⬇" : "⬆",
                    DirectionText = dir,
                    PeerId = rec.PeerId,
                    Label = label,
                    IsOnline = IsPeerOnline(rec.PeerId)
                });
                // The list stops at MaxSuggestions unique peers, not at that many records scanned.
                if (items.Count >= MaxSuggestions) break;
            }

            // The new list is built fully before the bound collection is cleared. An exception
            // mid-scan therefore leaves the previous tiles in place.
            _recentTiles.Clear();
            foreach (var it in items) _recentTiles.Add(it);
        }
        catch { /* بدون تاریخچه همان کادرِ خالی می‌ماند */ }
    }

    /// <summary>نامِ همتا را از دفترِ آدرس یا فهرستِ کشف‌شده پیدا می‌کند.</summary>
    private string ResolvePeerName(string peerIdOrIp)
    {
        try
        {
            // Saved contacts win over discovered peers. A discovered peer matches by either its ID
            // or its IP, and the first one with a non-empty name is used.
            if (_contactVms.TryGetValue(peerIdOrIp, out var c) && !string.IsNullOrEmpty(c.Name)) return c.Name;
            foreach (var d in _discovered)
                if ((d.Id == peerIdOrIp || d.Ip == peerIdOrIp) && !string.IsNullOrEmpty(d.Name)) return d.Name;
        }
        catch { }
        // An empty string means no name was found. Callers substitute the IP or peer ID
        // themselves.
        return "";
    }

    /// <summary>بعد از هر نگاهِ تازهٔ فهرست حضور، نقطهٔ آنلاین/آفلاین کاشی‌های اخیر را به‌روز می‌کند.</summary>
    private void RefreshRecentTilesOnlineStatus()
    {
        // Only the online flag of existing tiles is updated in place. The lists are not rebuilt,
        // so order and labels stay as they are.
        foreach (var t in _recentTiles)
            t.IsOnline = IsPeerOnline(t.PeerId);
        foreach (var t in _connReportTiles)
            t.IsOnline = IsPeerOnline(t.PeerId);
    }

    // ===================== گزارش اتصالات =====================

    private void OnViewByPeer(object sender, RoutedEventArgs e) => SetReportView(false);
    private void OnViewByDay(object sender, RoutedEventArgs e) => SetReportView(true);

    private void SetReportView(bool byDay)
    {
        _reportByDay = byDay;
        if (ConnReportsList != null) ConnReportsList.Visibility = byDay ? Visibility.Collapsed : Visibility.Visible;
        if (ConnReportsByDay != null) ConnReportsByDay.Visibility = byDay ? Visibility.Visible : Visibility.Collapsed;
        if (ViewByPeerBtn != null && ViewByDayBtn != null)
        {
            // Both brushes come from window resources. The active view's button gets the accent
            // brush and the other gets the secondary brush.
            var active = (Brush)FindResource("AccentBrush");
            var inactive = (Brush)FindResource("SecondaryButtonBrush");
            ViewByPeerBtn.Background = byDay ? inactive : active;
            ViewByDayBtn.Background = byDay ? active : inactive;
        }
        RefreshConnReportTiles();
    }

    private void RefreshDayGroups()
    {
        try
        {
            // The day view is rebuilt from scratch on each call, applying the current search text.
            _dayGroups.Clear();
            var all = _book.Data.ConnectionHistory as IEnumerable<ConnectionRecord>;
            if (!string.IsNullOrEmpty(_connReportSearch))
            {
                var q = _connReportSearch;
                // Peer ID and name are lowercased before Contains, while _connReportSearch is used
                // as stored. Null fields compare as empty.
                all = all.Where(r => (r.PeerId ?? "").ToLowerInvariant().Contains(q)
                                  || (r.PeerName ?? "").ToLowerInvariant().Contains(q));
            }
            // Records are grouped by calendar date of StartedAt, newest day first, and sorted
            // newest-first again within each day.
            var byDay = all.GroupBy(r => r.StartedAt.Date).OrderByDescending(g => g.Key);
            foreach (var dayGroup in byDay)
            {
                var rows = new List<DayRowVm>();
                foreach (var r in dayGroup.OrderByDescending(x => x.StartedAt))
                {
                    // When a name is present and differs from the ID, the row shows "name
                    // (address)". Otherwise it shows the address alone.
                    string peerLabel = string.IsNullOrEmpty(r.PeerName) || r.PeerName == r.PeerId
                        ? FriendlyPeerLabel(r.PeerId) : r.PeerName + " (" + FriendlyPeerLabel(r.PeerId) + ")";
                    rows.Add(new DayRowVm
                    {
                        Icon = r.Direction == "Incoming" ? "⬇" : "⬆",
                        TimeLabel = r.StartedAt.ToString("HH:mm"),
                        PeerId = r.PeerId,
                        PeerLabel = peerLabel,
                        KindLabel = r.ConnectionType switch { "Relay" => "رله", "P2P" => "مستقیم", "LAN" => "شبکه\u200cی محلی", "Direct" => "مستقیم", "TCP" => "مستقیم", _ => "" },
                        DurationLabel = r.DurationSeconds > 0 ? FormatDuration(r.DurationSeconds) : ""
                    });
                }
                _dayGroups.Add(new DayGroupVm
                {
                    DayLabel = PersianDate.DayHeader(dayGroup.Key),
                    CountLabel = $"{rows.Count} اتصال",
                    Items = rows
                });
            }
            // ItemsSource is assigned after the groups are filled and only if the list control
            // exists.
            if (ConnReportsByDay != null)
                ConnReportsByDay.ItemsSource = _dayGroups;
        }
        catch (Exception ex) { AppLog.Log("HISTORY", "خطا در ساختِ نمای روزانه: " + ex.Message); }
    }

    /// <summary>
    /// Only the connect box is filled here, with the default port removed. The user still starts
    /// the connection themselves.
    /// </summary>
    private void OnDayRowClick(object sender, MouseButtonEventArgs e)
    {
        // یک کلیک روی قلمِ تاریخچه = آدرسِ آن قلم در کادرِ اتصال پر می‌شود.
        if (sender is FrameworkElement fe && fe.Tag is string peerId
            && !string.IsNullOrWhiteSpace(peerId))
        {
            // ID داخلی ("123456789:7000") برای کاربر قابل خواندن نیست؛ فقط آدرسِ IP نمایش داده می‌شود
            ConnectBox.Text = FriendlyPeerLabel(peerId);
        }
    }
}
