/*
 * Builds the main window's two report views and the input handlers around them. The first is a
 * per-peer connection summary grouped from _book.Data.ConnectionHistory. The second is an event
 * list read from EventLogService, with search, a type filter, stat counters and CSV export. The
 * search handlers lowercase and trim the query into _connReportSearch or _reportSearch before
 * calling the matching refresh method, which then compares it against lowercased fields. Both
 * views refill a shared collection (_connReportTiles, _eventRows) and bind it to its list only the
 * first time. Tile, row and context-menu handlers pass a peer id into ConnectBox and ConnectTo, or
 * change contacts and history and then redraw the dependent views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the connection report tiles, day groups, empty-state text and the four stat badges
    /// from the whole connection history; any exception is logged under HISTORY and leaves the UI
    /// as it was at that point.
    /// </summary>
    private void RefreshConnReportTiles()
    {
        try
        {
            // One tile per distinct PeerId, aggregating across all connection records.
            var grouped = new Dictionary<string, (ConnectionRecord latest, int count)>();
            // The record stored when a PeerId is first met is kept as that peer's tile record;
            // later records only raise the count, so three records for one peer give (first
            // record, 3).
            foreach (var r in _book.Data.ConnectionHistory)
            {
                // Records with no PeerId are skipped here, so they get no tile and do not count
                // toward the unique or online badges.
                if (string.IsNullOrEmpty(r.PeerId)) continue;
                if (grouped.TryGetValue(r.PeerId, out var existing))
                    grouped[r.PeerId] = (existing.latest, existing.count + 1);
                else
                    grouped[r.PeerId] = (r, 1);
            }

            IEnumerable<KeyValuePair<string, (ConnectionRecord latest, int count)>> list = grouped;

            // Search filter
            if (!string.IsNullOrEmpty(_connReportSearch))
            {
                // The query was already trimmed and lowercased by OnConnReportSearchChanged, so
                // only the record side is lowercased here; a missing PeerName matches as an empty
                // string.
                var q = _connReportSearch;
                list = list.Where(kv =>
                    kv.Key.ToLowerInvariant().Contains(q) ||
                    (kv.Value.latest.PeerName ?? "").ToLowerInvariant().Contains(q));
            }

            // Most recent first
            var sorted = list.OrderByDescending(kv => kv.Value.latest.StartedAt).ToList();

            // The tiles are cleared and refilled rather than replaced, so the collection bound
            // below keeps the same instance across refreshes.
            _connReportTiles.Clear();
            foreach (var kv in sorted)
            {
                var r = kv.Value.latest;
                // Any Direction other than exactly "Incoming" gets the outgoing arrow and label on
                // the tile.
                var isOnline = IsPeerOnline(r.PeerId);
                // A name that is empty or just repeats the id is replaced by FriendlyPeerLabel.
                var displayName = string.IsNullOrEmpty(r.PeerName) || r.PeerName == r.PeerId
                    ? FriendlyPeerLabel(r.PeerId)
                    : r.PeerName;

                _connReportTiles.Add(new ConnReportTileVm
                {
                    PeerId = r.PeerId,
                    Name = displayName,
                    DirectionIcon = r.Direction == "Incoming" ? "⬇" : "⬆",
                    DirectionText = r.Direction == "Incoming" ? "از:" : "به:",
                    LastSeenLabel = FormatLastSeen(r.StartedAt, kv.Value.count),
                    Thumbnail = ThumbnailStore.Load(r.PeerId),
                    IsOnline = isOnline
                });
            }

            // Bind once if not already
            if (ConnReportsList.ItemsSource == null)
                ConnReportsList.ItemsSource = _connReportTiles;

            // Runs after the tiles are rebuilt; the empty-text check just below reads _dayGroups
            // when _reportByDay is set, otherwise the tile count.
            RefreshDayGroups();

            // Show/hide empty text
            NoConnReportsText.Visibility = (_reportByDay ? _dayGroups.Count : _connReportTiles.Count) == 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Update stat badges
            var uniquePeers = grouped.Count;
            // The badges use the unfiltered grouping, so the search box changes the tiles but not
            // these numbers.
            var onlineCount = grouped.Values.Count(v => IsPeerOnline(v.latest.PeerId));
            // These totals count every history record, including ones with no PeerId, and match
            // Direction exactly; a value that is neither string is counted in neither total.
            var totalOutgoing = _book.Data.ConnectionHistory.Count(r => r.Direction == "Outgoing");
            var totalIncoming = _book.Data.ConnectionHistory.Count(r => r.Direction == "Incoming");

            ConnStatUnique.Text = uniquePeers.ToString();
            ConnStatOnline.Text = onlineCount.ToString();
            ConnStatOutgoing.Text = totalOutgoing.ToString();
            ConnStatIncoming.Text = totalIncoming.ToString();
        }
        catch (Exception ex) { AppLog.Log("HISTORY", "خطا در به‌روزرسانیِ گزارش‌ها: " + ex.Message); }
    }

    /// <summary>
    /// Produces a Persian relative-time label with truncated units. For example, 90 minutes ago
    /// gives TotalHours 1.5, shown as 1 hour. Anything 30 days or older shows the date instead. A
    /// future time gives a negative span and falls into the "moments ago" case.
    /// </summary>
    private static string FormatLastSeen(DateTime lastConnect, int totalConnections)
    {
        var ago = DateTime.Now - lastConnect;
        string agoText;
        if (ago.TotalMinutes < 1) agoText = "چند لحظه پیش";
        else if (ago.TotalMinutes < 60) agoText = $"{(int)ago.TotalMinutes} دقیقه پیش";
        else if (ago.TotalHours < 24) agoText = $"{(int)ago.TotalHours} ساعت پیش";
        else if (ago.TotalDays < 30) agoText = $"{(int)ago.TotalDays} روز پیش";
        else agoText = lastConnect.ToString("yyyy-MM-dd");

        // A single connection shows only the time; a count of 5 appends a bullet separator and "5
        // اتصال".
        if (totalConnections <= 1) return agoText;
        return $"{agoText}  •  {totalConnections} اتصال";
    }

    /// <summary>
    /// Only a double click (ClickCount 2) connects, and it uses FriendlyPeerLabel of the tile's Tag
    /// rather than the raw id, both in the box and for ConnectTo.
    /// </summary>
    private void OnConnReportTileClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        if (sender is Border tile && tile.Tag is string peerId && !string.IsNullOrWhiteSpace(peerId))
        {
            var friendly = FriendlyPeerLabel(peerId);
            ConnectBox.Text = friendly;
            ConnectTo(friendly);
        }
    }

    private void OnConnReportSearchChanged(object sender, TextChangedEventArgs e)
    {
        _connReportSearch = ConnReportSearchBox.Text.Trim().ToLowerInvariant();
        RefreshConnReportTiles();
    }

    /// <summary>
    /// Returns false for any id containing ':' or '.' without a lookup. Otherwise it returns true
    /// if a discovered peer has that id, or if the contact view model for it reports IsOnline. A
    /// null id throws inside the try and is reported offline.
    /// </summary>
    private bool IsPeerOnline(string peerId)
    {
        try
        {
            if (peerId.Contains(':') || peerId.Contains('.')) return false;
            if (_discovered.Any(p => p.Id == peerId)) return true;
            return _contactVms.TryGetValue(peerId, out var c) && c.IsOnline;
        }
        catch { return false; }
    }

    /// <summary>
    /// Unlike the report tile, a recent tile connects with its raw Tag id, again on double click
    /// only.
    /// </summary>
    private void OnRecentTileClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        if (sender is Border tile && tile.Tag is string id && !string.IsNullOrWhiteSpace(id))
        {
            ConnectBox.Text = id;
            ConnectTo(id);
        }
    }

    // ===== Context-menu command handlers (اتصال / کپی / ذخیره / حذف) =====

    private static string? GetMenuTag(object sender)
        => (sender as MenuItem)?.Tag as string;

    /// <summary>
    /// GetMenuTag yields null when the sender is not a MenuItem or its Tag is not a string, and
    /// then nothing happens.
    /// </summary>
    private void OnRecentMenuConnect(object sender, RoutedEventArgs e)
    {
        if (GetMenuTag(sender) is { } id && !string.IsNullOrWhiteSpace(id))
        {
            ConnectBox.Text = id;
            ConnectTo(id);
        }
    }

    private void OnRecentMenuCopy(object sender, RoutedEventArgs e)
    {
        if (GetMenuTag(sender) is { } id && !string.IsNullOrWhiteSpace(id))
        {
            // The status line keeps the current connection flag, which reads false while _client
            // is null.
            TrySetClipboardText(id);
            SetStatus("کپی شد: " + id, _client?.IsConnected ?? false);
        }
    }

    /// <summary>Saves a peer ID (from a recent tile or a report row) as a contact.</summary>
    private void OnRecentMenuSave(object sender, RoutedEventArgs e)
    {
        // Contacts are matched by exact Id; a duplicate only shows an information box, and nothing
        // is added.
        if (GetMenuTag(sender) is not { } id || string.IsNullOrWhiteSpace(id)) return;

        if (_book.Data.Contacts.Any(c => c.Id == id))
        {
            MessageBox.Show(this, "این طرف از قبل در مخاطبین ذخیره شده است:\n" + id,
                "مخاطب موجود", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Suggest the peer's known display name as the default
        var suggested = _book.Data.ConnectionHistory.FirstOrDefault(r => r.PeerId == id)?.PeerName ?? id;

        var name = InputDialog.Show(this, "ذخیره در مخاطبین", "نام برای این مخاطب:\n" + id, suggested);
        // A blank or cancelled name aborts before anything is saved.
        if (string.IsNullOrWhiteSpace(name)) return;

        // The contact is persisted with _book.Save before RebuildGroups redraws the contact groups
        // from the book.
        _book.Data.Contacts.Add(new SavedContact { Id = id, Name = name });
        _book.Save();
        RebuildGroups();
        SetStatus($"مخاطب «{name}» ذخیره شد.", _client?.IsConnected ?? false);
    }

    private void OnRecentMenuRemove(object sender, RoutedEventArgs e)
    {
        if (GetMenuTag(sender) is not { } id || string.IsNullOrWhiteSpace(id)) return;

        if (MessageBox.Show(this, "همه\u200Cی رکوردهای مربوط به این طرف از تاریخچه حذف شود؟\n" + id,
                "حذف از تاریخچه", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Every history record for the peer is removed, not just one; then the history list,
        // recent tiles and report tiles are all redrawn from the saved book.
        _book.Data.ConnectionHistory.RemoveAll(rec => rec.PeerId == id);
        _book.Save();
        RefreshHistoryList();
        RefreshRecentTiles();
        RefreshConnReportTiles();
    }

    /// <summary>
    /// Rebuilds the event rows from the full log. It applies the search and type filters, sorts
    /// newest first and shows at most 1000 rows. The stat counters below ignore both filters.
    /// Errors are logged under REPORTS.
    /// </summary>
    private void RefreshReports()
    {
        try
        {
            var all = EventLogService.Instance.GetAll();
            IEnumerable<SessionEvent> filtered = all;

            // Search filter
            if (!string.IsNullOrEmpty(_reportSearch))
            {
                var q = _reportSearch;
                filtered = filtered.Where(ev =>
                    (ev.PeerId ?? "").ToLowerInvariant().Contains(q) ||
                    (ev.PeerName ?? "").ToLowerInvariant().Contains(q) ||
                    (ev.EventType ?? "").ToLowerInvariant().Contains(q));
            }

            // Type filter
            if (!string.IsNullOrEmpty(_reportTypeFilter))
            {
                switch (_reportTypeFilter)
                {
                    // The Session filter also lets AppStart through, while the Sessions stat below
                    // counts only types starting with "Session". A filter value not listed here
                    // leaves the events unfiltered.
                    case "Session": filtered = filtered.Where(ev => ev.EventType.StartsWith("Session") || ev.EventType == "AppStart"); break;
                    case "File": filtered = filtered.Where(ev => ev.EventType.StartsWith("File")); break;
                    case "Chat": filtered = filtered.Where(ev => ev.EventType.StartsWith("Chat")); break;
                    case "Media": filtered = filtered.Where(ev => ev.EventType == "Screenshot" || ev.EventType.StartsWith("Recording")); break;
                }
            }

            var sorted = filtered.OrderByDescending(ev => ev.Timestamp).ToList();

            _eventRows.Clear();
            // Only the row list is capped; the stats and the CSV export still cover every event.
            foreach (var ev in sorted.Take(1000))   // cap at 1000 for performance
            {
                _eventRows.Add(new EventRowVm
                {
                    Id = ev.Id,
                    TimeLabel = ev.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                    Icon = GetEventIcon(ev.EventType),
                    TypeLabel = GetEventLabel(ev.EventType),
                    DirectionIcon = ev.Direction == "Outgoing" ? "⬆" : ev.Direction == "Incoming" ? "⬇" : "•",
                    PeerId = ev.PeerId,
                    PeerLabel = string.IsNullOrEmpty(ev.PeerName) || ev.PeerName == ev.PeerId
                        ? ev.PeerId
                        : $"{ev.PeerName}  ({ev.PeerId})",
                    DetailsLabel = FormatDetails(ev.Details),
                    EventType = ev.EventType
                });
            }

            if (EventsList.ItemsSource == null)
                EventsList.ItemsSource = _eventRows;

            // Stats bar
            StatTotalEvents.Text = all.Count.ToString();
            StatSessions.Text = all.Count(ev => ev.EventType.StartsWith("Session")).ToString();
            StatFiles.Text = all.Count(ev => ev.EventType.StartsWith("File")).ToString();
            StatChats.Text = all.Count(ev => ev.EventType.StartsWith("Chat")).ToString();
            StatMedia.Text = all.Count(ev => ev.EventType == "Screenshot" || ev.EventType.StartsWith("Recording")).ToString();
        }
        catch (Exception ex)
        {
            AppLog.Log("REPORTS", "خطا در بازخوانیِ گزارش\u200Cها: " + ex.Message);
        }
    }

    private static string GetEventIcon(string type) => type switch
    {
        "AppStart" => "🚀",
        "SessionStart" => "🔵",
        "SessionEnd" => "⚫",
        "FileSent" => "📤",
        "FileReceived" => "📥",
        "ChatSent" => "💬",
        "ChatReceived" => "💭",
        "Screenshot" => "📸",
        "RecordingStarted" => "🎥",
        "RecordingStopped" => "⏹",
        "CtrlAltDel" => "🔐",
        _ => "•"
    };

    private static string GetEventLabel(string type) => type switch
    {
        "AppStart" => "شروع برنامه",
        "SessionStart" => "شروع جلسه",
        "SessionEnd" => "پایان جلسه",
        "FileSent" => "ارسال فایل",
        "FileReceived" => "دریافت فایل",
        "ChatSent" => "ارسال پیام",
        "ChatReceived" => "دریافت پیام",
        "Screenshot" => "اسکرین\u200Cشات",
        "RecordingStarted" => "شروع ضبط",
        "RecordingStopped" => "پایان ضبط",
        "CtrlAltDel" => "Ctrl+Alt+Del",
        _ => type
    };

    /// <summary>
    /// Joins the details as key and value pairs, for example {Size: 10, Name: a.txt} becomes "Size:
    /// 10  •  Name: a.txt"; an empty dictionary gives an empty string.
    /// </summary>
    private static string FormatDetails(Dictionary<string, string> details)
    {
        if (details.Count == 0) return "";
        return string.Join("  •  ", details.Select(kv => kv.Key + ": " + kv.Value));
    }

    private void OnReportSearchChanged(object sender, TextChangedEventArgs e)
    {
        _reportSearch = ReportSearchBox.Text.Trim().ToLowerInvariant();
        RefreshReports();
    }

    private void OnReportFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Until _uiReady is set, selection changes do nothing. A selection that is not a
        // ComboBoxItem keeps the previous filter but still refreshes, and a null Tag clears the
        // filter.
        if (!_uiReady) return;
        if (ReportTypeFilter.SelectedItem is ComboBoxItem item)
            _reportTypeFilter = item.Tag as string ?? "";
        RefreshReports();
    }

    private void OnRefreshReports(object sender, RoutedEventArgs e) => RefreshReports();

    private void OnEventRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Reads the list's selected row rather than the sender; an event without a PeerId is
        // ignored.
        if (EventsList.SelectedItem is not EventRowVm row)
            return;

        if (!string.IsNullOrWhiteSpace(row.PeerId))
        {
            ConnectBox.Text = row.PeerId;
            ConnectTo(row.PeerId);
        }
    }

    private void OnClearReports(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "همه\u200Cی رویدادهای ثبت\u200Cشده پاک شود؟\n(این عمل قابل بازگشت نیست)",
            "پاک\u200Cسازی گزارشات",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Clears the whole log after confirmation, then refreshes so the rows and stats drop to
        // zero.
        EventLogService.Instance.Clear();
        RefreshReports();
    }

    private void OnExportEventsCsv(object sender, RoutedEventArgs e)
    {
        try
        {
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "ذخیره\u200Cی گزارش CSV",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"PeldeNor-Report_{DateTime.Now:yyyy-MM-dd_HH-mm}.csv"
            };
            // A cancelled or closed dialog returns before the log is read.
            if (save.ShowDialog(this) != true) return;

            // Exports every event, newest first, unfiltered and without the 1000-row cap used on
            // screen.
            var all = EventLogService.Instance.GetAll();
            var sb = new System.Text.StringBuilder();
            // Each row below appends exactly these eight fields in this order. The timestamp
            // format contains no comma, so it is written unescaped.
            sb.AppendLine("Timestamp,EventType,Direction,PeerId,PeerName,LocalUser,LocalMachine,Details");
            foreach (var ev in all.OrderByDescending(x => x.Timestamp))
            {
                sb.Append(ev.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
                sb.Append(CsvEscape(ev.EventType)).Append(',');
                sb.Append(CsvEscape(ev.Direction)).Append(',');
                sb.Append(CsvEscape(ev.PeerId)).Append(',');
                sb.Append(CsvEscape(ev.PeerName)).Append(',');
                sb.Append(CsvEscape(ev.LocalUser)).Append(',');
                sb.Append(CsvEscape(ev.LocalMachine)).Append(',');
                sb.Append(CsvEscape(FormatDetails(ev.Details)));
                sb.AppendLine();
            }
            // UTF8Encoding(true) writes a byte-order mark ahead of the text, so the Persian
            // content is marked as UTF-8 for readers that check for one.
            System.IO.File.WriteAllText(save.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));

            MessageBox.Show(this, $"{all.Count} رویداد در فایل ذخیره شد.", "خروجی CSV",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Opens Explorer with the saved file selected. If this launch throws, the error box
            // below still appears even though the file was already written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + save.FileName + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "خطا در ذخیره\u200Cی CSV:\n" + ex.Message,
                "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote or a newline, doubling inner
    /// quotes; for example He said "hi" becomes "He said ""hi""". Null or empty fields become
    /// nothing between the commas.
    /// </summary>
    private static string CsvEscape(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    private void OnConnectBoxKeyDown(object sender, KeyEventArgs e)
    {
        // In WPF Key.Enter and Key.Return are the same enum value, so this is a single check.
        // Setting Handled stops further handling of the key before the connect action runs.
        if (e.Key != Key.Enter && e.Key != Key.Return) return;
        e.Handled = true;
        OnConnectAny(this, new RoutedEventArgs());
    }

    private void OnConnectBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Show/hide placeholder
        if (ConnectBoxPlaceholder != null)
            ConnectBoxPlaceholder.Visibility = string.IsNullOrEmpty(ConnectBox.Text) ? Visibility.Visible : Visibility.Collapsed;

        // Don't reopen the suggestion popup right after Tab/Delete applied one,
        // or it could never close again.
        if (_applyingSuggestion) return;

        // Show suggestion popup on typing
        if (ConnectSuggestPopup != null && ConnectBox.IsKeyboardFocused)
        {
            // Suggestions open only while the box has keyboard focus, so the click handlers that
            // set ConnectBox.Text from elsewhere do not pop them up. Text that is blank after
            // trimming closes the popup instead.
            var text = ConnectBox.Text.Trim();
            if (text.Length == 0) { ConnectSuggestPopup.IsOpen = false; return; }
            ShowConnectSuggestions(text);
        }
    }
}
