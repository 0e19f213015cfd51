/*
 * Wires the window to the rendezvous client's events and drives the connection flow on both sides.
 * On the viewer side this covers acceptance, rejection and password prompts; on the host side it
 * covers authorization tokens, cancellations and chat. Most handlers are marshalled onto the UI
 * thread with Dispatcher.Invoke. Shared fields such as _pendingConnectTarget, _connectCancelled,
 * _connectGen and _relayAttempted decide whether a late event still belongs to the current
 * attempt. SetupNatAsync creates the UDP NAT socket once, finds a public endpoint through a chain
 * of fallbacks, detects the NAT type and reports the endpoint to the server.
 * FallbackToRelayIfStuck asks for a relay when the direct path has not come up in time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WpfMsgBox = System.Windows.MessageBox;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Relay;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each handler captures the client passed in, not the _client field, so a handler can tell
    /// events of a replaced connection apart from the current one, as the RegistrationLost handler
    /// does.
    /// </summary>
    private void WireClientEvents(RendezvousClient client)
    {
        // This handler is not dispatched, so it must not touch UI elements. Role "host" forwards
        // the limits to HostSession.OfferLimits; any other role only logs them. The minute clause
        // is appended only when maxMin is positive, so maxMin 0 ends the message right after the
        // fps limit.
        client.SessionLimitsReceived += (peerId, role, maxQ, maxFps, tier, maxMin) =>
        {
            if (role == "host") HostSession.OfferLimits(peerId, maxQ, maxFps, tier, maxMin);
            else
                AppLog.Log("TIER", $"محدودیتِ این جلسه طبقِ حسابِ شما: کیفیت ≤ {maxQ}، fps ≤ {maxFps}"
                    + (maxMin > 0 ? $"، حداکثر {maxMin} دقیقه." : "."));
        };

        // The online set is rebuilt from scratch on each update, and ToHashSet collapses repeated
        // IDs. Presence, the recent tiles and pending requests are then refreshed in that order,
        // so the later two see the new set.
        client.PeersUpdated += peers => Dispatcher.Invoke(() =>
        {
            _onlineIds = peers.Select(p => p.Id).ToHashSet();
            ApplyPresence();
            RefreshRecentTilesOnlineStatus();
            PrunePendingByPresence(peers);
        });

        client.IncomingConnectionRequest += req => Dispatcher.Invoke(() => HandleIncomingRequest(client, req));

        client.AuthChallengeReceived += (byId, nonce) =>
        {
            // This runs off the UI thread, hence the lock. The key is normalized so later lookups
            // match however the ID was formatted. A new challenge from the same peer overwrites
            // the previous nonce.
            lock (_authChallenges) _authChallenges[NormalizePeerId(byId)] = nonce;
            AppLog.Log("SECURITY", $"چالشِ احرازِ هویت از {byId} رسید.");
        };

        client.ConnectionAccepted += grant => Dispatcher.Invoke(() =>
        {
            AppLog.Log("FLOW", $"بیننده: ConnectionAccepted رسید (peer={grant.PeerId}).");
            // A grant is used only while the attempt is live and comes from the exact target being
            // connected (ordinal match). A late acceptance from an earlier target is logged and
            // dropped, so it cannot open a session nobody asked for.
            if (_connectCancelled) return;
            if (!string.Equals(grant.PeerId, _pendingConnectTarget, StringComparison.Ordinal))
            {
                AppLog.Log("FLOW", $"⛔ پذیرشِ «{grant.PeerId}» نادیده گرفته شد — الان منتظرِ «{_pendingConnectTarget ?? "هیچ"}» هستیم.");
                return;
            }
            if (!string.IsNullOrEmpty(grant.PeerId)) _viewerApproved.Add(grant.PeerId);
            UpdateConnectStep("تأیید شد؛ در حال بررسی مسیر اتصال ...");
            // The password panel is hidden before OnSessionGranted so the grant's flow does not
            // start with the prompt still showing.
            ShowConnectPasswordPanel(false);
            OnSessionGranted(grant);
        });

        client.SessionAuthorized += grant =>
        {
            // This is not dispatched. A grant for a viewer that IsViewerCancelled reports as
            // cancelled never reaches the listener, so its token cannot be used. Otherwise the
            // listener accepts the token, and _tokenViewer maps it back to the peer under the
            // _authSecrets lock.
            if (IsViewerCancelled(grant.PeerId)) return;
            _listener.Authorize(grant.Token);
            lock (_authSecrets) _tokenViewer[grant.Token] = grant.PeerId;
        };

        client.ConnectionRejected += (byId, reason) => Dispatcher.Invoke(() =>
        {
            // Rejections go through four branches in order: the gateway case, a wrong typed
            // password, a passwordless request that needs a password, and a generic rejection.
            if (_connectCancelled) return;
            // The gateway branch applies when the rejecting ID is a gateway address or this client
            // runs in gateway mode. A reason exactly equal to the standard
            // wrong-password/no-approval text skips this branch, so that case still reaches the
            // password handling below.
            if ((RemoteDesk.Shared.Gateway.GatewayAddress.IsGatewayAddress(byId) || client.IsGateway)
                && !string.Equals(reason, "درخواست اتصال رد شد (رمز نادرست یا عدم تأیید).", StringComparison.Ordinal))
            {
                SetPasswordButtonBusy(false);
                ShowConnectRejected("اتصال ممکن نشد",
                    string.IsNullOrWhiteSpace(reason) ? "گیت\u200Cویِ سازمان درخواست را نپذیرفت." : reason);
                return;
            }
            // A visible panel holding a typed password means this rejection answers that password.
            // The panel stays open, the pending save is dropped and any stored password for the
            // target is forgotten, so a bad saved password is not replayed.
            if (ConnectPasswordPanel?.Visibility == Visibility.Visible
                && !string.IsNullOrEmpty(ConnectPasswordBox?.Password))
            {
                if (ConnectPasswordError != null)
                {
                    ConnectPasswordError.Text = "رمز نادرست است. دوباره تلاش کنید.";
                    ConnectPasswordError.Visibility = Visibility.Visible;
                }
                SetPasswordButtonBusy(false);  // پنل باز می\u200Cماند تا کاربر دوباره تلاش کند
                _pendingSavePassword = null;
                ForgetSavedPassword(_pendingConnectTarget ?? "");  // رمزِ غلطِ ذخیره\u200Cشده پاک شود
                ConnectPasswordBox.Password = "";
                // Focus is queued at Input priority instead of being set inline, so it runs only
                // after this handler has finished.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ConnectPasswordBox.Focus();
                    Keyboard.Focus(ConnectPasswordBox);
                }), DispatcherPriority.Input);
                UpdateConnectStep("⏳ منتظر تأیید مقصد — یا رمزِ عبور را وارد کنید.");
                return;
            }
            // درخواستِ بدونِ رمز رد شد: پنلِ رمز نشان داده می\u200Cشود تا کاربر رمزِ میزبان را وارد کند.
            if (!_lastRequestHadPassword
                && !string.IsNullOrEmpty(_pendingConnectTarget)
                && string.Equals(byId, _pendingConnectTarget, StringComparison.Ordinal)
                && ConnectPasswordPanel != null)
            {
                ShowConnectPasswordPanel(true);
                if (ConnectPasswordError != null)
                {
                    ConnectPasswordError.Text = "این سیستم تأییدِ دستی ندارد — رمزِ عبورِ میزبان را وارد کنید.";
                    ConnectPasswordError.Visibility = Visibility.Visible;
                }
                UpdateConnectStep("🔑 رمزِ عبورِ میزبان لازم است.");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ConnectPasswordBox?.Focus();
                    if (ConnectPasswordBox != null) Keyboard.Focus(ConnectPasswordBox);
                }), DispatcherPriority.Input);
                return;
            }
            ShowConnectRejected("اتصال رد شد",
                string.IsNullOrWhiteSpace(reason) ? "مقصد درخواست را نپذیرفت." : reason);
        });

        client.ClientConfigReceived += json => Dispatcher.Invoke(() =>
        {
            // An unchanged policy returns early, which avoids a disk write and a UI reload. Save
            // errors are swallowed, so the new policy still takes effect in memory even when it
            // cannot be written.
            if (_book.Data.ServerQualityPolicyJson == json) return;
            _book.Data.ServerQualityPolicyJson = json;
            try { _book.Save(); } catch { }
            QualitySettings.Refresh(_book.Data);
            LoadQualityUi();   // فعال می\u200Cشود بی\u200Cنیاز به ری\u200Cاستارت
            AppLog.Log("QUALITY", "سیاستِ کیفیت از سرور دریافت شد: " + json);
        });

        client.ConnectionCancelled += (viewerId, connId) => Dispatcher.Invoke(() =>
        {
            // The UTC cancel time is recorded under lock. The approval dialog and the pending
            // entry for this connection ID are closed. Every _pendingRole entry for the viewer is
            // removed, whatever its key.
            lock (_cancelledViewers) _cancelledViewers[viewerId] = DateTime.UtcNow;
            CloseApprovalFor(connId);
            RemovePending(connId);
            // Keys are copied with ToList first, because removing from the dictionary while
            // enumerating it throws.
            foreach (var k in _pendingRole.Where(kv => kv.Value.PeerId == viewerId).Select(kv => kv.Key).ToList())
                _pendingRole.Remove(k);
            AppLog.Log("FLOW", $"میزبان: بیننده\u200Cی {viewerId} درخواستش را لغو کرد — تأیید/punch/رله\u200Cی مانده رها شد.");
        });

        client.PunchRequested += info => Dispatcher.Invoke(() => OnPunchRequested(info));

        client.RelayAssigned += (alloc, asHost, peerId) => Dispatcher.Invoke(() => OnRelayAssigned(alloc, asHost, peerId));

        client.StateChanged += msg => Dispatcher.Invoke(() =>
        {
            // The connected flag is read from the current _client, not from the event's sender. A
            // null _client counts as disconnected.
            var on = _client?.IsConnected == true;
            SetStatus(msg, on);
            SetServerUi(on, on ? "وصل" : "قطع");
        });

        client.RegistrationLost += (reason, duplicate, otherIp) => Dispatcher.Invoke(() =>
        {
            // پیام فقط از اتصالِ فعلی پذیرفته می\u200Cشود؛ پیامِ اتصالِ قدیمیِ کنارگذاشته نادیده گرفته می\u200Cشود.
            if (!ReferenceEquals(client, _client))
            {
                AppLog.Log("ID", $"پیامِ «{reason}» از اتصالِ قدیمیِ کنارگذاشته نادیده گرفته شد.");
                return;
            }

            // A null reason is treated as empty, so it never counts as a clone. The prefix test
            // ignores case.
            bool isClone = (reason ?? "").StartsWith("duplicate-clone", StringComparison.OrdinalIgnoreCase);

            // اگر پنلِ رمز باز است، دکمه آزاد می\u200Cشود و علت به کاربر نشان داده می\u200Cشود.
            if (ConnectPasswordPanel?.Visibility == Visibility.Visible)
            {
                SetPasswordButtonBusy(false);
                if (ConnectPasswordError != null)
                {
                    ConnectPasswordError.Text = duplicate
                        ? "این شناسه هم\u200Cزمان روی سیستمِ دیگری باز است — درخواست ارسال نشد."
                        : "ارتباطِ این برنامه با سرور تمدید شد — لطفاً دوباره «ارسالِ رمز» را بزنید.";
                    ConnectPasswordError.Visibility = Visibility.Visible;
                }
            }
            else if (!duplicate && ConnectOverlay?.Visibility == Visibility.Visible)
            {
                // وسطِ تلاشِ اتصال، ارتباط با سرور تمدید شده است.
                UpdateConnectStep("ارتباطِ این برنامه با سرور تمدید شد — لطفاً دوباره اتصال را بزنید.");
            }

            // ─── شناسه‌ی تکراری در گیت\u200Cوی ───────────────
            if (duplicate && client.IsGateway)
            {
                SetStatus("⚠ این شماره\u200Cی داخلی هم\u200Cزمان روی سیستمِ دیگری در همین گیت\u200Cوی باز شد — با انفورماتیک تماس بگیرید.", false);
                return;
            }

            // ─── این سیستم کپیِ سیستمِ دیگری است: شناسه‌ی جدید ────────────────────────
            if (isClone)
            {
                // The old ID is captured before TakeOwnIdentityAfterCloneAsync starts. That task
                // is not awaited, so this handler returns while the new identity is still being
                // obtained.
                var dup = _book.Data.MyId ?? "";
                AppLog.Log("ID", $"سرور تأیید کرد این سیستم کپیِ سیستمِ دیگری ({otherIp}) با شناسه\u200Cی {dup} است — شناسه\u200Cی جدید گرفته می\u200Cشود.");
                SetStatus("این سیستم کپیِ سیستمِ دیگری بود — در حالِ گرفتنِ شناسه\u200Cی اختصاصی ...", false);
                _ = TakeOwnIdentityAfterCloneAsync(dup);
                return;
            }

            if (duplicate && !_duplicateIdWarned)
            {
                // The flag is set before the dialog opens, so repeated duplicate notices do not
                // stack more dialogs while it stays true. Only a Yes answer resets the identity.
                // The reset task is not awaited.
                _duplicateIdWarned = true;
                if (WpfMsgBox.Show(this,
                    $"شناسه\u200Cی این سیستم ({_book.Data.MyId}) هم\u200Cزمان روی سیستمِ دیگری" +
                    (string.IsNullOrEmpty(otherIp) ? "" : $" (IP: {otherIp})") + " هم باز است.\n\n" +
                    "تا وقتی آن سیستم روشن است، درخواست\u200Cهای اتصال به آن\u200Cجا می\u200Cرود، نه این\u200Cجا.\n\n" +
                    "علتِ معمول: پروفایلِ رومینگِ Active Directory، کپیِ برنامه یا پوشه\u200Cی داده\u200Cاش از سیستمِ دیگر، یا ماشینِ مجازیِ کلون\u200Cشده.\n\n" +
                    "آیا این سیستم یک شناسه\u200Cی جدید و مخصوصِ خودش بگیرد؟\n" +
                    "(مخاطب\u200Cهایی که این سیستم را با شناسه\u200Cی فعلی ذخیره کرده\u200Cاند باید شناسه\u200Cی جدید را داشته باشند.)",
                    "شناسه\u200Cی تکراری", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    _ = ResetIdentityAndReconnectAsync("درخواستِ کاربر");
                }
            }
        });

        client.ReRegistered += r => Dispatcher.Invoke(async () =>
        {
            // In gateway mode, the credential is saved only when both a gateway policy and a
            // returned secret exist. Outside gateway mode, the new ID is persisted with the
            // returned secret, or with the stored secret (or empty) when none came back.
            if (r.IsNewId && !string.IsNullOrEmpty(r.Id) && client.IsGateway)
            {
                if (_gatewayPolicy is not null && !string.IsNullOrEmpty(r.Secret))
                    SaveGatewayCredential(_gatewayPolicy.GatewayDeviceId, r.Id, r.Secret);
                _gatewayAddress = r.Id;
                MyIdText.Text = GatewayMode.FormatAddress(r.Id, FormatId);
                MyIdText.Tag  = r.Id;
                _discovery.SetIdentity(r.Id, _book.Data.MyDisplayName);
                AppLog.Log("GATEWAY", "آدرس در گیت\u200Cوی پس از اتصالِ مجدد: " + r.Id);
            }
            else if (r.IsNewId && !string.IsNullOrEmpty(r.Id))
            {
                var newSecret = !string.IsNullOrEmpty(r.Secret) ? r.Secret : _book.Data.MySecret ?? "";
                PersistIdentity(r.Id, newSecret);
                MyIdText.Text = FormatId(r.Id);
                MyIdText.Tag = r.Id;
                _discovery.SetIdentity(r.Id, _book.Data.MyDisplayName);
                AppLog.Log("ID", "شناسه پس از اتصالِ مجدد عوض شد: " + r.Id);
            }

            // پس از هر اتصالِ مجدد، آدرس\u200Cهای محلی و عمومی دوباره به سرور گزارش می\u200Cشود.
            try
            {
                await ReportLocalAddressesAsync(client, true);
                var pub = _nat?.PublicEndPoint;
                if (pub != null)
                {
                    await client.UpdatePublicEndpointAsync(pub.Address.ToString(), pub.Port);
                    AppLog.Log("STUN", $"آدرس\u200Cها پس از اتصالِ مجدد دوباره گزارش شد: {pub}");
                }
                else
                    AppLog.Log("STUN", "⚠️ پس از اتصالِ مجدد آدرس عمومی در دست نبود — P2P تا کشفِ بعدی کار نمی\u200Cکند.");
            }
            catch (Exception ex) { AppLog.Log("HUB", "گزارشِ مجددِ آدرس\u200Cها ناموفق بود: " + ex.Message); }
        });
    }

    /// <summary>وقتی مسیرِ P2P جواب نداد، پس از چند ثانیه خودکار رله درخواست می‌شود.</summary>
    private async Task FallbackToRelayIfStuck(string peerId)
    {
        // The attempt generation is captured before the 6-second wait. If the user cancels or a
        // new attempt starts during the wait, the check below returns without asking for a relay.
        int gen = _connectGen;
        await Task.Delay(TimeSpan.FromSeconds(6));
        if (_connectCancelled || gen != _connectGen) return;
        if (string.IsNullOrEmpty(peerId)) return;

        // مسیرِ مستقیم برقرار شده است.
        if (_p2pEstablished.ContainsKey(peerId)) return;
        if (_relayAttempted) return;
        AppLog.Log("RELAY", $"⚠ پس از ۶ ثانیه نه punch جواب داد نه رله درخواست شد — درخواستِ رله برای {peerId}.");
        Dispatcher.Invoke(() =>
        {
            if (ConnectOverlay.Visibility == Visibility.Visible)
                UpdateConnectStep("سوراخ\u200Cکردنِ NAT جواب نداد — در حال اتصال از طریق سرورِ رله ...");
        });
        // The flag is set before the request, so a later call for the same attempt returns early
        // even if this request fails. No request is sent while the client is null or disconnected.
        _relayAttempted = true;
        try
        {
            if (_client is not null && _client.IsConnected) await _client.RequestRelayAsync(peerId);
        }
        catch (Exception ex)
        {
            AppLog.Log("RELAY", $"درخواستِ رله ناموفق: {ex.Message}");
            // A failed relay request is the end of the fallback chain, so the user gets a final
            // rejection instead of a hanging overlay.
            Dispatcher.Invoke(() => ShowConnectRejected("اتصال ناموفق",
                    "نه اتصالِ مستقیم ممکن شد و نه سرورِ رله پاسخ داد.\n\nاتصالِ اینترنتِ هر دو طرف و در دسترس بودنِ سرور را بررسی کنید."));
        }
    }

    /// <summary>تلاش برای اتصالِ TCP با timeout.</summary>
    private static async Task<bool> TryTcpReachable(string ip, int port, int timeoutMs)
    {
        try
        {
            using var probe = new System.Net.Sockets.TcpClient();
            var connectTask = probe.ConnectAsync(ip, port);
            var timeout = Task.Delay(timeoutMs);
            // Connect races a delay. The method returns true only when connect finishes first and
            // the socket is connected, so a refused connection that completes early still yields
            // false. On timeout, disposing the probe drops the pending attempt, and any exception
            // also gives false.
            var done = await Task.WhenAny(connectTask, timeout);
            return done == connectTask && probe.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// پیامِ چتِ دریافتی را به پنجره\u200Cِ چت می\u200Cفرستد؛ در حالتِ سرویس فقط در گزارش ثبت می\u200Cشود.
    /// </summary>
    private void RouteHostChat(HostSession session, string text)
    {
        // A service host has no desktop for windows, so the message is only logged.
        if (App.IsServiceHost) { AppLog.Log("CHAT", $"پیام از {session.Info.ViewerName}: {text}"); return; }
        // One window is kept per session ID. A missing or null entry creates a new window whose
        // send callback goes back through session.SendChat.
        if (!_chatWindows.TryGetValue(session.Id, out var chat) || chat is null)
        {
            chat = new ChatWindow(session.Info.ViewerName,
                t => session.SendChat(t));
            // Closing the window removes its entry, so the next message from that session opens a
            // fresh window.
            chat.Closed += (_, _) => { _chatWindows.Remove(session.Id); };
            _chatWindows[session.Id] = chat; chat.Show(); UpdateLoopGuard();
        }
        chat.AppendIncoming(text);
    }

    private void OnAutoStartChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox fires while the window is still loading, and that first event must not
        // change the autostart setting.
        if (!IsLoaded) return;  // مقداردهیِ اولیه\u200Cی AutoStartCheck هنگامِ بازشدنِ پنجره نادیده گرفته می\u200Cشود
        if (!AutoStart.SetEnabled(AutoStartCheck.IsChecked == true))
        {
            WpfMsgBox.Show(AutoStart.IsMachineWide()
                ? "اجرای خودکار برای همه\u200Cی کاربرانِ این سیستم توسطِ نصب\u200Cکننده فعال شده و از این\u200Cجا خاموش نمی\u200Cشود."
                : "تنظیم اجرای خودکار ممکن نشد.");
            // After a failure, the checkbox is reset to whatever AutoStart.IsEnabled reports, so
            // the UI does not show a state that was never applied.
            AutoStartCheck.IsChecked = AutoStart.IsEnabled();   // حالتِ واقعی
        }
    }

    private void OnOpenFirewall(object sender, RoutedEventArgs e)
    {
        // Success needs both a successful repair and a follow-up check returning Ok. If Repair
        // returns false, Check is not run.
        var ok = FirewallHelper.Repair() && FirewallHelper.Check() == FirewallStatus.Ok;
        var msg = ok ? "قواعدِ فایروال ساخته شدند؛ ورودیِ TCP و UDP برای PeldeNor باز است."
                     : "ساختنِ قواعدِ فایروال ممکن نشد (اجازه\u200Cی مدیر داده نشد یا netsh خطا داد).";
        FirewallStatusText.Text = msg;
        WpfMsgBox.Show(msg, ok ? "فایروال" : "فایروال — ناموفق");
    }

    private async void OnDiscoverPublic(object sender, RoutedEventArgs e)
    {
        PublicAddrText.Text = "در حال کشف آدرس عمومی ...";
        try
        {
            // Port 0 lets the OS pick a free local port. This socket is separate from the NAT
            // socket and is disposed after the probe, so the result only reflects this port's
            // mapping.
            using var udp = new System.Net.Sockets.UdpClient(0);
            var r = await StunClient.DiscoverAsync(udp, 2500);
            PublicAddrText.Text = r == null ? "آدرس عمومی کشف نشد (ممکن است STUN مسدود باشد یا اینترنت در دسترس نباشد)."
                                            : $"آدرس عمومی شما: {r.PublicEndPoint}";
        }
        catch (Exception ex) { PublicAddrText.Text = "خطا در کشف: " + ex.Message; }
    }

    /// <summary>
    /// ساختِ NAT + STUN.
    /// </summary>
    private async Task SetupNatAsync()
    {
        try
        {
            // The socket and its handlers are created only once. Later calls reuse them, so the
            // same events never gain duplicate handlers.
            if (_nat == null)
            {
                _nat = new NatSocket();
                _nat.Start();
                _nat.PunchSucceeded += ep =>
                    Dispatcher.Invoke(() => PunchStatusText.Text = $"سوراخ باز شد با {ep} ✅  (مسیر مستقیم UDP آماده است)");
                _nat.Log += m => { AppLog.Log("NAT", m); Dispatcher.Invoke(() => PunchStatusText.Text = m); };
                _nat.LinkReady += (link, peer) => Dispatcher.Invoke(() => OnUdpLinkReady(link, peer));
                // When the public endpoint changes, the new address is pushed to the server.
                // Failures are swallowed, so a failed push leaves the label showing the new
                // address.
                _nat.PublicEndpointChanged += ep => Dispatcher.Invoke(async () =>
                {
                    PublicAddrText.Text = $"آدرس عمومی شما: {ep}";
                    try { if (_client != null) await _client.UpdatePublicEndpointAsync(ep.Address.ToString(), ep.Port); } catch { }
                });
            }

            // The endpoint starts as the socket's known value. Once _natReady is set, discovery is
            // skipped and that value is only reported again.
            var pub = _nat.PublicEndPoint;
            if (!_natReady)
            {
                var stunSrv = ResolveServerStun();
                // اول STUNِ سرورِ خودمان روی همین سوکت
                if (stunSrv != null)
                {
                    pub = await _nat.DiscoverViaServerAsync(stunSrv);
                    if (pub != null) AppLog.Log("STUN", $"از STUN UDP سرورِ خودمان: {pub} ✅");
                }
                if (pub == null)
                {
                    pub = await _nat.DiscoverPublicAsync();
                    if (pub != null) AppLog.Log("STUN", $"از STUN عمومی: {pub} (مسیرِ خروجی ممکن است فرق کند)");
                }
                // آخرین راه: HTTP echo؛ برای punch ممکن است نامعتبر باشد (آدرسِ TCP ≠ UDP)
                if (pub == null)
                {
                    var baseUrl = ServerUrlBox.Text.Trim();
                    if (!string.IsNullOrEmpty(baseUrl))
                    {
                        pub = await _nat.DiscoverViaHttpAsync(baseUrl);
                        if (pub != null) AppLog.Log("STUN", $"⚠️ از HTTP echo (ترکیبِ TCP+UDP): {pub} — ممکن است برای punch نامعتبر باشد.");
                    }
                }

                if (pub != null)
                {
                    // ─── تشخیصِ نوعِ NAT ─────────────────────────────
                    try
                    {
                        // NAT type is detected only after an endpoint was found. An Unknown result
                        // from the server's STUN is retried through public STUN, and a detection
                        // error is logged without stopping setup.
                        var stunEp = ResolveServerStun();
                        if (stunEp != null)
                        {
                            _lastNatType = await _nat.DetectNatTypeAsync(stunEp);
                            if (_lastNatType == NatType.Unknown)
                            {
                                AppLog.Log("NAT", "سرورِ STUN ِ خودمان پاسخِ قابلِ استفاده نداد — تشخیصِ نوعِ NAT از STUN عمومی ...");
                                _lastNatType = await _nat.DetectNatTypeViaPublicAsync();
                            }

                            AppLog.Log("NAT", _lastNatType switch
                            {
                                NatType.Cone => "نوعِ NAT من: Cone — پورت ثابت است، P2P معمولاً کار می\u200Cکند. ✅",
                                NatType.Symmetric => "نوعِ NAT من: Symmetric — پورت در هر مقصد عوض می\u200Cشود. P2P فقط با پیش\u200Cبینیِ پورت شانس دارد؛ اگر طرفِ مقابل هم Symmetric باشد، رله ناگزیر است.",
                                _ => "نوعِ NAT من: Unknown — تشخیص ممکن نشد. سرورِ STUN جواب نداد."
                            });
                        }
                        else
                            AppLog.Log("NAT", "⚠️ سرورِ STUN پیدا نشد — نوعِ NAT نامعلوم می\u200Cماند و پیش\u200Cبینیِ پورت کور کار می\u200Cکند.");
                    }
                    catch (Exception ex) { AppLog.Log("NAT", $"⚠️ تشخیصِ نوعِ NAT ناموفق: {ex.Message}"); }

                    // The listener starts and _natReady is set only when an endpoint was found. A
                    // failed discovery is therefore retried in full on the next call.
                    _nat.StartListener();
                    _natReady = true;
                }
            }

            // The endpoint is sent to the server only when both it and a client exist. Otherwise
            // the label reports that discovery failed, even if the endpoint was known but there
            // was no client.
            if (pub != null && _client != null)
            {
                AppLog.Log("STUN", $"آدرس عمومی کشف و به سرور گزارش شد: {pub}");
                await _client.UpdatePublicEndpointAsync(pub.Address.ToString(), pub.Port);
                Dispatcher.Invoke(() => PublicAddrText.Text = $"آدرس عمومی شما: {pub}");
            }
            else
                Dispatcher.Invoke(() => PublicAddrText.Text = "آدرس عمومی کشف نشد (STUN مسدود؟).");
        }
        catch (Exception ex) { Dispatcher.Invoke(() => PublicAddrText.Text = "خطای NAT: " + ex.Message); }
    }
}
