using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using Microsoft.AspNetCore.SignalR;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;

namespace RemoteDesk.Client;

/// <summary>پیشنهادهای جعبه‌ی اتصال، درگ مخاطبین روی گروه‌ها و پذیرشِ درخواست‌های ورودی</summary>
public partial class MainWindow
{
    /// <summary>فهرست پیشنهادهای جعبه‌ی اتصال.
    /// فیلتر: اول تطبیق از اول شناسه، بعد شامل.
    /// مرتب: آخرین دفعه‌ی اتصال ↓، ترتیب الفبا برای موارد بدون زمان.</summary>
    private List<ConnectSuggestion> BuildConnectSuggestions(string filter)
    {
        // A null filter is treated as empty and surrounding spaces are ignored.
        var f = (filter ?? "").Trim();
        // Digits only, so typed separators still match, e.g. "123 456-789" gives "123456789" to
        // look for inside the ID.
        var fDigits = new string(f.Where(char.IsDigit).ToArray());
        var myId = _book.Data.MyId ?? "";

        // The contact-book name takes priority over the name stored in history. On duplicate IDs
        // (case-insensitive), TryAdd keeps the first contact.
        var nameById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _book.Data.Contacts)
            if (!string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Name))
                nameById.TryAdd(c.Id, c.Name);

        var found = new List<(ConnectSuggestion S, int Prio, DateTime At)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Match(string id, string title, string note, DateTime at)
        {
            // Only IDs with the same length as our own ID are offered, and never our own ID. seen
            // drops repeats, so history (walked newest first) wins over the contact entry for the
            // same ID.
            if (id.Length != myId.Length || id == myId || !seen.Add(id)) return;
            int prio;
            // With an empty filter everything matches. Prio 9 only ranks below real matches.
            if (f.Length == 0) prio = 9;
            else if (id.StartsWith(f, StringComparison.OrdinalIgnoreCase)) prio = 0;
            else if (fDigits.Length > 0 && id.Contains(fDigits)) prio = 1;
            else if (f.Length >= 2 && (title.Contains(f, StringComparison.CurrentCultureIgnoreCase) ||
                                       note.Contains(f, StringComparison.CurrentCultureIgnoreCase))) prio = 2;
            else return;
            // Every non-matching case above has already returned, so only matches reach this line.
            // The template shows Title (the name, or the formatted ID when there is none), IdText and Meta.
            var idText = id.All(char.IsDigit) ? FormatId(id) : id;
            var noName = string.IsNullOrWhiteSpace(title);
            found.Add((new ConnectSuggestion { Id = id, Title = noName ? idText : title, TitleIsId = noName, IdText = idText, Meta = note }, prio, at));
        }

        // تاریخچه: همیشه بر اساس آخرین تماس.
        // مخاطبین: بعد از تاریخچه، بدون زمان.
        foreach (var r in _book.Data.ConnectionHistory.OrderByDescending(r => r.StartedAt))
            Match(r.PeerId ?? "", nameById.TryGetValue(r.PeerId ?? "", out var nm) ? nm : r.PeerName ?? "",
                  r.Direction == "Incoming" ? "اتصالِ ورودی" : "اتصالِ اخیر", r.StartedAt);
        // Contacts get DateTime.MinValue, so they always sort after every history entry.
        foreach (var sc in _book.Data.Contacts)
            Match(sc.Id, sc.Name, "مخاطب", DateTime.MinValue);

        // Time decides first. Prio and title only break ties between entries with the same time,
        // mainly the contacts.
        return found.OrderByDescending(x => x.At).ThenBy(x => x.Prio)
            .ThenBy(x => x.S.Title, StringComparer.CurrentCulture).Take(MaxSuggestions).Select(x => x.S).ToList();
    }

    private void ShowConnectSuggestions(string filter)
    {
        var list = BuildConnectSuggestions(filter);
        ConnectSuggestList.ItemsSource = list;
        // هیچ آیتمی انتخاب نشده — Enter جعبه را عوض نکند؛ فقط با کلیک/جهت‌نما منتخب می‌شود
        ConnectSuggestList.SelectedIndex = -1;
        // An empty list closes the panel instead of showing an empty popup.
        ConnectSuggestPopup.IsOpen = list.Count > 0;
    }

    private void ApplyConnectSuggestion(ConnectSuggestion s)
    {
        // The flag is true only while the text is being set here. finally clears it even if
        // setting the text throws.
        _applyingSuggestion = true;
        try { ConnectBox.Text = s.Id; ConnectBox.CaretIndex = ConnectBox.Text.Length; }
        finally { _applyingSuggestion = false; }
        ConnectSuggestPopup.IsOpen = false;
        ConnectBox.Focus();
    }

    /// <summary>کلید جهت بالا/پایین در جعبه → منتخب در فهرست پیشنهادها (Enter انتخاب می‌کند، Esc می‌بندد).
    /// اگر پنل بسته باشد، پایین آن را با متنِ جعبه باز می‌کند.</summary>
    private void OnConnectBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // The first Down with the panel closed only opens it. From index -1 the next Down
            // selects item 0, and Min stops at the last item.
            case Key.Down:
                if (!ConnectSuggestPopup.IsOpen)
                    ShowConnectSuggestions(ConnectBox.Text.Trim());
                else if (ConnectSuggestList.Items.Count > 0)
                    ConnectSuggestList.SelectedIndex = Math.Min(ConnectSuggestList.SelectedIndex + 1,
                        ConnectSuggestList.Items.Count - 1);
                if (ConnectSuggestList.SelectedItem != null)
                    ConnectSuggestList.ScrollIntoView(ConnectSuggestList.SelectedItem);
                // Handled so the caret in the box does not move.
                e.Handled = true;
                break;
            case Key.Up:
                // Up stops at item 0. It never goes back to "nothing selected".
                if (ConnectSuggestPopup.IsOpen && ConnectSuggestList.SelectedIndex > 0)
                {
                    ConnectSuggestList.SelectedIndex--;
                    ConnectSuggestList.ScrollIntoView(ConnectSuggestList.SelectedItem);
                }
                e.Handled = true;
                break;
            // Enter is not marked handled, so it still reaches later handlers after the panel
            // closes.
            case Key.Enter:
            {
                // Enter همیشه پنل را می‌بندد؛ اگر آیتمی منتخب باشد اول در جعبه گذاشته می‌شود.
                if (ConnectSuggestPopup.IsOpen &&
                    ConnectSuggestList.SelectedItem is ConnectSuggestion s)
                    ApplyConnectSuggestion(s);
                ConnectSuggestPopup.IsOpen = false;
                break;
            }
            case Key.Escape:
                // Escape is consumed only when it actually closes the panel. Otherwise it passes
                // through.
                if (ConnectSuggestPopup.IsOpen) { ConnectSuggestPopup.IsOpen = false; e.Handled = true; }
                break;
        }
    }

    private void OnConnectSuggestionClick(object sender, MouseButtonEventArgs e)
    {
        // Walks from the clicked element up to its ListBoxItem. Clicks on empty space or the
        // scrollbar find no container and do nothing.
        if ((e.OriginalSource as DependencyObject) is { } d
            && ItemsControl.ContainerFromElement(ConnectSuggestList, d) is ListBoxItem lb
            && lb.DataContext is ConnectSuggestion s)
            ApplyConnectSuggestion(s);
    }

    /// <summary>کلیک روی فلش = «پایین بیاور» (مثل مرورگر) — تاریخچه+مخاطبین.</summary>
    private void OnConnectDropDown(object sender, RoutedEventArgs e)
    {
        // کلیکی که همین الان پنل را بسته، دوباره بازش نکند
        if (Environment.TickCount64 - _suggestClosedAt < 250)
            return;
        ConnectBox.Focus();
        ShowConnectSuggestions("");
    }

    /// <summary>زمانِ بسته‌شدنِ پنل را نگه می‌دارد تا کلیکِ فلش آن را فوراً دوباره باز نکند.</summary>
    private void OnConnectSuggestPopupClosed(object sender, EventArgs e)
        => _suggestClosedAt = Environment.TickCount64;

    // ------------------- جابه‌جایی دستی کارت با ماوس -------------------

    /// <summary>شروع تشخیص درگ: موقع فشردن دکمه‌ی چپ نقطه‌ی شروع و مخاطبِ کارت نگه داشته می‌شود.
    /// دابل‌کلیک همچنان «فوری اتصال» است.</summary>
    private void OnContactCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b)
        {
            // Relative to the window root. The move handler must use the same reference for the
            // distance check.
            _dragStart = e.GetPosition(null);
            _dragContact = b.DataContext as ContactVm;
        }
        // Single clicks stop here, leaving the drag armed.
        if (e.ClickCount != 2) return;
        if (sender is Border b2 && (b2.Tag as string) is { } id && !string.IsNullOrWhiteSpace(id))
        {
            _dragContact = null;          // دابل‌کلیک درگ را شروع نکند
            ConnectBox.Text = id;
            ConnectTo(id);
        }
    }

    /// <summary>ادامه‌ی درگ: اگر دکمه هنوز فشرده است و ماوس به اندازه‌ی کافی جابه‌جا شده، شناسه‌ی مخاطب کشیده می‌شود.</summary>
    private void OnContactCardMouseMove(object sender, MouseEventArgs e)
    {
        // Releasing the button cancels an armed drag.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragContact = null; return; }
        if (_dragContact == null) return;

        var p = e.GetPosition(null);
        // The drag starts only once either axis passes the system drag threshold.
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var contact = _dragContact;
        _dragContact = null; // جلوگیری از شروع دوباره‌ی درگ

        try
        {
            var data = new DataObject("PeldeNorContactId", contact.Id);
            // DoDragDrop runs until the drop ends. The "PeldeNorContactId" format must match the
            // group handlers.
            DragDrop.DoDragDrop(sender as DependencyObject,
                data, DragDropEffects.Move);
        }
        catch { /* خطای درگ نباید برنامه را از کار بیندازد */ }
    }

    /// <summary>کشیدن مخاطب روی گروه: فقط داده‌ی مخاطب پذیرفته و گروه برجسته می‌شود.</summary>
    private void OnGroupDragOver(object sender, DragEventArgs e)
    {
        var ok = e.Data.GetDataPresent("PeldeNorContactId");
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        // Only Move is offered, and only for contact data. Anything else shows "no drop".
        if (ok && sender is Border b)
            b.Background = (Brush)FindResource("AccentBrush");
        e.Handled = true;
    }

    private void OnGroupDragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
    }

    private void OnGroupDrop(object sender, DragEventArgs e)
    {
        // The highlight is cleared before any early return.
        if (sender is Border b) b.Background = Brushes.Transparent;
        if (!e.Data.GetDataPresent("PeldeNorContactId")) return;
        var contactId = e.Data.GetData("PeldeNorContactId") as string;
        if (contactId == null) return;
        if (sender is not FrameworkElement target) return;

        // Exact, case-sensitive ID match, unlike the case-insensitive lookups in the suggestions.
        var c = _book.Data.Contacts.FirstOrDefault(x => x.Id == contactId);
        if (c == null) return;

        // The "UNGROUPED" target removes all memberships. A group target only adds, so a contact
        // can sit in several groups.
        if (target.Tag as string == "UNGROUPED")
        {
            c.GroupIds.Clear();                    // بیرون آوردن از همه‌ی گروه‌ها
        }
        else if (target.Tag is GroupVm g && g.Id != null)
        {
            // Dropping on a group the contact is already in adds nothing, but is still saved and
            // rebuilt.
            if (!c.GroupIds.Contains(g.Id)) c.GroupIds.Add(g.Id);
        }
        else return;

        _book.Save();
        RebuildGroups();
        e.Handled = true;
    }

    // ------------------- گروه‌ها -------------------

    /// <summary>زیرگروه جدید: در همان گروهی ساخته می‌شود که روی آن راست‌کلیک شده.</summary>
    private void OnAddSubGroup(object sender, RoutedEventArgs e)
    {
        if (MenuTarget<GroupVm>(sender) is not { } parent || parent.Id == null) return;
        var name = InputDialog.Show(this, "افزودن زیرگروه",
            $"نام زیرگروه (زیرِ «{parent.Name}»):", "");
        if (string.IsNullOrWhiteSpace(name)) return;

        // زیرگروهِ هم‌نام در همین گروه ساخته نشود.
        if (_book.Data.Groups.Any(g => g.ParentId == parent.Id && g.Name == name))
        {
            MessageBox.Show("زیرگروهی با این نام در همین گروه از قبل وجود دارد.");
            return;
        }
        _book.Data.Groups.Add(new SavedGroup { Name = name, ParentId = parent.Id });
        _book.Save();
        RebuildGroups();
    }

    // ===================== کارت‌های کشف‌شده =====================

    /// <summary>دابل‌کلیک روی کارتِ کشف‌شده: شناسه در جعبه گذاشته و اتصال شروع می‌شود.</summary>
    private void OnDiscoveredCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is Border b && (b.Tag as string) is { } id && !string.IsNullOrWhiteSpace(id))
        {
            ConnectBox.Text = id;
            ConnectTo(id);
        }
    }

    // ==== درخواست‌های ورودی — رمز، چالش-پاسخ یا تأییدِ کاربر ====

    /// <summary>بررسیِ درخواستِ اتصالِ ورودی: مسدود، رمزِ معتبر، رمزِ نادرست یا تأییدِ دستی.</summary>
    private void HandleIncomingRequest(RendezvousClient client, ConnectionRequest req)
    {
        AppLog.Log("FLOW", $"میزبان: درخواستِ اتصال از {req.FromDisplayName} رسید (رمز: {(string.IsNullOrEmpty(req.PasswordHash) ? "خالی" : "دارد")}).");
        // Without a security object every request is refused.
        if (_security == null) { client.RespondToConnectionAsync(req.FromConnectionId, false); return; }

        var viewerId = req.FromId ?? "";
        var myId = NormalizePeerId(CurrentMyId);
        lock (_cancelledViewers) _cancelledViewers.Remove(viewerId);   // درخواستِ تازه، لغوِ قبلی را پاک می‌کند

        // Blocked IDs are refused before any password check and get no challenge.
        if (_security.IsBlocked(viewerId, out var blockReason))
        {
            AppLog.Log("SECURITY", $"⛔ درخواستِ {req.FromDisplayName} ({viewerId}) رد شد: {blockReason}");
            client.RespondToConnectionAsync(req.FromConnectionId, false);
            return;
        }

        var hasPassword = !string.IsNullOrEmpty(req.PasswordHash);
        var passwordOk = false;
        string? authSecret = null;
        if (PasswordHasher.TryParseProof(req.PasswordHash, out var nonce, out var proof))
        {
            // ConsumeChallenge runs first, so a nonce counts once. If it was not issued,
            // VerifyProof is not run.
            passwordOk = _security.ConsumeChallenge(viewerId, nonce!)
                         && _security.VerifyProof(nonce!, viewerId, myId, proof!, out authSecret);
        }
        else if (hasPassword)
        {
            // روشِ قدیمی: فقط وقتی پذیرفته می‌شود که مجاز باشد
            passwordOk = _security.IsLegacyHashAcceptable(req.PasswordHash);
            if (!passwordOk && !_security.LegacyAllowedForAll && _security.IsPasswordValid(req.PasswordHash))
                AppLog.Log("SECURITY", "⚠ رمزِ ثابت/بدونِ حضور با روشِ قدیمیِ قابلِ تکرار فرستاده شد و پذیرفته نشد — برنامه‌ی طرفِ مقابل باید به‌روز شود.");
        }

        // The open approval dialog is closed as handled before responding, so its Closed handler
        // sends no second answer.
        if (passwordOk)
        {
            _security.RegisterSuccess(viewerId);
            StoreAuthSecret(viewerId, authSecret);
            AppLog.Log("FLOW", "میزبان: رمز معتبر بود؛ به‌صورت خودکار پذیرفته شد.");
            CloseApprovalFor(req.FromConnectionId);
            client.RespondToConnectionAsync(req.FromConnectionId, true);
            AddPending(req.FromConnectionId, req.FromId ?? "", req.FromDisplayName);
            SetStatus(req.FromDisplayName + " با رمز معتبر متصل شد.", true);
            return;
        }

        // The refusal is sent inside ChallengeThenRespondAsync after the challenge, so the
        // requester still receives a nonce for its retry.
        if (hasPassword)
        {
            AppLog.Log("FLOW", "میزبان: رمزِ ارسالی نادرست بود؛ رد شد.");
            _security.RegisterFailure(viewerId);
            ChallengeThenRespondAsync(client, req, false);
            return;
        }

        // بدونِ رمز: چالش فرستاده می‌شود تا درخواست‌کننده بتواند با رمز دوباره بیاید.
        ChallengeThenRespondAsync(client, req, null);

        // The challenge above was sent with accept null, so no answer has gone out yet; this
        // branch or the last line gives it.
        if (_security.InteractiveApproval)
        {
            // پنجره‌ی تأییدِ همین درخواست از قبل باز است
            if (_openApprovals.TryGetValue(req.FromConnectionId, out var existing))
            {
                try { existing.Activate(); } catch { }
                return;
            }
            var dlg = new ApprovalWindow(req.FromDisplayName, req.FromId, 45);
            // Owner is set only when this window is loaded and visible.
            if (IsLoaded && IsVisible) dlg.Owner = this;
            _openApprovals[req.FromConnectionId] = dlg;
            dlg.Closed += (_, __) =>
            {
                _openApprovals.Remove(req.FromConnectionId);
                if (dlg.HandledExternally) return;   // پاسخ از مسیرِ دیگری داده شده
                AppLog.Log("FLOW", dlg.Approved
                    ? $"میزبان: درخواستِ {req.FromDisplayName} توسطِ کاربر تأیید شد."
                    : $"میزبان: درخواستِ {req.FromDisplayName} رد شد (یا مهلت تمام شد).");
                client.RespondToConnectionAsync(req.FromConnectionId, dlg.Approved);
                if (dlg.Approved)
                {
                    // Manual approval clears any stored password secret for this viewer.
                    StoreAuthSecret(viewerId, null);
                    AddPending(req.FromConnectionId, req.FromId ?? "", req.FromDisplayName);
                }
            };
            dlg.Show();
            return;
        }

        // بدونِ تأییدِ دستی: بعد از ارسالِ چالش رد می‌شود
        _ = RespondAfterChallengeAsync(client, req.FromConnectionId);
    }

    private void StoreAuthSecret(string viewerId, string? hash)
    {
        lock (_authSecrets)
        {
            // Null removes the entry. Otherwise the hash is stamped in UTC for the age check
            // below.
            if (hash == null) _authSecrets.Remove(viewerId);
            else _authSecrets[viewerId] = (hash, DateTime.UtcNow);
        }
    }

    private string? AuthSecretForToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_authSecrets)
        {
            if (!_tokenViewer.TryGetValue(token, out var viewerId)) return null;
            if (!_authSecrets.TryGetValue(viewerId, out var e)) return null;
            // Example: a secret stored 9 minutes ago is returned; one stored 11 minutes ago gives
            // null.
            return DateTime.UtcNow - e.At <= TimeSpan.FromMinutes(10) ? e.Hash : null;
        }
    }

    private string? ViewerSecretFor(string? peerId)
    {
        lock (_viewerAuthSecrets)
            return _viewerAuthSecrets.TryGetValue(NormalizePeerId(peerId), out var h) ? h : null;
    }

    /// <summary>
    /// Keeps letters and digits only, e.g. "123 456-789" becomes "123456789". Case is kept.
    /// </summary>
    private static string NormalizePeerId(string? id)
        => new((id ?? "").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>در صورتِ پشتیبانیِ سرور چالش می‌فرستد و در صورتِ نیاز سپس پاسخ (پذیرش/رد) را.</summary>
    private Task ChallengeThenRespondAsync(RendezvousClient client, ConnectionRequest req, bool? accept)
    {
        // Runs on the thread pool. Callers here do not await it.
        var t = Task.Run(async () =>
        {
            if (_serverSupportsChallenge && _security != null)
            {
                var nonce = _security.IssueChallenge(req.FromId ?? "");
                try { await client.SendAuthChallengeAsync(req.FromConnectionId, nonce); }
                catch (HubException ex) when (ex.Message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    // سرورِ قدیمی چالش را نمی‌شناسد: روشِ قدیمی موقتاً مجاز می‌شود
                    _serverSupportsChallenge = false;
                    _security.LegacyAllowedForAll = true;
                    AppLog.Log("SECURITY", "⚠ سرورِ اصلی چالش-پاسخ را پشتیبانی نمی‌کند (نسخه‌ی قدیمی) — روشِ قدیمیِ قابلِ تکرار موقتاً مجاز شد. سرورِ اصلی را به‌روز کنید. " + ex.Message);
                }
                catch { }
            }
            // The answer is sent only after the challenge attempt, so the nonce reaches the
            // requester first.
            if (accept.HasValue) await client.RespondToConnectionAsync(req.FromConnectionId, accept.Value);
        });
        // Only the most recent challenge task is tracked.
        _lastChallengeTask = t;   // مسیرِ ردّ بعد از این تسک پاسخ می‌دهد
        return t;
    }

    /// <summary>پس از پایانِ ارسالِ آخرین چالش، درخواست را رد می‌کند.</summary>
    private async Task RespondAfterChallengeAsync(RendezvousClient client, string requesterConnectionId)
    {
        // A failed or faulted challenge does not stop the refusal.
        try { if (_lastChallengeTask != null) await _lastChallengeTask; } catch { }
        try { await client.RespondToConnectionAsync(requesterConnectionId, false); }
        catch { }
    }

    /// <summary>فیلدِ رمز برای درخواستِ اتصال: اگر چالشِ میزبان رسیده باشد اثبات، وگرنه هشِ قدیمی.</summary>
    private async Task<string> BuildPasswordFieldAsync(string target, string password)
    {
        var key = NormalizePeerId(target);
        string? nonce = null;
        // حداکثر حدودِ دو ثانیه منتظرِ چالشِ میزبان می‌ماند
        for (var i = 0; i < 20 && nonce == null; i++)
        {
            lock (_authChallenges)
                if (_authChallenges.TryGetValue(key, out var n)) { nonce = n; _authChallenges.Remove(key); }
            if (nonce == null) await Task.Delay(100);
        }
        var hash = PasswordHasher.Hash(password);
        // The plain hash is kept for this target on both paths.
        lock (_viewerAuthSecrets) _viewerAuthSecrets[key] = hash;
        if (nonce == null)
        {
            // میزبانِ قدیمی — روشِ قدیمی.
            AppLog.Log("SECURITY", "میزبان چالش نفرستاد (نسخه‌ی قدیمی) — رمز به روشِ قدیمی فرستاده شد.");
            return hash;
        }
        // The proof binds hash, nonce, our ID and the target ID. The host checks it with its own
        // ID as the target.
        return PasswordHasher.FormatProof(nonce, PasswordHasher.ComputeProof(hash, nonce, CurrentMyId, key));
    }

    /// <summary>تغییرِ حالتِ تستِ «فقط رله» — ذخیره در تنظیمات و نمایشِ وضعیت.</summary>
    private void OnForceRelayChanged(object sender, RoutedEventArgs e)
    {
        if (_forceRelayUiUpdating || _book == null) return;
        var on = ForceRelayCheck.IsChecked == true;
        _book.Data.ForceRelay = on;
        _book.Save();
        AppLog.Log("RELAY", on
            ? "🧪 حالتِ تست «فقط رله» روشن شد — اتصال‌های بعدی فقط از طریقِ رله."
            : "حالتِ تست «فقط رله» خاموش شد — مسیرِ عادی (LAN/P2P، رله فقط در صورتِ نیاز).");
        SetStatus(on ? "🧪 حالتِ تست: اتصال فقط از طریقِ رله." : "حالتِ عادیِ اتصال.", _client?.IsConnected == true);
    }


    private void CloseApprovalFor(string fromConnectionId)
    {
        if (_openApprovals.TryGetValue(fromConnectionId, out var dlg))
        {
            // HandledExternally is set before Close so the Closed handler skips its answer.
            // Exceptions from an already-closed dialog are ignored.
            try { dlg.HandledExternally = true; dlg.Close(); } catch { }
            _openApprovals.Remove(fromConnectionId);
        }
    }

    /// <summary>کارتِ انتظار برای درخواستِ پذیرفته‌شده تا جلسه برقرار شود.</summary>
    private void AddPending(string connectionId, string peerId, string viewerName)
    {
        // At most one card per connection ID.
        foreach (var x in _pending)
            if (x.ConnectionId == connectionId) return; // کارتِ تکراری نه

        _pending.Add(new PendingConnectionVm
        {
            ConnectionId = connectionId,
            PeerId = peerId,
            ViewerName = string.IsNullOrWhiteSpace(viewerName) ? "کاربرِ ناشناس" : viewerName
        });
        NoConnectedText.Visibility = Visibility.Collapsed;
        StartPendingCleanup();
    }

    /// <summary>کارت‌های انتظار را بر اساسِ حضورِ آنلاین و جلسه‌های برقرارشده پاک می‌کند.</summary>
    private void PrunePendingByPresence(IReadOnlyList<PeerInfo> peers)
    {
        if (_pending.Count == 0) return;
        var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in peers)
            if (p.IsOnline) online.Add(p.Id);
        var now = DateTime.UtcNow;

        // Walks backwards so RemoveAt does not skip the next card.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            var item = _pending[i];
            if (string.IsNullOrEmpty(item.ConnectionId)) continue;
            var name = item.ViewerName;
            // جلسه برقرار شده: کارت دیگر لازم نیست
            bool connected = false;
            // A card is matched to an established session by viewer name only, case-insensitive.
            foreach (var s in _connected)
                if (string.Equals(s.ViewerName, name, StringComparison.OrdinalIgnoreCase)) { connected = true; break; }
            if (connected) { _pending.RemoveAt(i); _pendingLastSeen.Remove(item.ConnectionId); continue; }

            // First seen online stamps the time. Still online more than 60 s later without a
            // session, the card is dropped.
            if (online.Contains(item.PeerId))
            {
                if (!_pendingLastSeen.TryGetValue(item.ConnectionId, out var seen))
                    _pendingLastSeen[item.ConnectionId] = now;
                else if ((now - seen).TotalSeconds > 60)
                {   // بیش از یک دقیقه بدونِ برقراریِ جلسه
                    _pending.RemoveAt(i); _pendingLastSeen.Remove(item.ConnectionId);
                    AppLog.Log("FLOW", $"کارتِ انتظارِ «{name}» پاک شد — جلسه برقرار نشد.");
                }
            }
            else if (_pendingLastSeen.TryGetValue(item.ConnectionId, out var seenAt))
            {
                // Offline, but stamped less than 2 s ago: kept for now. A card found offline with
                // no stamp first gets one, which gives it this grace.
                if ((now - seenAt).TotalSeconds < 2.0) continue;
                _pending.RemoveAt(i);
                _pendingLastSeen.Remove(item.ConnectionId);
                AppLog.Log("FLOW", $"کارتِ انتظارِ «{name}» پاک شد — درخواست‌کننده آفلاین شد.");
                SetStatus($"درخواستِ «{name}» لغو شد.", _client?.IsConnected == true);
            }
            else
                _pendingLastSeen[item.ConnectionId] = now;
        }
        // With no cards left, the cleanup timer stops.
        if (_pending.Count == 0)
        {
            StopPendingCleanup();
            if (_connected.Count == 0) NoConnectedText.Visibility = Visibility.Visible;
        }
    }

    private void StopPendingCleanup()
    {
        try { _pendingTimer?.Stop(); } catch { }
        _pendingTimer = null;
    }

    private void RemovePending(string connectionId)
    {
        for (int i = _pending.Count - 1; i >= 0; i--)
            if (_pending[i].ConnectionId == connectionId) _pending.RemoveAt(i);
        if (_connected.Count == 0 && _pending.Count == 0)
            NoConnectedText.Visibility = Visibility.Visible;
    }

    /// <summary>کارتِ انتظارِ بیننده را پاک می‌کند؛ اگر نامی داده نشده یا پیدا نشد، اولین کارت.
    /// <paramref name="viewerName"/> نامِ بیننده.</summary>
    private void ClearPendingFor(string? viewerName)
    {
        if (_pending.Count == 0) return;
        if (!string.IsNullOrWhiteSpace(viewerName))
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (string.Equals(_pending[i].ViewerName, viewerName, StringComparison.OrdinalIgnoreCase))
                {
                    _pending.RemoveAt(i);
                    if (_connected.Count == 0 && _pending.Count == 0)
                        NoConnectedText.Visibility = Visibility.Visible;
                    return;
                }
        }
        // No name, or no card with that name: the first card is removed instead. Only one card is
        // removed per call.
        _pending.RemoveAt(0);
        if (_connected.Count == 0 && _pending.Count == 0)
            NoConnectedText.Visibility = Visibility.Visible;
    }

    /// <summary>اتصال برقرار نشد: همه‌ی کارت‌های انتظار پاک می‌شوند.</summary>
    private void FailPending(string reason)
    {
        if (_pending.Count == 0) return;
        AppLog.Log("FLOW", $"اتصال برقرار نشد ({reason}) — کارتِ انتظار پاک شد.");
        _pending.Clear();
        if (_connected.Count == 0) NoConnectedText.Visibility = Visibility.Visible;
        SetStatus("اتصال برقرار نشد: " + reason, _client?.IsConnected == true);
    }
}
