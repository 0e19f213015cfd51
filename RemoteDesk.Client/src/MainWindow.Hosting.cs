/*
 * Handles incoming remote-control sessions for the main window and holds the small view models its
 * lists bind to. A viewer's channel is read on a background task until its Hello arrives. The
 * Hello must carry a valid connection token or access password before a HostSession is built. The
 * session is then wired to logging, chat, file progress, connection history and a window for any
 * screen the viewer shares back. UI state is touched only through Dispatcher.Invoke, and the Ended
 * handler undoes the registration made before session.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Badge brushes keyed by kind, each made by MakeBadgeBrush from two colour strings. The
        /// dictionary uses the default ordinal, case-sensitive comparer, so only these exact
        /// lowercase keys match.
        /// </summary>
        private static readonly Dictionary<string, System.Windows.Media.Brush> KindBrushes = new()
        {
            ["news"] = MakeBadgeBrush("#0C6E6E", "#1B9C85"),
            ["update"] = MakeBadgeBrush("#2E7D32", "#43A047"),
            ["product"] = MakeBadgeBrush("#6A1B9A", "#8E24AA"),
            ["promo"] = MakeBadgeBrush("#E65100", "#FB8C00"),
        };

        /// <summary>
        /// Returns the stored value behind a preview toggle key, or <c>null</c> when the
        /// key has none.
        /// </summary>
        private bool? PreviewToggle(string key) => key switch
        {
            "cursor"     => _book.Data.ShowRemoteCursor,
            "clipboard"  => _book.Data.SyncClipboard,
            _            => null,
        };

        /// <summary>
        /// Adds one connect suggestion when the id is new, not our own and matches the
        /// filter. Rank 0 = digits start with the typed digits, 1 = digits contain them
        /// (or no filter), 2 = name or id contains the filter text.
        /// </summary>
        private static void AddConnectSuggestion(string id, string name, string kind, DateTime when,
            string myId, HashSet<string> seen, string filter, string filterDigits,
            List<(ConnectSuggestion, int, DateTime)> found)
        {
            // An id is marked seen only once it passes the filter, so a later call with the same id
            // and a matching name can still add it.
            if (string.IsNullOrWhiteSpace(id) || id == myId || seen.Contains(id)) return;

            // Worked example for id "12-34-56": filterDigits "123" gives rank 0, "34" gives rank
            // 1, and a digit-free filter "ali" against name "Alice" gives rank 2.
            int rank;
            // An empty filter admits every remaining id at the middle rank. The filter must be
            // non-null, because its Length is read here.
            if (filter.Length == 0)
            {
                rank = 1;
            }
            else
            {
                // Non-digits are stripped so separators in a stored id do not stop the digit
                // match, e.g. "12-34-56" becomes "123456".
                var idDigits = new string(id.Where(char.IsDigit).ToArray());
                // An empty filterDigits means the typed text had no digits, so both digit ranks
                // are skipped and only the text match can apply.
                if (filterDigits.Length > 0 && idDigits.StartsWith(filterDigits, StringComparison.Ordinal))
                    rank = 0;
                else if (filterDigits.Length > 0 && idDigits.Contains(filterDigits, StringComparison.Ordinal))
                    rank = 1;
                else if ((!string.IsNullOrEmpty(name) && name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                         || id.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    rank = 2;
                else
                    return;
            }

            // Marked only here, after the filter passed, so rejected ids stay eligible for later
            // calls.
            seen.Add(id);
            // Only all-digit ids are reformatted with FormatId; other ids are shown unchanged.
            var idText = id.All(char.IsDigit) ? FormatId(id) : id;
            var hasName = !string.IsNullOrWhiteSpace(name);
            // DateTime.MinValue stands for an unknown time, and then Meta is just the kind with no
            // relative-time suffix.
            var meta = kind + (when > DateTime.MinValue ? "  ·  " + PersianDate.TimeAgo(when) : "");
            // Rank and time travel with the suggestion so the caller can order the results by
            // them.
            found.Add((new ConnectSuggestion
            {
                Id = id,
                Title = hasName ? name : idText,
                TitleIsId = !hasName,
                IdText = idText,
                Meta = meta,
            }, rank, when));
        }

        // ── Hosting ──────────────────────────────────────────────────────

        // UDP (peer endpoint) and relay (peer ID) host sessions: peerKey labels the session, its history row and upgrade hook.
        private void StartHostOverChannel(IMessageChannel channel, string peerKey, bool isRelay)
        {
            // Stage messages go to the log and to the status bar; Invoke is needed because they
            // are raised off the UI thread.
            Action<string> stage = m =>
            {
                AppLog.Log("HOST", m);
                Dispatcher.Invoke(() => SetStatus(m, true));
            };

            // The whole handshake runs on the thread pool, because channel.Read blocks.
            Task.Run(() =>
            {
                try
                {
                    AppLog.Log("FLOW", $"میزبان: منتظر Hello از بیننده ({(isRelay ? "رله" : "UDP")}) ...");

                    // Reads without cancellation, so this waits until the viewer sends something
                    // or the channel throws; any exception lands in the catch, which disposes the
                    // channel.
                    var (type, payload) = channel.Read(CancellationToken.None);
                    // Any first message other than Hello closes the channel with no reply and no
                    // status change.
                    if (type != SessionMessageType.Hello) { channel.Dispose(); return; }
                    var hello = HelloPayload.Decode(payload);

                    // Accept either a connection token or the current access password.
                    var ok = (!string.IsNullOrEmpty(hello.Token) && _listener.ValidateToken(hello.Token))
                             || (_security?.IsPasswordValid(hello.PasswordHash) ?? false);
                    // On rejection, the viewer is sent EndSession with a reason on a best-effort
                    // basis, then the channel is closed and the attempt is shown in the status
                    // bar.
                    if (!ok)
                    {
                        AppLog.Log("SECURITY", $"⛔ اتصالِ {(isRelay ? "رله" : "UDP")} رد شد — توکن/رمزِ نامعتبر از «{hello.ViewerName}».");
                        try { channel.Send(SessionMessageType.EndSession, ByePayload.Encode("اتصال رد شد (توکن یا رمز نامعتبر).")); } catch { }
                        channel.Dispose();
                        // The second status argument keeps reflecting whether this window's own
                        // outgoing client is connected.
                        Dispatcher.Invoke(() => SetStatus($"⛔ تلاشِ اتصالِ غیرمجاز از «{hello.ViewerName}» رد شد.", _client?.IsConnected == true));
                        return;
                    }
                    AppLog.Log("FLOW", "میزبان: Hello معتبر بود؛ جلسه‌ی میزبان ساخته می‌شود.");

                    // A secret is looked up for the token. Whether one was found is passed
                    // separately as the last constructor flag.
                    var authSecret = AuthSecretForToken(hello.Token);
                    // The viewer's requested quality becomes the start strategy, and the locally
                    // saved file speed limit is applied.
                    var session = new HostSession(channel, peerKey,
                        hello.Settings, hello.ViewerName, hello.MachineName,
                        authSecret, authSecret != null)
                    { StartStrategy = hello.Quality, FileSpeedLimit = _book.Data.FileSpeedLimit };
                    session.Log += stage;
                    AttachReverseWindow(session, hello.ViewerName);
                    session.ChatReceived += text => Dispatcher.Invoke(() => RouteHostChat(session, text));
                    session.FileProgress += p =>
                    {
                        if (!App.IsServiceHost) FileTransferWindow.Post(p);
                    };
                    // sessionStart is captured once and reused in the Ended handler to find the
                    // history row written here.
                    var sessionStart = DateTime.Now;
                    Dispatcher.Invoke(() => LogConnection(new ConnectionRecord
                    {
                        PeerId = peerKey,
                        PeerName = hello.ViewerName is { Length: > 0 } ? hello.ViewerName + "@" + hello.MachineName : (hello.MachineName ?? ""),
                        Direction = "Incoming",
                        StartedAt = sessionStart,
                        ConnectionType = isRelay ? "Relay" : "P2P",
                    }));
                    // Ended undoes everything the registration block below adds, on the UI thread.
                    session.Ended += s => Dispatcher.Invoke(() =>
                    {
                        _udpHostSessions.Remove(s.Id);
                        var row = _connected.FirstOrDefault(x => x.SessionId == s.Id);
                        if (row != null) _connected.Remove(row);
                        NoConnectedText.Visibility = _connected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        // Every ended session rotates the access password and rechecks the loop
                        // guard.
                        RotateAccessPassword();
                        UpdateLoopGuard();

                        // Stamp the duration onto the history row logged when the session opened.
                        var durationSec = (int)(DateTime.Now - sessionStart).TotalSeconds;
                        // The row is matched by direction and the exact StartedAt value. Two
                        // incoming sessions started at the same instant would both resolve to the
                        // first row.
                        var hist = _book.Data.ConnectionHistory
                                       .FirstOrDefault(r => r.Direction == "Incoming"
                                                            && r.StartedAt == sessionStart);
                        // If no row matches, nothing is saved and the list is not refreshed.
                        if (hist != null) { hist.DurationSeconds = durationSec; _book.Save(); RefreshHistoryList(); }

                        PushActivityIfLoggedIn(peerKey,
                            hello.ViewerName is { Length: > 0 } ? hello.ViewerName + "@" + hello.MachineName : (hello.MachineName ?? ""),
                            "Incoming", isRelay ? "Relay" : "P2P", durationSec);
                    });
                    // Registration completes synchronously before session.Start, so the session is
                    // already in the dictionary and the connected list when it starts running.
                    Dispatcher.Invoke(() =>
                    {
                        _udpHostSessions[session.Id] = session;
                        ApplyUpgradeHook(peerKey, session);
                        _connected.Add(session.Info);
                        UpdateLoopGuard();
                        // Removes any pending row for this viewer, since the attempt is now a live
                        // session.
                        ClearPendingFor(hello.ViewerName);             // drop any matching pending row
                        NoConnectedText.Visibility = Visibility.Collapsed;
                        BringSelfToFront(); // the viewer is actively connecting — show PeldeNor on top
                    });
                    // Started last, after every event handler is attached.
                    session.Start();
                }
                catch { channel.Dispose(); }
            });
        }

        /// <summary>
        /// Shows the screen a viewer shares back (its reverse session) in a window of its own; relay, UDP
        /// and listener sessions alike.
        /// </summary>
        private void AttachReverseWindow(HostSession session, string? viewerName)
        {
            // Each session gets its own captured slot holding its current reverse window, replaced
            // or cleared on every change.
            RemoteSessionWindow? reverseWin = null;
            session.ReverseSessionChanged += rv => Dispatcher.Invoke(() =>
            {
                // Returns before any window work, so a service host never opens or closes reverse
                // windows here.
                if (App.IsServiceHost) return;   // service: remote displays go to the global cast window

                // A null reverse session means the viewer stopped sharing: the window is closed,
                // ignoring close errors, and the slot is cleared.
                if (rv == null)
                {
                    try { reverseWin?.Close(); } catch { }
                    reverseWin = null;
                    SetStatus("🔄 نمایشِ صفحه‌ی طرفِ مقابل پایان یافت.", true);
                    return;
                }
                // Opens a non-fullscreen, non-activated, non-topmost 900×600 window, centred on
                // screen, with a fixed settings payload.
                reverseWin = new RemoteSessionWindow(rv,
                    new SessionSettingsPayload(50, 10, 0, FrameCodec.Jpeg),
                    $"صفحه‌ی {viewerName}")
                { OpenFullscreen = false, JoinTabs = false,
                  WindowState = WindowState.Normal, Width = 900, Height = 600,
                  WindowStartupLocation = WindowStartupLocation.CenterScreen,
                  ShowActivated = false, Topmost = false,
                };
                reverseWin.Show();
                UpdateLoopGuard();
                // The local copy lets the Loaded handler target this exact window even if
                // reverseWin is replaced before it loads.
                var rw = reverseWin;
                // The window is passed to CaptureExclusion with true once it has loaded.
                rw.Loaded += (_, _) => CaptureExclusion.SetExcluded(rw, true);
                SetStatus($"🔄 {viewerName} صفحه‌ی خود را به اشتراک گذاشت.", true);
            });
        }

        /// <summary>
        /// Row for a connection attempt still being set up. Only StatusText notifies; the other
        /// members are fixed at creation.
        /// </summary>
        private sealed class PendingConnectionVm : System.ComponentModel.INotifyPropertyChanged
        {
            private string _statusText = "در حالِ برقراریِ ارتباط ...";

            public string StatusText
            {
                get => _statusText;
                // The equality check skips setting and raising PropertyChanged when the text is
                // unchanged.
                set { if (_statusText == value) return; _statusText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusText))); }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            public string ConnectionId { get; init; } = "";
            /// The requester's id, as presence updates name it.
            public string PeerId { get; init; } = "";
            public string ViewerName { get; init; } = "";

            /// When this connection attempt was first seen.
            public DateTime StartedAt { get; } = DateTime.Now;
        }

        /// <summary>
        /// Plain row with no change notification, so edits after binding are not shown; a new row
        /// has to be built instead.
        /// </summary>
        private sealed class HistoryRowVm
        {
            public string Icon        { get; set; } = "";
            public string PeerId      { get; set; } = "";
            public string PeerLabel   { get; set; } = "";
            public string TimeLabel   { get; set; } = "";
            public string DurationLabel { get; set; } = "";
        }

        /// <summary>
        /// Recent-connection tile; only IsOnline raises PropertyChanged, the other properties are
        /// expected to be set before binding.
        /// </summary>
        private sealed class RecentTileVm : System.ComponentModel.INotifyPropertyChanged
        {
            public string Icon           { get; set; } = "";
            public string DirectionText  { get; set; } = "";
            public string PeerId         { get; set; } = "";
            public string Label          { get; set; } = "";
            private bool _isOnline;
            public bool IsOnline
            {
                get => _isOnline;
                set { if (_isOnline != value) { _isOnline = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsOnline))); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Connection-report tile whose online flag also drives a badge's visibility.
        /// </summary>
        private sealed class ConnReportTileVm : System.ComponentModel.INotifyPropertyChanged
        {
            public string PeerId { get; set; } = "";
            public string Name { get; set; } = "";
            public System.Windows.Media.ImageSource? Thumbnail { get; set; }
            public string DirectionIcon { get; set; } = "";
            public string DirectionText { get; set; } = "";
            public string LastSeenLabel { get; set; } = "";
            private bool _isOnline;
            public bool IsOnline
            {
                get => _isOnline;
                // Both IsOnline and the derived OnlineBadgeVisibility are announced, so a badge
                // bound to either updates.
                set { if (_isOnline == value) return; _isOnline = value; OnPropertyChanged(nameof(IsOnline)); OnPropertyChanged(nameof(OnlineBadgeVisibility)); }
            }
            public Visibility OnlineBadgeVisibility => _isOnline ? Visibility.Visible : Visibility.Collapsed;
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Flat event-log row without change notification. EventType is kept apart from the display
        /// labels.
        /// </summary>
        private sealed class EventRowVm
        {
            public string Id { get; set; } = "";
            public string TimeLabel { get; set; } = "";
            public string Icon { get; set; } = "";
            public string TypeLabel { get; set; } = "";
            public string DirectionIcon { get; set; } = "";
            public string PeerId { get; set; } = "";
            public string PeerLabel { get; set; } = "";
            public string DetailsLabel { get; set; } = "";
            public string EventType { get; set; } = "";
        }

        /// <summary>One day's bucket: a day label, a count line, and that day's rows.</summary>
        private sealed class DayGroupVm
        {
            public string DayLabel { get; set; } = "";
            public string CountLabel { get; set; } = "";
            /// <summary>
            /// Starts as an empty list, so a day group never has a null Items.
            /// </summary>
            public List<DayRowVm> Items { get; set; } = new();
        }

        /// <summary>One row inside a <see cref="DayGroupVm"/>.</summary>
        private sealed class DayRowVm
        {
            public string Icon { get; set; } = "";
            public string TimeLabel { get; set; } = "";
            public string PeerId { get; set; } = "";
            public string PeerLabel { get; set; } = "";
            public string KindLabel { get; set; } = "";
            public string DurationLabel { get; set; } = "";
        }

        /// <summary>
        /// Set by AddConnectSuggestion. TitleIsId is true when no name was given and Title falls
        /// back to the formatted id.
        /// </summary>
        public sealed class ConnectSuggestion
        {
            public bool TitleIsId { get; init; }
            public string Id { get; init; } = "";
            public string Title { get; init; } = "";
            public string IdText { get; init; } = "";
            public string Meta { get; init; } = "";
        }
    }
}
