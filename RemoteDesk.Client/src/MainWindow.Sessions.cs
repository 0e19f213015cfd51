/*
 * Tracks the main window's remote sessions as they open and close, and handles the dialogs and
 * contact actions tied to them. When an incoming or outgoing session ends, the code updates the
 * connected rows, writes the session's duration into its matching history record, saves the book,
 * and reports activity. History records are found again by their exact start time, so the
 * StartedAt value logged when a session opens must be the same one used when it closes.
 * CreateActiveSessionsChangedHandler returns a closure that keeps the previous session ids and
 * start times between calls, so it must be created once and reused for its diffing to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Called when a UDP or relay host session ends. The caller's predicate picks the history
    /// record. Duration is truncated to whole seconds, so a session lasting 125.9 seconds is stored
    /// as 125.
    /// </summary>
    private void OnUdpHostSessionEnded(HostSession session, DateTime sessionStart, string? viewerName, string? machineName,
        string peerKey, bool isRelay, Func<ConnectionRecord, bool> isSessionRecord)
    {
        _udpHostSessions.Remove(session.Id);
        var active = _connected.FirstOrDefault(x => x.SessionId == session.Id);
        if (active != null)
            _connected.Remove(active);
        // Unlike the listener handler, this check ignores pending requests and looks only at
        // connected rows.
        NoConnectedText.Visibility = _connected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RotateAccessPassword();
        UpdateLoopGuard();

        var duration = (int)(DateTime.Now - sessionStart).TotalSeconds;
        // Only the first record the predicate accepts is updated. If none matches, history is left
        // alone, but the activity below is still pushed.
        var record = _book.Data.ConnectionHistory.FirstOrDefault(isSessionRecord);
        if (record != null)
        {
            record.DurationSeconds = duration;
            _book.Save();
            RefreshHistoryList();
        }

        // A viewer "v1" on machine "PC" gives "v1@PC". With no viewer name the result is the
        // machine name, or an empty string when that is null too.
        var display = !string.IsNullOrEmpty(viewerName)
            ? viewerName + "@" + machineName
            : machineName ?? "";
        PushActivityIfLoggedIn(peerKey, display, "Incoming", isRelay ? "Relay" : "P2P", duration);
    }

    private void ConnectToContact(string contactId)
    {
        // The box is filled first, so it shows the contact's id even though ConnectTo receives the
        // id directly.
        ConnectBox.Text = contactId;
        ConnectTo(contactId);
    }

    private void EditContactFromMenu(object sender)
    {
        // Reuses the click handler with fresh event args, passing the menu's sender through
        // unchanged.
        OnEditContactName(sender, new RoutedEventArgs());
    }

    private void DeleteContactFromMenu(object sender)
    {
        OnDeleteContact(sender, new RoutedEventArgs());
    }

    private void ClearContactGroups(ContactVm contact)
    {
        // Only a contact that is already saved is changed; an unsaved contact leads to no save and
        // no rebuild.
        var saved = _book.Data.Contacts.FirstOrDefault(x => x.Id == contact.Id);
        if (saved != null)
        {
            saved.GroupIds.Clear();
            _book.Save();
            RebuildGroups();
        }
    }

    private void ToggleContactGroup(ContactVm contact, string groupId)
    {
        // A contact missing from the book is created with its id and name so the group can be
        // recorded. It stays saved even if a second toggle removes the group again.
        var saved = _book.Data.Contacts.FirstOrDefault(x => x.Id == contact.Id);
        if (saved == null)
        {
            saved = new SavedContact { Id = contact.Id, Name = contact.Name };
            _book.Data.Contacts.Add(saved);
        }
        if (saved.GroupIds.Contains(groupId))
            saved.GroupIds.Remove(groupId);
        else
            saved.GroupIds.Add(groupId);
        _book.Save();
        RebuildGroups();
    }

    private async Task RefreshLocalIpsAfterDelayAsync(CancellationToken token)
    {
        try
        {
            // Waits 1.5 seconds. Cancelling during the wait ends the method with no refresh, but
            // the token is not checked after the wait.
            await Task.Delay(1500, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Errors from refreshing are swallowed, so the display update below still runs.
            _discovery?.RefreshLocalIps();
        }
        catch
        {
        }

        await Dispatcher.BeginInvoke(new Action(() => RefreshLocalIpDisplay(true)));
    }

    private static bool ConfirmUnencryptedConnection(string reason)
    {
        // Returns true only when Yes is chosen. No is the default button, and DefaultDesktopOnly
        // shows the box on the default desktop instead of owning it to this window.
        return MessageBox.Show(
            "⚠ اتصالِ امن (رمزنگاری\u200Cشده) با سیستمِ مقابل ممکن نشد.\n\nعلت: " + reason +
            "\n\nاگر ادامه دهید، تصویر، کلیدهای تایپ\u200Cشده (حتی رمزها)، کلیپ\u200Cبورد و فایل\u200Cها بدونِ رمزنگاری روی شبکه منتقل می\u200Cشوند و قابلِ شنودند.\n\nفقط اگر مطمئنید طرفِ مقابل سیستمِ قدیمیِ شناخته\u200Cشده است «بله» را بزنید. بدونِ رمزنگاری ادامه می\u200Cدهید؟",
            "PeldeNor — هشدارِ امنیتی",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No,
            MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes;
    }

    private Action<IReadOnlyList<ActiveSessionInfo>> CreateActiveSessionsChangedHandler()
    {
        // These two collections are captured by the closure and persist across every invocation of
        // the returned handler.
        var previousSessionIds = new HashSet<string>();
        var sessionStartTimes = new Dictionary<string, DateTime>();

        // Invoke runs synchronously on the UI thread, so the caller waits until all list and
        // history changes are done.
        return list => Dispatcher.Invoke(() =>
        {
            var before = _connected.Count;
            _connected.Clear();
            foreach (var info in list)
                _connected.Add(info);
            // UDP/relay host sessions are not the listener's; their rows stay.
            foreach (var h in _udpHostSessions.Values) _connected.Add(h.Info);
            if (list.Count > 0) ClientGuard.ResetLockdown(); // اتصال موفق ⇒ شمارنده صفر
            RefreshRecentTilesOnlineStatus();                // چراغِ آنلاینِ کارت‌ها به‌روز شود

            // Net growth across all rows. For example, going from 2 rows to 3 clears one pending
            // entry; a shrinking count gives a negative value, so the loop does not run.
            var added = _connected.Count - before;
            for (var i = 0; i < added; i++)
                ClearPendingFor(null);

            // Here the placeholder also stays hidden while requests are pending.
            NoConnectedText.Visibility = _connected.Count == 0 && _pending.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (_connected.Count < before)
                RotateAccessPassword();
            if (_connected.Count > before)
                BringSelfToFront();

            // Only listener sessions are diffed; UDP rows are left out of the id sets.
            var currentIds = list.Select(s => s.SessionId).ToHashSet();

            foreach (var info in list.Where(x => !previousSessionIds.Contains(x.SessionId)))
            {
                // A reverse window is attached only when the listener still holds the session.
                if (_listener.TryGetSession(info.SessionId) is { } hostSession) AttachReverseWindow(hostSession, info.ViewerName);
                // This stored time also becomes StartedAt, which is how the record is found again
                // when the session ends.
                sessionStartTimes[info.SessionId] = DateTime.Now;
                LogConnection(new ConnectionRecord
                {
                    PeerId = info.RemoteEndpoint ?? "?",
                    PeerName = !string.IsNullOrEmpty(info.ViewerName)
                        ? info.ViewerName + "@" + info.MachineName
                        : info.MachineName ?? "",
                    Direction = "Incoming",
                    StartedAt = sessionStartTimes[info.SessionId],
                    ConnectionType = "Direct"
                });
            }

            foreach (var id in previousSessionIds.Where(id => !currentIds.Contains(id)))
            {
                // An id with no stored start time is skipped, so no duration is written for it.
                if (sessionStartTimes.TryGetValue(id, out var started))
                {
                    var seconds = (int)(DateTime.Now - started).TotalSeconds;
                    // The record is matched by its start time, the one logged when the session appeared.
                    var record = _book.Data.ConnectionHistory.FirstOrDefault(r => r.Direction == "Incoming" && r.StartedAt == started);
                    if (record != null)
                    {
                        record.DurationSeconds = seconds;
                        _book.Save();
                        RefreshHistoryList();
                    }
                    sessionStartTimes.Remove(id);
                }
            }

            // The current ids become the baseline for the next call's added and removed diff.
            previousSessionIds = currentIds;
        });
    }

    private void OnOutgoingSessionClosed(SessionGrant grant, string transport, DateTime started)
    {
        RefreshPeerCards();
        var seconds = (int)(DateTime.Now - started).TotalSeconds;
        // The report (and the account activity) is sent even when no local history record matches.
        PushActivityIfLoggedIn(grant.PeerId, ResolvePeerName(grant.PeerId), "Outgoing", transport, seconds);
        // Matches on both peer id and exact start time. Only the first match is updated.
        var record = _book.Data.ConnectionHistory.FirstOrDefault(r => r.PeerId == grant.PeerId && r.StartedAt == started);
        if (record != null)
        {
            record.DurationSeconds = seconds;
            _book.Save();
            RefreshAllHistoryViews();
        }
    }

    /// <summary>
    /// async void, so callers cannot await it. Only the server request is inside the try.
    /// </summary>
    private async void SubmitConnectPassword()
    {
        var password = ConnectPasswordBox?.Password ?? "";
        var target = _pendingConnectTarget;

        // Direct IP first: it needs no server, and an empty password asks the host for approval.
        if (_pendingIpPort > 0 && !string.IsNullOrWhiteSpace(target))
        {
            var port = _pendingIpPort;
            // The port is cleared so a later submission does not take the direct-IP path again.
            _pendingIpPort = 0;
            if (ConnectPasswordError is not null)
                ConnectPasswordError.Visibility = Visibility.Collapsed;
            ShowConnectPasswordPanel(false);
            UpdateConnectStep(string.IsNullOrEmpty(password) ? "در انتظارِ تأییدِ میزبان ..." : "در حالِ اتصال ...");
            // The password is kept for saving only when the checkbox is ticked; otherwise it is
            // set to null.
            _pendingSavePassword = SavePasswordCheck?.IsChecked == true ? password : null;
            ContinueDirectIp(target, port, password);
            return;
        }

        if (password.Length == 0)
        {
            if (ConnectPasswordError is not null)
            {
                ConnectPasswordError.Text = "رمز را وارد کنید.";
                ConnectPasswordError.Visibility = Visibility.Visible;
            }
            return;
        }

        // Returns without any message if there is no target or the server client is not connected.
        if (string.IsNullOrWhiteSpace(target) || _client == null || !_client.IsConnected)
            return;

        try
        {
            if (ConnectPasswordError is not null)
                ConnectPasswordError.Visibility = Visibility.Collapsed;
            SetPasswordButtonBusy(true);
            UpdateConnectStep("در حال بررسیِ رمز ...");
            AppLog.Log("FLOW", "ارسالِ رمز برای " + target);
            _pendingSavePassword = SavePasswordCheck?.IsChecked == true ? password : null;

            var field = await BuildPasswordFieldAsync(target, password);
            // Records whether the built field carries anything; an empty field counts as no
            // password.
            _lastRequestHadPassword = !string.IsNullOrEmpty(field);
            await _client.RequestConnectionAsync(target, field);
            // The timeout starts only after the request has been sent without throwing.
            StartPasswordTimeout();
        }
        catch (Exception ex)
        {
            // On failure the button leaves its busy state, the error text is shown, and no timeout
            // is started.
            SetPasswordButtonBusy(false);
            if (ConnectPasswordError is not null)
            {
                ConnectPasswordError.Text = "خطا: " + ex.Message;
                ConnectPasswordError.Visibility = Visibility.Visible;
            }
        }
    }
}
