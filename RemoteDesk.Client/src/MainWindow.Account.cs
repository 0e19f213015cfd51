using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>«حساب من» در تولبار: اگر کاربر وارد شده باشد منوی امنیت/پشتیبانی/خروج، وگرنه ورود/ثبت‌نام.
    /// همیشه یک منوی زمینه باز می‌شود.</summary>
    private void OnAccountClick(object sender, RoutedEventArgs e)
    {
        // The menu is chosen by user ID, not by token. A logged-in account with no token still
        // gets this menu, and ShowAccountSecurity handles that case.
        if (_book.Data.AccountUserId is not null)
        {
            var loggedMenu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
            // The username is shown when there is no display name.
            var nameItem = new MenuItem { Header = $"حساب: {_book.Data.AccountDisplayName ?? _book.Data.AccountUsername}", IsEnabled = false };
            loggedMenu.Items.Add(nameItem);
            loggedMenu.Items.Add(new Separator());
            var profileItem = new MenuItem { Header = "امنیتِ حساب ..." };
            profileItem.Click += (_, _) => ShowAccountSecurity();
            loggedMenu.Items.Add(profileItem);
            AddSupportMenuItems(loggedMenu);
            loggedMenu.Items.Add(new Separator());
            var logoutItem = new MenuItem { Header = "خروج از حساب" };
            logoutItem.Click += (_, _) => LogoutAccount();
            loggedMenu.Items.Add(logoutItem);
            loggedMenu.PlacementTarget = AccountButton;
            loggedMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            loggedMenu.StaysOpen = false;
            loggedMenu.IsOpen = true;
            return;
        }
        var menu = new ContextMenu { FlowDirection = FlowDirection.RightToLeft };
        var authItem = new MenuItem { Header = "ورود / ثبت‌نام …", FontWeight = FontWeights.SemiBold };
        authItem.Click += (_, _) => ShowAuthWindow();
        menu.Items.Add(authItem);
        menu.Items.Add(new Separator());
        AddSupportMenuItems(menu);
        menu.PlacementTarget = AccountButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.StaysOpen = false;
        menu.IsOpen = true;
    }

    /// <summary>
    /// بخشِ پشتیبانی در منوی زمینه: ارسالِ پیام به پشتیبانی و دیدنِ پیام‌های قبلی و پاسخ‌ها.
    /// </summary>
    private void AddSupportMenuItems(ContextMenu menu)
    {
        var sendItem = new MenuItem { Header = "ارسالِ پیام به پشتیبانی (ایراد، پیشنهاد، همکاری) …" };
        sendItem.Click += (_, _) => ShowFeedbackWindow();
        menu.Items.Add(sendItem);
        var myItem = new MenuItem { Header = "پیام‌های من و پاسخ‌ها …" };
        myItem.Click += (_, _) => ShowMyFeedback();
        menu.Items.Add(myItem);
    }

    /// <summary>
    /// فرمِ ارسالِ پیام به پشتیبانی. کدِ پیگیریِ هر پیامِ ارسال‌شده ذخیره می‌شود (حداکثر ۵۰ کدِ آخر)
    /// تا بعداً پاسخ‌ها دیده شوند.
    /// </summary>
    private void ShowFeedbackWindow(int kind = 0, Action? afterSent = null)
    {
        // An empty string is passed when this device has no ID yet.
        var win = new FeedbackWindow(
            _book.Data.ServerUrl,
            _book.Data.AccountAccessToken,
            _book.Data.MyId ?? "",
            _book.Data.AccountDisplayName,
            _book.Data.AccountContact,
            code =>
            {
                if (!_book.Data.FeedbackCodes.Contains(code)) _book.Data.FeedbackCodes.Add(code);
                // At most one code is added per call, so removing one entry at index 0 keeps the
                // list at 50 by dropping the oldest code. A duplicate code is not added and does
                // not grow the list.
                if (_book.Data.FeedbackCodes.Count > 50) _book.Data.FeedbackCodes.RemoveAt(0);
                _book.Save();
                afterSent?.Invoke();
            }, kind) { Owner = this };
        win.Show();
    }

    /// <summary>
    /// پنجره‌ی «پیام‌های من و پاسخ‌ها»: پیام‌های ارسالی با کدِ پیگیری و پاسخِ ثبت‌شده؛
    /// پاسخ‌های دیده‌شده علامت می‌خورند.
    /// </summary>
    private void ShowMyFeedback()
    {
        // The variable is declared before the window exists so the "new message" callback can
        // reach this window and call MarkDirty after a message is sent from it.
        MyFeedbackWindow? win = null;
        win = new MyFeedbackWindow(
            _book.Data.ServerUrl,
            _book.Data.AccountAccessToken,
            () => _book.Data.FeedbackCodes.ToList(),
            seen =>
            {
                var changed = false;
                foreach (var c in seen)
                {
                    // Only codes not already stored are added, and the file is written only when
                    // something was added.
                    if (!_book.Data.FeedbackSeenReplies.Contains(c)) { _book.Data.FeedbackSeenReplies.Add(c); changed = true; }
                }
                if (changed) _book.Save();
            },
            () => ShowFeedbackWindow(0, () => win?.MarkDirty())) { Owner = this };
        win.Show();
    }

    /// <summary>بررسی پاسخ‌های جدیدِ پشتیبانی به پیام‌هایِ ارسالی؛ اگر پاسخِ تازه‌ای باشد
    /// از کاربر می‌پرسد که الان ببیند یا نه.</summary>
    private async Task CheckFeedbackRepliesAsync()
    {
        // Any failure is only logged, so a network error never shows the prompt.
        try
        {
            // Either saved tracking codes or an account token is enough to query. The check is
            // skipped only when both are missing.
            if (_book.Data.FeedbackCodes.Count == 0 && string.IsNullOrEmpty(_book.Data.AccountAccessToken)) return;
            var fc = new FeedbackClient(_book.Data.ServerUrl);
            var tracked = await fc.TrackAsync(_book.Data.FeedbackCodes, _book.Data.AccountAccessToken);
            var fresh = tracked?.Where(i => !string.IsNullOrWhiteSpace(i.Reply) && !_book.Data.FeedbackSeenReplies.Contains(i.Code)).ToList();
            if (fresh is null || fresh.Count == 0) return;
            AppLog.Log("FEEDBACK", $"{fresh.Count} پاسخِ جدید از پشتیبانی.");
            var ans = MessageBox.Show(this,
                fresh.Count == 1
                    ? $"تیمِ پشتیبانیِ PeldeNor به پیامِ «{fresh[0].Subject}» پاسخ داده است.\n\nالان ببینید؟"
                    : $"تیمِ پشتیبانیِ PeldeNor به {fresh.Count} پیامِ شما پاسخ داده است.\n\nالان ببینید؟",
                "پاسخِ پشتیبانی", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (ans == MessageBoxResult.Yes)
            {
                ShowMyFeedback();
            }
            else
            {
                // Declining the prompt marks these replies as seen so the same replies do not
                // prompt again. Accepting leaves the marking to the seen callback of the opened
                // window.
                foreach (var i in fresh) _book.Data.FeedbackSeenReplies.Add(i.Code);
                _book.Save();
            }
        }
        catch (Exception ex) { AppLog.Log("FEEDBACK", $"بررسیِ پاسخ‌ها: {ex.Message}"); }
    }

    /// <summary>امنیتِ حساب در پنجره‌ای مستقل. اگر نشستِ ذخیره‌شده منقضی شده بود،
    /// کاربر از حساب خارج می‌شود.</summary>
    private void ShowAccountSecurity()
    {
        var token = _book.Data.AccountAccessToken;
        // The account is logged in but has no stored token, so the user is asked to log in again.
        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show(this, "برای مدیریتِ امنیتِ حساب، یک بار از حساب خارج و دوباره وارد شوید.",
                "امنیتِ حساب", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            return;
        }
        var win = new AccountSecurityWindow(_book.Data.ServerUrl, token) { Owner = this };
        win.ShowDialog();
        // This is checked after the dialog closes. An expired session signs the user out locally.
        if (win.SessionExpired) LogoutAccount();
    }

    /// <summary>پنجره‌ی ورود / ثبت‌نام — ورود موفق را در AccountUserId و AccessToken ذخیره می‌کند.</summary>
    private void ShowAuthWindow()
    {
        try
        {
            var win = new AuthWindow(_book.Data.ServerUrl) { Owner = this };
            win.ShowDialog();
            if (win.LoggedIn)
            {
                _book.Data.AccountUserId = win.AccountUserId;
                _book.Data.AccountUsername = win.AccountUsername;
                _book.Data.AccountContact = win.AccountContact;
                _book.Data.AccountAccessToken = win.AccessToken;
                // The display name starts out as the username.
                _book.Data.AccountDisplayName = win.AccountUsername;
                _book.Save();
                UpdateAccountButton();
                AppLog.Log("AUTH", $"کاربر وارد شد: {win.AccountUsername}");
                StatusText.Text = $"خوش آمدید، {win.AccountUsername}";
                // Both calls run without being awaited, so the dialog flow finishes at once. Sync
                // catches and logs its own errors.
                _ = SyncAfterLoginAsync(win.AccountUserId);
                _ = LinkThisDeviceAsync();
            }
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", $"خطا در پنجره‌ی ورود: {ex.Message}");
        }
    }

    /// <summary>خروج از حساب — پاک کردن اطلاعات ورود.
    /// با توکنِ قبلی اول شناسه‌ی همین دستگاه از حساب جدا می‌شود و سپس نشست در سرور بسته می‌شود.</summary>
    private void LogoutAccount()
    {
        // These are copied before the fields are cleared below, because the background task runs
        // after the local account data is already gone.
        var oldToken = _book.Data.AccountAccessToken;
        var myId = _book.Data.MyId;
        var mySecret = _book.Data.MySecret;
        if (!string.IsNullOrEmpty(oldToken))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var authCli = new UserAuthClient(_book.Data.ServerUrl);
                    // The device is unlinked while the old token is still valid, before the server
                    // session is closed. Logout is still attempted when there is no ID or secret.
                    if (!string.IsNullOrEmpty(myId) && !string.IsNullOrEmpty(mySecret))
                        await authCli.LinkDeviceAsync(oldToken, myId, mySecret, false);
                    await authCli.LogoutAsync(oldToken);
                }
                catch { /* بهترین تلاش — خطای شبکه نادیده گرفته می‌شود */ }
            });
        }
        // Local sign-out happens right away, whatever the server calls return.
        _book.Data.AccountUserId = null;
        _book.Data.AccountUsername = null;
        _book.Data.AccountContact = null;
        _book.Data.AccountDisplayName = null;
        _book.Data.AccountAccessToken = null;
        _book.Save();
        UpdateAccountButton();
        AppLog.Log("AUTH", "کاربر از حساب خارج شد.");
        StatusText.Text = "از حساب خارج شدید.";
    }

    /// <summary>اگر کاربر وارد حساب باشد نام کاربری را نشان بده، وگرنه «ورود».</summary>
    private void UpdateAccountButton()
    {
        // This returns early when the named text element is not available.
        if (AccountButtonText is null) return;
        AccountButtonText.Text = _book.Data.AccountUserId is not null
            ? (_book.Data.AccountUsername ?? "حساب")
            : "ورود";
    }

    /// <summary>بعد از ورود، گروه‌ها و مخاطبین را از سرور دریافت و به لیست‌های محلی اضافه می‌کند
    /// (چیزی از نسخه‌ی محلی حذف نمی‌شود؛ فقط نامِ گروه‌های هم‌شناسه به‌روز می‌شود)،
    /// سپس همه‌ی گروه‌ها و مخاطبینِ محلی را به سرور می‌فرستد.</summary>
    private async Task SyncAfterLoginAsync(int userId)
    {
        try
        {
            var token = _book.Data.AccountAccessToken ?? "";
            if (string.IsNullOrEmpty(token))
            {
                AppLog.Log("SYNC", "توکنِ حساب موجود نیست — همگام‌سازی رد شد.");
                return;
            }
            var sync = new SyncClient(_book.Data.ServerUrl, token);
            var changed = false;

            var serverGroups = await sync.GetGroupsAsync();
            if (serverGroups is not null)
            {
                foreach (var sg in serverGroups)
                {
                    // Server groups with no ID are ignored.
                    if (string.IsNullOrWhiteSpace(sg.Id)) continue;
                    var dup = _book.Data.Groups.FirstOrDefault(g => g.Id == sg.Id);
                    // An empty ParentId from the server is stored as null. BuildSyncGroups turns
                    // null back into an empty string. For a group that already exists locally,
                    // only its name is updated, never its parent.
                    if (dup is null) { _book.Data.Groups.Add(new SavedGroup { Id = sg.Id, Name = sg.Name, ParentId = string.IsNullOrWhiteSpace(sg.ParentId) ? null : sg.ParentId }); changed = true; }
                    else if (dup.Name != sg.Name) { dup.Name = sg.Name; changed = true; }
                }
                AppLog.Log("SYNC", $"{serverGroups.Count} گروه از سرور دریافت شد.");
            }

            var serverContacts = await sync.GetContactsAsync();
            if (serverContacts is not null)
            {
                foreach (var sc in serverContacts)
                {
                    // Contacts are matched by device ID. The local name of an existing contact is
                    // kept.
                    var existing = _book.Data.Contacts.FirstOrDefault(c => c.Id == sc.DeviceId);
                    if (existing is null)
                    {
                        existing = new SavedContact { Id = sc.DeviceId, Name = sc.DisplayName };
                        _book.Data.Contacts.Add(existing); changed = true;
                    }
                    // Groups were merged above, so a group sent by the server is already local by
                    // this point.
                    foreach (var gid in sc.GroupIds)
                    {
                        if (string.IsNullOrWhiteSpace(gid)) continue;
                        // فقط به گروه‌هایی وصل شو که در لیستِ محلی وجود دارند
                        if (!_book.Data.Groups.Any(g => g.Id == gid)) continue;
                        if (!existing.GroupIds.Contains(gid)) { existing.GroupIds.Add(gid); changed = true; }
                    }
                    // This handles a contact that has only a group name. The name is matched
                    // against local groups, and a group is created when none has that name.
                    if (sc.GroupIds.Count == 0 && !string.IsNullOrEmpty(sc.GroupName))
                    {
                        var grp = _book.Data.Groups.FirstOrDefault(g => g.Name == sc.GroupName);
                        if (grp is null)
                        {
                            grp = new SavedGroup { Name = sc.GroupName };
                            _book.Data.Groups.Add(grp); changed = true;
                        }
                        if (!existing.GroupIds.Contains(grp.Id)) { existing.GroupIds.Add(grp.Id); changed = true; }
                    }
                }
                AppLog.Log("SYNC", $"{serverContacts.Count} مخاطب از سرور دریافت شد.");
            }
            else
            {
                // Only a failed contact fetch is logged. A null group list is passed over
                // silently.
                AppLog.Log("SYNC", "دریافت مخاطب‌ها از سرور ناموفق — احتمالاً توکن منقضی شده.");
            }

            // Merged changes are saved only when the merge finishes. An exception before this
            // point leaves them in memory only.
            if (changed)
            {
                _book.Save();
                // Dispatcher.Invoke runs RebuildGroups on the UI thread, whichever thread
                // continues here.
                Dispatcher.Invoke(RebuildGroups);
            }

            // The full local set is pushed even when nothing changed, so groups and contacts that
            // exist only locally also reach the server.
            var groupsOk = await sync.PushGroupsAsync(BuildSyncGroups());
            var contactsOk = await sync.PushContactsAsync(BuildSyncContacts());

            if (groupsOk && contactsOk)
                AppLog.Log("SYNC", "گروه‌ها و مخاطب‌ها با سرور همگام شد.");
            else
                AppLog.Log("SYNC", $"ارسال به سرور ناقص بود (گروه‌ها={groupsOk}، مخاطب‌ها={contactsOk}).");
        }
        catch (Exception ex)
        {
            AppLog.Log("SYNC", $"خطا در همگام‌سازی: {ex.Message}");
        }
    }

    /// <summary>تبدیل گروه‌های محلی به SyncGroup برای ارسال به سرور.</summary>
    private List<SyncGroup> BuildSyncGroups()
    {
        var syncGroups = new List<SyncGroup>();
        foreach (var g in _book.Data.Groups)
        {
            syncGroups.Add(new SyncGroup { Id = g.Id, Name = g.Name, ParentId = g.ParentId ?? "" });
        }
        return syncGroups;
    }

    /// <summary>تبدیل مخاطبین محلی به SyncContact برای ارسال به سرور.</summary>
    private List<SyncContact> BuildSyncContacts()
    {
        var syncContacts = new List<SyncContact>();
        foreach (var c in _book.Data.Contacts)
        {
            // GroupName is taken from the first group only. For example, GroupIds ["a","b"] sends
            // the name of "a". A contact with no groups sends an empty name.
            var firstGid = c.GroupIds.FirstOrDefault() ?? "";
            var g = _book.Data.Groups.FirstOrDefault(gg => gg.Id == firstGid);
            var groupName = g?.Name ?? "";
            syncContacts.Add(new SyncContact
            {
                DeviceId = c.Id,
                DisplayName = c.Name,
                GroupName = groupName,
                GroupIds = new List<string>(c.GroupIds)
            });
        }
        return syncContacts;
    }

    /// <summary>گزارش پایانِ یک نشست به سرور رندزووس.</summary>
    private void ReportSessionToServer(string peerId, string direction, string connType, int durationSeconds)
    {
        var client = _client;
        // Without a client, nothing is reported.
        if (client is null) return;
        // Only "Incoming" maps to host. "Outgoing" and any other value report viewer.
        var role = direction == "Incoming" ? "host" : "viewer";
        _ = client.ReportSessionEndedAsync(peerId, role, connType, durationSeconds);
    }

    /// <summary>شناسهٔ همین دستگاه را به حسابِ کاربری وصل می‌کند. بعد از ورود فراخوانی می‌شود.</summary>
    private async Task LinkThisDeviceAsync()
    {
        var token = _book.Data.AccountAccessToken;
        var id = _book.Data.MyId;
        var secret = _book.Data.MySecret;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) return;
        var cli = new UserAuthClient(_book.Data.ServerUrl);
        // true links the device. LogoutAccount passes false to unlink it.
        var ok = await cli.LinkDeviceAsync(token, id, secret, true);
        if (ok) AppLog.Log("AUTH", $"شناسه‌ی {id} به حسابِ کاربری متصل شد.");
    }

    /// <summary>بعد از پایان هر نشست، گزارش آن به رندزووس فرستاده می‌شود و اگر وارد حساب باشیم،
    /// فعالیت به‌صورت ناهمگام در حساب هم ثبت می‌شود.</summary>
    private void PushActivityIfLoggedIn(string peerId, string peerName, string direction, string connType, int durationSeconds)
    {
        // گزارش به رندزووس همیشه، مستقل از حساب.
        ReportSessionToServer(peerId, direction, connType, durationSeconds);

        if (_book.Data.AccountUserId is null) return;   // کاربر وارد نشده → فقط همین
        if (string.IsNullOrEmpty(_book.Data.AccountAccessToken)) return;
        // This call comes when the session ended, so StartedAt is that time less the duration: a
        // 120-second session is stamped 120 seconds earlier.
        var activity = new SyncActivity
        {
            PeerId = peerId,
            PeerName = peerName,
            Direction = direction,   // "Outgoing" یا "Incoming"
            ConnectionType = connType,
            StartedAt = DateTime.UtcNow.AddSeconds(-durationSeconds),
            DurationSeconds = durationSeconds
        };
        // The token is captured now, so a logout after this point does not change the value sent.
        var token = _book.Data.AccountAccessToken;
        _ = Task.Run(async () =>
        {
            try
            {
                var sync = new SyncClient(_book.Data.ServerUrl, token);
                await sync.PushActivityAsync(activity);
            }
            catch { /* خطا در ارسال فعالیت را نادیده می‌گیریم */ }
        });
    }
}
