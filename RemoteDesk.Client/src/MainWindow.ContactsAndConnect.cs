/*
 * Manages the address book (top-level and nested groups, contacts, and per-target remembered
 * passwords) and drives the connect overlay that a viewer sees while requesting a remote session.
 * Each address-book handler edits `_book.Data`, calls `_book.Save()` and then `RebuildGroups()`,
 * so the stored data and the on-screen lists change together. `TryConnectToAsync` may first route
 * a numeric ID through the gateway access flow. It then sets `_pendingConnectTarget`, opens the
 * overlay and password panel, checks the peer's presence and sends the request. Cancel, reject and
 * hide paths reset the shared per-attempt fields (`_connectGen`, `_connectCancelled`,
 * `_viewerApproved`, `_pendingConnectTarget`), and two dispatcher timers expire pending cards and
 * unanswered password submissions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates the cleanup timer only once and reuses it while any pending card exists. The timer
    /// ticks every 2 seconds on the UI thread, rewrites each card's status by age, and drops cards
    /// older than 45 seconds.
    /// </summary>
    private void StartPendingCleanup()
    {
        // Calling this again while the timer is running does nothing, so new pending cards share
        // the existing timer.
        if (_pendingTimer != null) return;
        _pendingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pendingTimer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            // The loop walks backwards because `RemoveAt(i)` shifts later items down, and a
            // forward loop would skip the card after each removal.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // Escalate the pending-card message so the viewer sees what is
                // being tried next instead of a frozen "waiting".
                var age = (now - _pending[i].StartedAt).TotalSeconds;
                // The checks run from oldest threshold down. A card aged 12 s gets the second
                // message, one aged 30 s gets the first, and the text only moves forward as the
                // card ages.
                if (age > 25) _pending[i].StatusText = "هنوز برقرار نشده — در حالِ تلاش از مسیرِ رله ...";
                else if (age > 10) _pending[i].StatusText = "اتصالِ مستقیم ممکن نشد — امتحانِ مسیرِ دیگر ...";

                // A card that passes 45 s is removed and the status bar reports the timeout. For
                // example, a card started at 10:00:00 is first removed on the tick at or after
                // 10:00:45.
                if (age > 45)
                {
                    var vn = _pending[i].ViewerName;
                    AppLog.Log("FLOW", "کارتِ انتظارِ «" + vn + "» پس از مهلت پاک شد.");
                    _pending.RemoveAt(i);
                    // The second argument passes the current server connection state, so the
                    // status bar's connection indicator stays correct after a timeout.
                    SetStatus("اتصالِ «" + vn + "» برقرار نشد — مهلت تمام شد.", _client?.IsConnected ?? false);
                }
            }
            // Once no cards remain, the timer stops and is set to null, so the next
            // `StartPendingCleanup` builds a fresh timer. The "nothing connected" text appears
            // only if no live sessions exist either.
            if (_pending.Count == 0)
            {
                _pendingTimer?.Stop(); _pendingTimer = null;
                if (_connected.Count == 0) NoConnectedText.Visibility = Visibility.Visible;
            }
        };
        _pendingTimer.Start();
    }

    /// <summary>
    /// Opens a non-modal explorer window owned by this window, then calls `UpdateLoopGuard`.
    /// </summary>
    private void OnOpenFileExplorer(object sender, RoutedEventArgs e) { new Session.FileExplorerWindow(null) { Owner = this }.Show(); UpdateLoopGuard(); }

    // The header's settings buttons open the settings tab.
    private void OnOpenSettings(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = TabSettings;

    private void OnAddGroup(object sender, RoutedEventArgs e)
    {
        // A cancelled or whitespace-only answer aborts with nothing saved.
        var name = InputDialog.Show(this, "افزودن گروه", "نام گروه:");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The duplicate check is an exact, case-sensitive comparison, and it only looks at groups
        // whose `ParentId` is null, so a nested group with the same name does not block the add.
        if (_book.Data.Groups.Any(g => g.ParentId == null && g.Name == name)) { MessageBox.Show("گروهی با این نام از قبل وجود دارد."); return; }
        _book.Data.Groups.Add(new Models.SavedGroup { Name = name });
        _book.Save(); RebuildGroups();
    }

    /// <summary>
    /// Asks for name, ID and group in that order. A blank answer at any step abandons the whole
    /// add. The group prompt is prefilled with a default name.
    /// </summary>
    private void OnAddContact(object sender, RoutedEventArgs e)
    {
        var name = InputDialog.Show(this, "افزودن مخاطب", "نام مخاطب:");
        if (string.IsNullOrWhiteSpace(name)) return;
        var id = InputDialog.Show(this, "افزودن مخاطب", "شناسه\u200Cی ۹ رقمی مخاطب:");
        if (string.IsNullOrWhiteSpace(id)) return;
        var group = InputDialog.Show(this, "افزودن مخاطب", "این مخاطب در کدام گروه قرار گیرد؟", "عمومی");
        if (string.IsNullOrWhiteSpace(group)) return;
        // No format check is applied to the ID here, so the ID string is stored exactly as typed.
        AddContactToGroup(id, name, group);
    }

    /// <summary>
    /// Shared by manual add, add-to-group and discovered-peer add. It finds or creates the contact
    /// by ID and finds or creates the group by name, then links the two by adding the group's Id to
    /// the contact's `GroupIds`.
    /// </summary>
    private void AddContactToGroup(string id, string name, string group)
    {
        // If the ID already exists, the existing record is reused and the `name` argument is
        // ignored. Adding a known ID under a new name therefore keeps the old name.
        var c = _book.Data.Contacts.FirstOrDefault(c => c.Id == id);
        if (c == null) { c = new Models.SavedContact { Id = id, Name = name }; _book.Data.Contacts.Add(c); }
        // The group lookup matches by name at any nesting level and takes the first match in list
        // order. A newly created group only has its `Name` set.
        var g = _book.Data.Groups.FirstOrDefault(x => x.Name == group);
        if (g == null) { g = new Models.SavedGroup { Name = group }; _book.Data.Groups.Add(g); }
        // The `Contains` check keeps the membership list free of duplicates, so adding a contact
        // to a group it is already in only re-saves.
        if (!c.GroupIds.Contains(g.Id)) c.GroupIds.Add(g.Id);
        _book.Save(); RebuildGroups();
    }

    private void OnEditContactName(object sender, RoutedEventArgs e)
    {
        // `MenuTarget` returns null unless the clicked menu item's `DataContext` is a `ContactVm`,
        // so the menu item does nothing when used on another kind of row.
        var c = MenuTarget<ContactVm>(sender); if (c == null) return;
        var name = InputDialog.Show(this, "ویرایش نام", "نام جدید:", c.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The rename is applied to the stored contact found by ID. The view model is only used to
        // find the ID and prefill the old name.
        var saved = _book.Data.Contacts.FirstOrDefault(x => x.Id == c.Id);
        if (saved != null) saved.Name = name;
        // Removes the cached view model for this ID before `RebuildGroups` runs.
        _contactVms.Remove(c.Id);
        _book.Save(); RebuildGroups();
    }

    private void OnAddContactToGroup(object sender, RoutedEventArgs e)
    {
        var c = MenuTarget<ContactVm>(sender); if (c == null) return;
        var group = InputDialog.Show(this, "افزودن به گروه", "نام گروه مقصد:", "عمومی");
        if (string.IsNullOrWhiteSpace(group)) return;
        // The contact's current name is passed, but `AddContactToGroup` ignores it because the
        // contact already exists.
        AddContactToGroup(c.Id, c.Name, group);
    }

    private void OnDeleteContact(object sender, RoutedEventArgs e)
    {
        var c = MenuTarget<ContactVm>(sender); if (c == null) return;
        if (MessageBox.Show("مخاطب «" + c.Name + "» حذف شود؟", "حذف", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Group membership is stored on the contact itself, so removing it here takes it out of
        // every group at once. Remembered passwords in `SavedPasswords` are left untouched.
        _book.Data.Contacts.RemoveAll(x => x.Id == c.Id);
        _contactVms.Remove(c.Id);
        _book.Save(); RebuildGroups();
    }

    private void OnRenameGroup(object sender, RoutedEventArgs e)
    {
        // Rows whose view model has no `Id` are not backed by a stored group, so they cannot be
        // renamed.
        var g = MenuTarget<GroupVm>(sender); if (g == null || g.Id == null) return;
        var name = InputDialog.Show(this, "تغییر نام گروه", "نام جدید:", g.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The stored group is fetched again by Id. If it no longer exists, the handler returns
        // silently.
        var sg = _book.Data.Groups.FirstOrDefault(x => x.Id == g.Id); if (sg == null) return;
        // Unlike `OnAddGroup`, this duplicate check is scoped to siblings with the same `ParentId`
        // and excludes the group being renamed. Keeping the same name is therefore allowed.
        if (_book.Data.Groups.Any(x => x.Id != sg.Id && x.ParentId == sg.ParentId && x.Name == name))
        { MessageBox.Show("گروهی با این نام در همین سطح از قبل وجود دارد."); return; }
        sg.Name = name; _book.Save(); RebuildGroups();
    }

    private void OnDeleteGroup(object sender, RoutedEventArgs e)
    {
        var g = MenuTarget<GroupVm>(sender); if (g == null || g.Id == null) return;
        if (MessageBox.Show("گروه «" + g.Name + "» حذف شود؟ (مخاطبین حذف نمی\u200Cشوند و زیرگروه\u200Cها یک سطح بالا می\u200Cآیند)",
                "حذف", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Deletion works on the stored group found by Id, not on the view model.
        var target = _book.Data.Groups.FirstOrDefault(x => x.Id == g.Id);
        if (target == null) return;
        // Direct children are promoted to the deleted group's parent. For example, with A > B > C,
        // deleting B sets C's `ParentId` to A's Id. If B was top-level, C becomes top-level.
        foreach (var sg in _book.Data.Groups.Where(x => x.ParentId == target.Id)) sg.ParentId = target.ParentId;
        // Contacts lose only their link to this group. The contacts themselves are kept.
        foreach (var c in _book.Data.Contacts) c.GroupIds.RemoveAll(id => id == target.Id);
        _book.Data.Groups.RemoveAll(x => x.Id == target.Id);
        _book.Save(); RebuildGroups();
    }

    /// <summary>
    /// Resolves the row a context-menu item was opened on. It returns null if the sender is not a
    /// `MenuItem` or its `DataContext` is not of type `T`.
    /// </summary>
    private static T? MenuTarget<T>(object sender) where T : class =>
        (sender as MenuItem)?.DataContext as T;

    private void OnAddDiscovered(object sender, RoutedEventArgs e)
    {
        // The peer comes from the clicked element's `Tag`, and any other sender or tag type is
        // ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not DiscoveredPeer peer) return;
        if (string.IsNullOrWhiteSpace(peer.Id)) { MessageBox.Show("این همتا هنوز به سرور متصل نشده و شناسه ندارد."); return; }
        // A peer without a name is stored under its ID. Every discovered peer goes into the same
        // fixed group name.
        var name = string.IsNullOrWhiteSpace(peer.Name) ? peer.Id : peer.Name;
        AddContactToGroup(peer.Id, name, "شبکه\u200Cی محلی");
    }

    private async void OnConnectContact(object sender, RoutedEventArgs e)
    {
        // Only elements whose `Tag` is a string ID start a connection. This is an `async void`
        // handler, so exceptions escaping `TryConnectToAsync` are not caught here.
        if (sender is FrameworkElement fe && fe.Tag is string id) await TryConnectToAsync(id);
    }

    private async void OnHeaderServerToggleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts as a single toggle. While connected it disconnects, and otherwise it starts a
        // server connection.
        if (_client != null && _client.IsConnected) OnDisconnectFromServer(sender, new RoutedEventArgs());
        else await ConnectToServerAsync();
    }

    private async Task TryConnectToAsync(string targetId)
    {
        // The empty-ID guard also matters below, because `All(char.IsAsciiDigit)` returns true for
        // an empty string.
        if (string.IsNullOrWhiteSpace(targetId)) return;
        if (_client == null || !_client.IsConnected) { MessageBox.Show("ابتدا به سرور متصل شوید."); return; }

        // ── Gateway flow ──
        var gatewayApproval = false;
        // Gateway resolution is skipped when this client is itself a gateway.
        if (!_client.IsGateway)
        {
            string? gatewayId = null;
            var gwExt = 0;
            // A parsable gateway address yields a gateway ID plus an extension. Any all-digit ID
            // is tried as a gateway with extension 0, so plain numeric peer IDs also pass through
            // `GatewayAccessFlow`, and its outcome decides what happens next.
            if (GatewayAddress.TryParse(targetId, out var gw, out var ext)) { gatewayId = gw; gwExt = ext; }
            else if (targetId.All(char.IsAsciiDigit)) gatewayId = targetId;
            if (gatewayId != null)
            {
                var (outcome, list) = await Session.GatewayAccessFlow.RunAsync(this, _client, gatewayId, gwExt);
                // `Stop` ends the attempt before any overlay is shown. Other outcomes, or a null
                // list, fall through and use `targetId` as given.
                if (outcome == Session.GatewayAccessFlow.Outcome.Stop) return;
                if (outcome == Session.GatewayAccessFlow.Outcome.Proceed && list != null)
                {
                    // The gateway reported it already cleared the user — the admin's
                    // approval then happens right at this connect request.
                    gatewayApproval = list.Status == GatewayAccessStatus.ApprovalOnConnect;

                    // Extension 0 means no specific machine was named, so the user picks one from
                    // the gateway's list. With an extension, the typed address is kept as the
                    // target.
                    if (gwExt == 0)
                    {
                        if (list.Clients.Length == 0)
                        {
                            // `ShowConnectWaiting` runs first so the per-attempt state reset
                            // (generation bump, cleared approvals and relay counters) still
                            // happens before the rejection text replaces the overlay.
                            ShowConnectWaiting($"اتصال به {targetId}", "");
                            ShowConnectRejected("سیستمی در دسترس نیست", string.IsNullOrWhiteSpace(list.Message)
                                ? $"در «{list.GatewayName}» سیستمی در دسترسِ شما نیست." : list.Message);
                            return;
                        }
                        // A null pick means the picker was cancelled, and the attempt ends without
                        // an overlay.
                        var pickedId = Session.GatewayClientPicker.Pick(this, targetId, list);
                        if (pickedId == null) return;      // user cancelled the picker
                        targetId = pickedId;               // the resolved PeldeNor ID
                    }
                }
            }
        }

        // Show the waiting overlay IMMEDIATELY, before any network round-trip:
        // otherwise a discovery/request latency freezes the UI and feels like the
        // button did nothing.
        _pendingConnectTarget = targetId;
        // Errors from sending the request land in the catch below and turn the overlay into a
        // rejection. Lookup errors are swallowed inside the inner try.
        try
        {
            ShowConnectWaiting($"اتصال به {targetId}", "در حال ارسال درخواست ...");
            // This must come after `_pendingConnectTarget` is set, because the panel reads it to
            // prefill a remembered password for this target.
            ShowConnectPasswordPanel(true);
            AppLog.Log("FLOW", "ارسال درخواست اتصال به " + targetId + " (بدونِ رمز — منتظرِ تأیید یا رمز)");
            // The connection is re-checked here because the gateway flow and the picker may have
            // taken a while, and the server link can drop during that time.
            if (_client != null && _client.IsConnected)
            {
                try
                {
                    var lk = await _client.LookupPeerAsync(targetId);
                    // `Unknown` and `KnownButOffline` turn the overlay into a rejection and send
                    // no request. Any other status goes on to the request.
                    if (lk.Status == PeerLookupStatus.Unknown)
                    {
                        ShowConnectRejected("شناسه نامعتبر", $"شناسه\u200Cی «{targetId}» در سیستم ثبت نشده. آن را بررسی کنید.");
                        return;
                    }
                    if (lk.Status == PeerLookupStatus.KnownButOffline)
                    {
                        // The offline message falls back to the raw ID when the lookup returned no
                        // display name.
                        var who = string.IsNullOrEmpty(lk.DisplayName) ? targetId : lk.DisplayName;
                        ShowConnectRejected("مخاطب آفلاین", $"«{who}» ({targetId}) در حالِ حاضر آفلاین است. لطفاً بعداً تلاش کنید.");
                        return;
                    }
                    // Online → fall through and request the connection normally.
                }
                catch { /* lookup failed (old server) — proceed with request as before */ }
            }
            _lastRequestHadPassword = false;   // a prompt-less request — rejection may prove the saved password wrong
            await _client.RequestConnectionAsync(targetId);
            // Picks the waiting text. Gateway approval on connect takes priority, then this client
            // being a gateway, and otherwise the plain wait for the target.
            UpdateConnectStep(gatewayApproval
                ? "⏳ منتظرِ تأییدِ انفورماتیکِ سازمان، سپس تأییدِ کاربرِ مقصد — یا رمزِ عبورِ مقصد را وارد کنید."
                : _client.IsGateway
                    ? "⏳ منتظرِ تأییدِ مقصد (اگر سیاستِ سازمان بخواهد، اول انفورماتیک تأیید می\u200Cکند) — یا رمزِ عبور را وارد کنید."
                    : "⏳ منتظر تأیید مقصد — یا رمزِ عبور را وارد کنید.");
        }
        catch (Exception ex)
        {
            // The exception message is appended to the error text shown in the overlay.
            ShowConnectRejected("اتصال ناموفق", "خطا در ارسال درخواست: " + ex.Message);
        }
    }

    // Persisted remembered access password for a target ID,
    // encrypted with DPAPI. The device keeps it (machine-bound, per device) so
    // the viewer connects without asking.
    /// Saves the "remember" password for the CURRENT target once the viewer proved
    /// it works (entered during the prompt → header enter). Called only after the
    /// viewer is granted, so a wrong password can never land in the address book.
    private void CommitSavedPassword(string targetId)
    {
        // Does nothing without both a staged password and a target.
        if (string.IsNullOrEmpty(_pendingSavePassword) || string.IsNullOrEmpty(targetId)) return;
        var protectedPwd = SecretProtector.Protect(_pendingSavePassword);
        // The staged password is cleared before the protected result is checked. If protection
        // fails, the password is discarded rather than kept for a later commit.
        _pendingSavePassword = null;
        // An empty result from `SecretProtector.Protect` is treated as failure, and nothing is
        // stored.
        if (string.IsNullOrEmpty(protectedPwd)) return;
        // The indexer overwrites any earlier password stored for the same target.
        _book.Data.SavedPasswords[targetId] = protectedPwd;
        _book.Save();
        AppLog.Log("FLOW", "رمزِ «" + targetId + "» ذخیره شد.");
    }

    private string GetSavedPassword(string? targetId)
    {
        // Returns an empty string, not null, when there is no target or no stored entry. Callers
        // test the result with `string.IsNullOrEmpty`.
        if (string.IsNullOrEmpty(targetId)) return "";
        if (!_book.Data.SavedPasswords.TryGetValue(targetId, out var enc)) return "";
        // A null stored value is passed on as an empty string, and the result of `Unprotect` is
        // returned as is.
        return SecretProtector.Unprotect(enc ?? "");
    }

    /// Drops a remembered password after the target REJECTED it, so the next
    /// connect prompts for it instead of retrying a value known to be wrong
    /// (main client and gateway).
    private void ForgetSavedPassword(string? targetId)
    {
        if (string.IsNullOrEmpty(targetId)) return;
        // `Remove` returns true only if an entry existed. Forgetting a target with nothing stored
        // writes no file and logs nothing.
        if (_book.Data.SavedPasswords.Remove(targetId))
        {
            _book.Save();
            AppLog.Log("FLOW", "رمزِ ذخیره\u200Cشده\u200Cی «" + targetId + "» پاک شد (نامعتبر بود).");
        }
    }

    private void SetPasswordButtonBusy(bool busy)
    {
        // If the send button is null, the password box and timeout are left untouched too.
        if (ConnectPasswordSend == null) return;
        ConnectPasswordSend.IsEnabled = !busy;
        // The idle caption comes from the localization table, so it follows the current language.
        ConnectPasswordSend.Content = busy ? "⏳ در حال بررسی ..." : LocalizationManager.T("L_SendPassword", "ارسالِ رمز");
        if (ConnectPasswordBox != null) ConnectPasswordBox.IsEnabled = !busy;
        // Leaving the busy state also cancels any pending password timeout. This way an answer
        // that arrives in time stops the 20-second error from firing later.
        if (!busy) StopPasswordTimeout();
    }

    private void StartPasswordTimeout()
    {
        // Restarting replaces any running timeout, so only one 20-second window is active at a
        // time.
        StopPasswordTimeout();
        _pwTimeout = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The tick fires once: it stops its own timer, re-enables the button and box, and shows a
        // no-reply error.
        _pwTimeout.Tick += (_, _) =>
        {
            StopPasswordTimeout();
            SetPasswordButtonBusy(false);
            if (ConnectPasswordError != null) { ConnectPasswordError.Text = "پاسخی از مقصد نرسید — دوباره تلاش کنید."; ConnectPasswordError.Visibility = Visibility.Visible; }
        };
        _pwTimeout.Start();
    }

    private void StopPasswordTimeout()
    {
        // Exceptions from stopping the timer are ignored, and the field is cleared either way.
        try { _pwTimeout?.Stop(); } catch { }
        _pwTimeout = null;
    }

    private void ShowConnectPasswordPanel(bool show)
    {
        if (ConnectPasswordPanel == null) return;
        ConnectPasswordPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the panel also clears the busy state, which in turn stops the password timeout.
        if (!show) { SetPasswordButtonBusy(false); return; }
        var saved = GetSavedPassword(_pendingConnectTarget);
        // When a password is remembered for the pending target, it is filled in and the remember
        // box is ticked. Otherwise the box is unticked.
        if (!string.IsNullOrEmpty(saved) && ConnectPasswordBox != null)
        {
            ConnectPasswordBox.Password = saved;
            if (SavePasswordCheck != null) SavePasswordCheck.IsChecked = true;
        }
        else if (SavePasswordCheck != null)
            SavePasswordCheck.IsChecked = false;
        if (show)
        {
            if (ConnectPasswordHint != null) ConnectPasswordHint.Text = LocalizationManager.T("L_HasPassword", "اگر رمزِ عبورِ این دستگاه را دارید، وارد کنید تا بدونِ انتظارِ تأیید متصل شوید.");
            if (ConnectPasswordSend != null) ConnectPasswordSend.Content = LocalizationManager.T("L_SendPassword", "ارسالِ رمز");
            // The password box is cleared only when nothing is remembered, so a prefilled password
            // survives the reset below.
            if (string.IsNullOrEmpty(saved) && ConnectPasswordBox != null) ConnectPasswordBox.Password = "";
            if (ConnectPasswordError != null) ConnectPasswordError.Visibility = Visibility.Collapsed;
            // Focus is queued at Input priority so it runs after the panel's visibility change has
            // been processed by the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ConnectPasswordBox == null) return;
                ConnectPasswordBox.Focus();
                Keyboard.Focus(ConnectPasswordBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OnConnectPasswordKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box behaves like clicking the send button.
        if (e.Key == Key.Enter) OnSendConnectPassword(sender, new RoutedEventArgs());
    }

    // The password goes out as a proof over the host's challenge (or the legacy hash), never as typed.
    private void OnSendConnectPassword(object sender, RoutedEventArgs e) => SubmitConnectPassword();

    private void ShowConnectWaiting(string title, string step)
    {
        // Clears the cancel flag so results belonging to this new attempt are not ignored.
        _connectCancelled = false;
        _connectGen++;                       // abandon any in-flight connect attempt
        _relayAttempted = false;             // a fresh connect may try relay once
        // Clears any approval and P2P state left from an earlier attempt.
        _viewerApproved.Clear();
        _p2pEstablished.Clear();
        _relayRetries = 0;                   // a new session gets its own retries
        ConnectTitle.Text = title;
        ConnectStep.Text = step;
        ConnectProgress.Visibility = Visibility.Visible;
        ConnectCancelButton.Visibility = Visibility.Visible;   // dismiss if the target left without rejecting
        ConnectCloseButton.Visibility = Visibility.Collapsed;
        ConnectOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Step updates are ignored while the overlay is hidden. A late progress message after cancel
    /// or close therefore changes nothing visible.
    /// </summary>
    private void UpdateConnectStep(string step)
    {
        if (ConnectOverlay.Visibility == Visibility.Visible) ConnectStep.Text = step;
    }

    /// <summary>
    /// Replaces the progress bar and cancel button with a close button. Hiding the password panel
    /// also ends any busy state and its timeout.
    /// </summary>
    private void ShowConnectRejected(string title, string step)
    {
        ConnectTitle.Text = title;
        ConnectStep.Text = step;
        ConnectProgress.Visibility = Visibility.Collapsed;
        ConnectCancelButton.Visibility = Visibility.Collapsed;
        ConnectCloseButton.Visibility = Visibility.Visible;
        ShowConnectPasswordPanel(false);
        // A rejection must show even when the worker window is hidden (autonomous
        // mode sits in the tray) — otherwise a rejected auto-request vanishes
        // silently.
        ConnectOverlay.Visibility = Visibility.Visible;
    }

    /// Brings the worker window forward for a fresh user-initiated connection —
    /// restores it from tray, raises it, focuses the target box.
    public void BringUpForNewConnection()
    {
        // The window is restored from minimized before `Show` and `Activate`, so it comes up at
        // its normal size.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        Topmost = true;   // brief flash above other apps, then release
        Topmost = false;
        ConnectBox.Focus();
        ConnectBox.SelectAll();
    }

    /// <summary>
    /// Clearing `_pendingConnectTarget` means later password prefills and cancels no longer refer
    /// to the closed attempt.
    /// </summary>
    private void HideConnectOverlay()
    {
        ConnectOverlay.Visibility = Visibility.Collapsed;
        ShowConnectPasswordPanel(false);
        _pendingIpPort = 0;   // a closed direct-IP prompt must not turn the next ID's password into an IP connect
        _pendingConnectTarget = null;
    }

    /// Aborts an in-flight connect attempt: the overlay closes AND any late result
    /// (an approval arriving after timeout, or a grant finishing its reconnect) is
    /// ignored via _connectCancelled — so the viewer can simply try another PC.
    private void OnConnectCancel(object sender, RoutedEventArgs e)
    {
        // The target is read before `HideConnectOverlay` clears it.
        var targetId = _pendingConnectTarget;
        if (!string.IsNullOrEmpty(targetId))
            _ = _client?.CancelConnectionAsync(targetId);   // tell the target: withdraw the request, drop any relay viewing
        _connectCancelled = true;
        // The generation is bumped in the same way as in `ShowConnectWaiting`.
        _connectGen++;
        _viewerApproved.Clear();
        HideConnectOverlay();
        SetStatus("اتصال لغو شد.", _client?.IsConnected ?? false);
    }

    // ── Live presence: re-evaluate Online offered/empty zones without a reconnect.
    private void RefreshPeerCards()
    {
        // Queued on the dispatcher, so this method can be called from any thread. `Items.Refresh`
        // re-applies the current filters and regenerates the items.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            GroupsList.Items.Refresh();
            DiscoveredList.Items.Refresh();
        }));
    }

    // ── Search / filter: matches ID, name, and gateway (group name).
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The query is trimmed and lower-cased once. Matching then lower-cases each field and uses
        // an ordinal `Contains`. Whitespace-only text hides the placeholder but gives an empty
        // query, so every item stays visible.
        _searchQuery = SearchBox.Text.Trim().ToLowerInvariant();
        if (SearchPlaceholder != null)
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyContactFilter();
        // The history list is refreshed after the filters are set.
        RefreshHistoryList();
    }

    private void ApplyContactFilter()
    {
        // The filters are reassigned on every keystroke, and each lambda reads `_searchQuery` when
        // it runs. Items of an unexpected type always pass, and a null view is skipped.
        var gView = System.Windows.Data.CollectionViewSource.GetDefaultView(GroupsList.ItemsSource);
        if (gView != null) gView.Filter = obj =>
        {
            if (obj is not GroupVm g) return true;
            return string.IsNullOrEmpty(_searchQuery) || GroupMatches(g, _searchQuery);
        };
        var dView = System.Windows.Data.CollectionViewSource.GetDefaultView(DiscoveredList.ItemsSource);
        if (dView != null) dView.Filter = obj =>
        {
            if (obj is not DiscoveredPeer p) return true;
            if (string.IsNullOrEmpty(_searchQuery)) return true;
            // Discovered peers also match on IP address. Null fields count as empty strings, so
            // they never match a non-empty query.
            return (p.Id ?? "").ToLowerInvariant().Contains(_searchQuery)
                || (p.Name ?? "").ToLowerInvariant().Contains(_searchQuery)
                || (p.Ip ?? "").ToLowerInvariant().Contains(_searchQuery);
        };
        var uView = System.Windows.Data.CollectionViewSource.GetDefaultView(UngroupedList.ItemsSource);
        // Ungrouped contacts use the same ID-or-name match as contacts inside groups.
        if (uView != null) uView.Filter = obj => obj is not ContactVm c || string.IsNullOrEmpty(_searchQuery) || ContactMatches(c, _searchQuery);
    }

    private static bool ContactMatches(ContactVm c, string q) =>
        (c.Id ?? "").ToLowerInvariant().Contains(q) || (c.Name ?? "").ToLowerInvariant().Contains(q);

    /// <summary>
    /// Recursive search: a group stays visible if its own name, any direct contact, or any group
    /// below it matches. For example, the query "ali" keeps group "Office" when a subgroup of it
    /// holds a contact named "Ali".
    /// </summary>
    private static bool GroupMatches(GroupVm g, string q)
    {
        if (g.Name.ToLowerInvariant().Contains(q)) return true;              // gateway/group name
        if (g.Contacts.Any(c => ContactMatches(c, q))) return true;
        foreach (var sg in g.SubGroups) if (GroupMatches(sg, q)) return true;
        return false;
    }

    private void OnToggleLanguage(object sender, RoutedEventArgs e)
    {
        // `Toggle` switches the language and returns the new one, which is stored as its enum name
        // before the UI is refreshed.
        var next = LocalizationManager.Toggle();
        _book.Data.Language = next.ToString();
        _book.Save();
        ApplyLanguageUi();
    }

    private void ApplyLanguageUi()
    {
        // Applies the current language's layout direction to the whole window.
        LocalizationManager.ApplyDirection(this);

        // Flip the two-state language control: always DISPLAYS the OTHER
        // language (click to switch to it) — never a "current language" label.
        LangToggleButton.Content = LocalizationManager.Current == AppLanguage.Fa ? "EN" : "فا";

        // Header connection indicator mirrors the server state.
        SetServerUi(_client?.IsConnected ?? false, (_client?.IsConnected ?? false) ? LocalizationManager.T("L_Online", "وصل") : LocalizationManager.T("L_Disconnected", "قطع"));
    }

    /// <summary>
    /// One button serves two purposes: in read-only mode it starts editing, and while editing it
    /// commits.
    /// </summary>
    private void OnDisplayNameEditClick(object sender, RoutedEventArgs e)
    {
        if (!DisplayNameBox.IsReadOnly) { CommitDisplayName(); return; }   // the "done" (✓) state closes the edit
        DisplayNameBox.IsReadOnly = false;
        DisplayNameEditIcon.Text = "\uE73E";                       // check mark
        // The accent colour comes from window resources, the same way `ExitDisplayNameEdit`
        // restores its own colour.
        DisplayNameEditIcon.Foreground = (System.Windows.Media.Brush)FindResource("OnlineBrush");
        DisplayNameEditButton.ToolTip = "تأیید (یا Enter)";
        DisplayNameBox.Focus();
        DisplayNameBox.SelectAll();
    }

    private void OnDisplayNameKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are ignored unless an edit is in progress.
        if (DisplayNameBox.IsReadOnly) return;
        if (e.Key == Key.Enter) { e.Handled = true; CommitDisplayName(); }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape puts back the last saved name, so the discarded text never reaches
            // `OnDisplayNameChanged`.
            DisplayNameBox.Text = _book.Data.MyDisplayName;   // discard the edit
            ExitDisplayNameEdit();
        }
    }

    private void CommitDisplayName()
    {
        // Saving the name is left to `OnDisplayNameChanged`, and edit mode is closed after that
        // call returns.
        OnDisplayNameChanged(this, new RoutedEventArgs());
        ExitDisplayNameEdit();
    }

    private void ExitDisplayNameEdit()
    {
        DisplayNameBox.IsReadOnly = true;
        DisplayNameEditIcon.Text = "\uE70F";                       // back to pencil
        DisplayNameEditIcon.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
        DisplayNameEditButton.ToolTip = "ویرایشِ نامِ نمایشی";
        // Clears keyboard focus so the read-only box no longer shows a caret.
        Keyboard.ClearFocus();
    }
}
