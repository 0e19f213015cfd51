/*
 * Runs the connection path from the server's punch instruction to an open host or viewer session.
 * The path can go over a direct UDP link or through a relay. OnPunchRequested stores the role for
 * each peer endpoint and starts hole punching. OnUdpLinkReady matches a ready link to that role,
 * or parks the link until the role arrives, and StartUdpSession turns the pair into a session. On
 * the viewer side, MonitorPunchResult asks for a relay once if no direct link shows up within a
 * short wait. OnRelayAssigned wraps the relay in a MigratingChannel and starts an upgrade loop
 * that keeps requesting punches, so a later direct link can be offered as a replacement. State
 * shared across these steps includes _pendingRole, _pendingLinks, _upgrades, _upgradeRoles,
 * _pendingUpgradeHooks, _p2pEstablished and the _connectGen generation counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Session;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// _relayRetries is incremented before it is compared with this value. If it starts at zero,
    /// the first and second relay failures each trigger a replacement request, and the third
    /// failure ends the attempt with an error.
    /// </summary>
    private const int RelayMaxRetries = 3;             // سقفِ تلاش‌های رله در هر اتصال

    /// <summary>
    /// Runs when the server tells us which endpoint to punch and which role we play toward that
    /// peer. The role has to be stored before any link is used, because OnUdpLinkReady and the
    /// parked-link check below both look it up by endpoint.
    /// </summary>
    private void OnPunchRequested(RemoteDesk.Shared.PunchInfo info)
    {
        // نقشِ بیننده فقط وقتی پذیرفته می‌شود که خودمان به همین peer وصل می‌شویم یا ارتقای جلسه‌ای با آن در جریان است
        if (!info.AsHost)
        {
            bool upgradeAsViewer;
            // This is true only when an upgrade watch exists for this peer and it was registered
            // with asHost false. That lets a viewer-role punch through while a relayed session is
            // trying to go direct.
            lock (_upgradeRoles) upgradeAsViewer = _upgradeRoles.TryGetValue(info.PeerId, out var wasHost) && !wasHost;
            // The peer id is compared ordinally with the target we are currently connecting to, so
            // a difference in case counts as a different peer.
            if (!upgradeAsViewer && !string.Equals(_pendingConnectTarget, info.PeerId, StringComparison.Ordinal))
            {
                AppLog.Log("FLOW", $"PunchTo با نقشِ بیننده برای «{info.PeerId}» نادیده گرفته شد — اتصالی از طرفِ ما به آن در جریان نیست.");
                return;
            }
        }
        // The host side drops the punch once the viewer has cancelled, so it does not open a link
        // toward a peer that is no longer waiting.
        if (info.AsHost && IsViewerCancelled(info.PeerId))
        {
            AppLog.Log("FLOW", $"punch برای «{info.PeerId}» نادیده گرفته شد — بیننده لغو کرده بود.");
            return;
        }
        // For IPv4 this "ip:port" key has the same form as IPEndPoint.ToString(), which
        // OnUdpLinkReady uses for its exact lookup.
        string peerKey = $"{info.PeerIp}:{info.PeerPort}";
        // The role is stored even when NAT is not ready or the IP does not parse. A link that
        // arrives later can still be matched to it.
        _pendingRole[peerKey] = (info.AsHost, info.PeerId);
        AppLog.Log("FLOW", $"PunchTo از سرور رسید: peer={info.PeerId} @ {peerKey}، نقشِ من={(info.AsHost ? "میزبان" : "بیننده")}");
        PunchStatusText.Text = $"در حال punch به {peerKey} " + $"({(info.AsHost ? "به\u200Cعنوان میزبان" : "به\u200Cعنوان بیننده")}) ...";

        if (_nat != null && IPAddress.TryParse(info.PeerIp, out var ip))
        {
            var peer = new IPEndPoint(ip, info.PeerPort);
            // The punch runs fire-and-forget, and this handler does not wait for it to finish.
            _ = _nat.PunchAsync(peer, 100, 100);
            // Only the viewer watches for the direct path failing, so only the viewer starts the
            // relay fallback.
            if (!info.AsHost) _ = MonitorPunchResult(peer, info.PeerId);
            // اگر LinkReady زودتر از نقش آمده بود، حالا شروع می\u200Cشود
            if (_pendingLinks.TryGetValue(peerKey, out var pending))
            {
                // The parked link is removed before the session starts, so the same link cannot be
                // started a second time from this path.
                _pendingLinks.Remove(peerKey);
                AppLog.Log("FLOW", $"لینکِ در انتظار برای {peerKey} با رسیدنِ نقش شروع شد.");
                StartUdpSession(pending, peer, info.AsHost, info.PeerId);
            }
        }
        else
        {
            AppLog.Log("FLOW", $"⚠\uFE0F NAT آماده نیست یا IP نامعتبر: {info.PeerIp}");
        }
    }
    // اگر اتصالِ مستقیم در مهلتی کوتاه برقرار نشود، به رله می‌رویم؛ punch در پس‌زمینه ادامه می‌یابد
    // و لینکی که بعداً برسد، مسیرِ جلسه را به مستقیم ارتقا می‌دهد.
    private async Task MonitorPunchResult(IPEndPoint ep, string peerId)
    {
        // Gets its result by waiting, then re-checking whether P2P came up. The generation is
        // captured before the delay. A cancel or a newer connect attempt changes _connectGen, and
        // the check after the delay then drops this stale monitor.
        var gen = _connectGen;
        await Task.Delay(3500);
        if (_connectCancelled || gen != _connectGen) return;
        // اگر تا حالا جلسه\u200Cی UDP با این peer برپا شده، P2P برقرار است — رله اصلاً لازم نیست.
        if (_p2pEstablished.ContainsKey(peerId))
        {
            AppLog.Log("NAT", $"✅ جلسه\u200Cی P2P با {peerId} از قبل برقرار است — رله لازم نیست.");
            return;
        }
        // The match is on address only, not port, because NAT may map the peer to a different port
        // than the server reported.
        if (_nat != null && _nat.HasLinkToAddress(ep.Address))
        {
            AppLog.Log("NAT", $"✅ لینکِ P2P با {ep.Address} برقرار است — رله لازم نیست.");
            return;
        }
        // یک\u200Cبار فقط رله درخواست می\u200Cشود — ارتقا بعداً می\u200Cیابد.
        if (_relayAttempted) return;

        // _relayAttempted is set after this log line but before the await, so a second monitor
        // that wakes later returns at the check above without sending another relay request.
        AppLog.Log("NAT", $"⚠\uFE0F اتصال P2P در مهلتِ کوتاه برقرار نشد (نوع NAT من: {_lastNatType}) — سوییچ به رله؛ اگر punch بعداً موفق شود، مسیر ارتقا می\u200Cیابد.");
        // The overlay text is touched through the Dispatcher because it is a UI element, and it
        // changes only while the connect overlay is still visible.
        Dispatcher.Invoke(() => { if (ConnectOverlay.Visibility == Visibility.Visible) UpdateConnectStep("اتصال مستقیم ممکن نشد — در حال اتصال از طریق سرور رله ..."); });
        _relayAttempted = true;
        try
        {
            if (_client != null)
            {
                AppLog.Log("RELAY", "درخواستِ رله از سرور برای " + peerId);
                await _client.RequestRelayAsync(peerId);
            }
        }
        catch (Exception ex)
        {
            AppLog.Log("RELAY", $"خطا در درخواستِ رله: {ex.Message}");
            // The user sees a failure only when the relay request itself throws. If _client is
            // null, the method ends silently with the relay marked as attempted.
            Dispatcher.Invoke(() => ShowConnectRejected("اتصال ناموفق",
                "اتصال مستقیم ممکن نشد و درخواستِ رله هم با خطا مواجه شد."));
        }
    }

    /// <summary>
    /// Either starts the session right away or parks the link under its exact endpoint string.
    /// OnPunchRequested finishes a parked link once the matching role arrives.
    /// </summary>
    private void OnUdpLinkReady(UdpLink link, IPEndPoint peer)
    {
        var peerKey = peer.ToString();
        if (TryResolvePendingRole(peer, out var role))
        {
            AppLog.Log("FLOW", $"LinkReady برای {peerKey}؛ نقش موجود است ({(role.AsHost ? "میزبان" : "بیننده")}) — جلسه شروع می\u200Cشود.");
            StartUdpSession(link, peer, role.AsHost, role.PeerId);
        }
        else
        {
            AppLog.Log("FLOW", $"LinkReady برای {peerKey} اما نقش هنوز نرسیده — منتظر می\u200Cمانیم.");
            _pendingLinks[peerKey] = link; // نقش که رسید شروع کن
            // A parked link that closes (NatSocket drops it after its peer went silent) leaves the list.
            link.Closed += () => Dispatcher.InvokeAsync(() =>
            {
                // The entry is removed only if it still holds this same link, so a newer link
                // parked under the same key is left in place.
                if (_pendingLinks.TryGetValue(peerKey, out var l) && l == link) _pendingLinks.Remove(peerKey);
            });
        }
    }

    // NAT ممکن است پورت را عوض کند؛ اگر نقش با همان endpoint پیدا نشد، با تطبیقِ IP جست‌وجو می‌شود.
    private bool TryResolvePendingRole(IPEndPoint peer, out (bool AsHost, string PeerId) role)
    {
        // An exact endpoint match is tried first. The address-only scan below is the fallback.
        if (_pendingRole.TryGetValue(peer.ToString(), out role)) return true;
        var ip = peer.Address.ToString();
        foreach (var kv in _pendingRole)
        {
            var colon = kv.Key.LastIndexOf(':');
            // A key with no colon, or with a colon at position 0, has no address part and is
            // skipped.
            if (colon <= 0) continue;
            if (!string.Equals(kv.Key[..colon], ip, StringComparison.Ordinal)) continue;
            AppLog.Log("FLOW", $"نقش با تطبیقِ IP پیدا شد: لینک روی {peer} ولی سرور {kv.Key} گفته بود (پورت عوض شده — طبیعی است).");
            // The first entry in dictionary enumeration order with the same address wins. The
            // entry is not removed from _pendingRole here.
            role = kv.Value;
            return true;
        }
        role = default;
        return false;
    }

    // ============================================================
    //  ارتقا (Upgrade)
    // ============================================================
    /// <summary>
    /// روی هر جلسه\u200Cی جدید با کانالِ قابل\u200Cارتقا صدا زده می\u200Cشود: یک حلقه راه می\u200Cاندازد که
    /// با هماهنگ‌کنندهٔ ارتقا مسیرِ مستقیم را دنبال می‌کند و در صورتِ موفقیت کانال را جابه‌جا می‌کند.
    /// </summary>
    private void RegisterUpgradeWatch(MigratingChannel channel, string peerId, bool asHost)
    {
        // The coordinator sends through a callback that swallows send errors, and it can ask the
        // host session for a keyframe through RequestKeyframeFor.
        var coord = new UpgradeCoordinator(channel, (t, p) =>
        {
            try { channel.Send(t, p); } catch { }
        }, () => RequestKeyframeFor(peerId));
        // Any earlier coordinator for this peer is replaced. The finally block below removes the
        // entry only while it still points to this coordinator.
        lock (_upgrades) _upgrades[peerId] = coord;
        // OnPunchRequested reads this role to accept viewer-role punches for a peer that is in the
        // middle of an upgrade.
        lock (_upgradeRoles) _upgradeRoles[peerId] = asHost;

        // پیام‌های ارتقا را از جلسه (میزبان یا بیننده) به هماهنگ‌کننده می‌رسانیم — قلاب هنگام ساختنِ جلسه اعمال می‌شود
        _pendingUpgradeHooks[peerId] = session =>
        {
            // The hook is consumed once, by ApplyUpgradeHook when the session object is built. A
            // session that is neither HostSession nor ViewerSession gets no upgrade routing.
            if (session is HostSession hs)
                hs.UpgradeMessage += (t, p) => RouteUpgrade(coord, t, p);
            else if (session is ViewerSession vs)
                vs.UpgradeMessage += (t, p) => RouteUpgrade(coord, t, p);
        };

        // A true second argument means the channel fell back from the direct path. The status text
        // reports the fallback and the label of the transport now in use.
        channel.TransportChanged += (name, fb) =>
            Dispatcher.Invoke(() => SetStatus(fb ? $"⚠ مسیرِ مستقیم قطع شد — بازگشت به «{name}»." : "⚡ اتصالِ مستقیم برقرار شد — سرعت بیشتر، تأخیر کمتر.", _client?.IsConnected ?? false));

        // The loop runs on the thread pool for at most ten minutes. It wakes once per second to
        // drive the coordinator.
        _ = Task.Run(async () =>
        {
            var deadline = DateTime.UtcNow.AddMinutes(10);
            var upgradeAttempts = 0;   // شمارندهٔ درخواست\u200Cهای ارتقا — پس\u200Cازآن عقب\u200Cنشینی نمایی
            try
            {
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000);
                    // Once the channel is disposed the session is gone, so the loop stops and the
                    // finally block cleans up.
                    if (channel.IsDisposed) break;
                    coord.Tick();

                    // فقط بیننده درخواستِ punch برای ارتقا را به سرور می‌فرستد
                    if (channel.CanUpgradeNow && !asHost)
                    {
                        // پس از هر درخواست عقب\u200Cنشینی نمایی تا سقف ۶۰ ثانیه؛ پس از ۸ درخواست رها می‌شود.
                        if (upgradeAttempts >= 8) break;
                        try
                        {
                            if (_client != null && _client.IsConnected)
                            {
                                // The counter goes up before the request is sent, so a request
                                // that throws still counts toward the limit of 8.
                                upgradeAttempts++;
                                await _client.RequestPunchAsync(peerId);
                            }
                        }
                        catch { }
                        // The wait is 5000·2^(attempts−1) ms, capped at 60000 ms: 5s, 10s, 20s and
                        // 40s, then 60s from the fifth request on, since 80s exceeds the cap. If
                        // no request has been sent yet (attempts 0), the shift count is −1, which
                        // C# masks to 31. Multiplying 5000 by int.MinValue then wraps to 0, so
                        // there is no extra wait beyond the loop's one second.
                        await Task.Delay(Math.Min(60000, 5000 * (1 << Math.Min(upgradeAttempts - 1, 4))));
                    }
                }
            }
            catch (Exception ex) { AppLog.Log("UPGRADE", "حلقه\u200Cی ارتقا متوقف شد: " + ex.Message); }
            finally
            {
                // The entry is removed only if it is still this coordinator, so a newer watch for
                // the same peer survives.
                lock (_upgrades) { if (_upgrades.TryGetValue(peerId, out var c) && c == coord) _upgrades.Remove(peerId); }
                try { coord.Dispose(); } catch { }
            }
        });
    }

    /// <summary>
    /// Takes the hook and removes it under the _upgrades lock, so each hook runs at most once, for
    /// the first session built for the peer. Exceptions thrown by the hook are swallowed.
    /// </summary>
    private void ApplyUpgradeHook(string peerId, object session)
    {
        Action<object>? hook;
        lock (_upgrades)
        {
            _pendingUpgradeHooks.TryGetValue(peerId, out hook);
            _pendingUpgradeHooks.Remove(peerId);
        }
        try { hook?.Invoke(session); } catch { }
    }

    /// <summary>
    /// Passes upgrade session messages to the coordinator. For UpgradeAccept, the flag is true only
    /// when the payload is non-empty and its first byte is non-zero, so an empty payload counts as
    /// false. Other message types are ignored.
    /// </summary>
    private static void RouteUpgrade(UpgradeCoordinator coord,
        RemoteDesk.Shared.Session.SessionMessageType type, byte[] payload)
    {
        switch (type)
        {
            case RemoteDesk.Shared.Session.SessionMessageType.UpgradeOffer:
                coord.OnOfferReceived();
                break;
            case RemoteDesk.Shared.Session.SessionMessageType.UpgradeAccept:
                coord.OnAcceptReceived(payload.Length > 0 && payload[0] != 0);
                break;
            case RemoteDesk.Shared.Session.SessionMessageType.UpgradeProbe:
                coord.OnProbeReceived();
                break;
        }
    }

    /// <summary>
    /// اگر این لینک متعلقِ ارتقای یک جلسهٔ زنده باشد، به عنوان کاندید ثبت می\u200Cشود.
    /// bool: آیا لینک به یک ارتقا تعلق داشت (در این صورت نباید جلسهٔ تازه باز شود).
    /// </summary>
    private bool TryUseAsUpgrade(UdpLink link, IPEndPoint peer, string peerId)
    {
        // Returns false when no upgrade is in progress for this peer or it has already completed.
        // The caller then opens a normal new session on this link.
        UpgradeCoordinator? coord;
        lock (_upgrades) _upgrades.TryGetValue(peerId, out coord);
        if (coord == null || coord.Upgraded) return false;
        try
        {
            // The new link is wrapped in its own UdpChannel and handed to the coordinator as a
            // candidate. If that throws, false is returned and the caller starts an ordinary
            // session with the same link.
            var ch = new UdpChannel(link);
            coord.OfferCandidate(ch, "مستقیم (P2P)");
            AppLog.Log("UPGRADE", $"لینکِ مستقیم با {peerId} به\u200Cعنوانِ کاندیدِ ارتقا ثبت شد.");
            return true;
        }
        catch (Exception ex) { AppLog.Log("UPGRADE", $"ثبتِ کاندید ناموفق: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Finds the host session by checking, case-insensitively, whether its remote endpoint text
    /// contains the peer id. Only the first match gets a keyframe, and errors from a session are
    /// skipped.
    /// </summary>
    private void RequestKeyframeFor(string peerId)
    {
        foreach (var kv in _udpHostSessions)
        {
            try
            {
                if (kv.Value.Info.RemoteEndpoint.Contains(peerId, StringComparison.OrdinalIgnoreCase))
                { kv.Value.ForceKeyframeNow(); break; }
            }
            catch { }
        }
    }

    /// <summary>
    /// A link that belongs to a live upgrade is only started, because the coordinator already owns
    /// its channel. Otherwise a fresh session is built on it. In both cases link.Start() runs after
    /// the channel is created.
    /// </summary>
    private void StartUdpSession(UdpLink link, IPEndPoint peer, bool asHost, string peerId)
    {
        // ابتدا بررسی: آیا این link برای upgrade یک session زنده است؟
        if (!string.IsNullOrEmpty(peerId) && TryUseAsUpgrade(link, peer, peerId))
        {
            // کاندیدِ ارتقا شد — فقط لینک راه‌اندازی می‌شود
            link.Start();
            return;
        }
        AppLog.Log("FLOW", $"شروع جلسه\u200Cی UDP با {peer} به\u200Cعنوان {(asHost ? "میزبان" : "بیننده")}.");
        // Setting this flag lets MonitorPunchResult see that P2P is up and skip the relay request.
        if (!string.IsNullOrEmpty(peerId)) _p2pEstablished[peerId] = 1;
        var channel = new UdpChannel(link);
        // The host session is identified by the peer's endpoint text, while the viewer session is
        // identified by peerId.
        if (asHost) StartHostOverChannel(channel, peer.ToString(), false);
        else StartViewerOverChannel(channel, peerId, "اینترنت");
        link.Start();
    }

    /// <summary>
    /// async void, so every failure after the allocation has to be caught here. The catch below
    /// reports the relay failure, retries on the viewer side, or shows an error.
    /// </summary>
    private async void OnRelayAssigned(RemoteDesk.Shared.Relay.RelayAllocation alloc, bool asHost, string peerId)
    {
        // اگر بیننده لغو کرده باشد، میزبان رله را نادیده می‌گیرد.
        if (asHost && IsViewerCancelled(peerId))
        {
            AppLog.Log("RELAY", $"رله برای «{peerId}» نادیده گرفته شد — بیننده لغو کرده بود.");
            return;
        }
        // The generation is captured before the awaited connect. The viewer branch later compares
        // it to discard a relay that arrives after a cancel or a newer attempt.
        var gen = _connectGen;
        if (!alloc.Success)
        {
            AppLog.Log("RELAY", "تخصیصِ رله ناموفق: " + alloc.Error);
            Dispatcher.Invoke(() =>
            {
                if (asHost) FailPending("اتصالِ رله برقرار نشد");
                else ShowConnectRejected("رله در دسترس نیست", alloc.Error ?? "در حال حاضر سرورِ رله\u200Cای در دسترس نیست.");
            });
            return;
        }
        AppLog.Log("RELAY", $"تخصیصِ رله: {alloc.RelayName} ({alloc.RelayHost}:{alloc.RelayPort}) " +
    $"نقش={(asHost ? "میزبان" : "بیننده")} پولی={alloc.IsPremium}");

        Dispatcher.Invoke(() =>
        {
            if (ConnectOverlay.Visibility == Visibility.Visible)
                UpdateConnectStep($"اتصال از طریق رله «{alloc.RelayName}» ...");
        });

        // The gateway's key hash is pinned for the relay host only when the allocation points at
        // the local gateway, we connected through a gateway, a policy is loaded and the host name
        // is set.
        if (alloc.IsLocalGateway && _viaGateway && _gatewayPolicy != null && !string.IsNullOrEmpty(alloc.RelayHost))
            TlsTrust.Pin(alloc.RelayHost, _gatewayPolicy.KeyHash);
        try
        {
            var channel = await RelayChannel.ConnectAsync(alloc, asHost, CurrentMyId);
            AppLog.Log("RELAY", "✅ کانالِ رله برقرار شد — شروعِ جلسه.");
            var migrating = new MigratingChannel(channel, "رله", true);
            // Force-relay mode disables the upgrade only for the viewer. The host always registers
            // a watch.
            if (!asHost && _book.Data.ForceRelay)
                AppLog.Log("RELAY", "🧪 حالتِ تست «فقط رله»: ارتقا به P2P غیرفعال است — جلسه تا آخر روی رله می\u200Cماند.");
            else
                RegisterUpgradeWatch(migrating, peerId, asHost);
            Dispatcher.Invoke(() =>
            {
                // The host starts without the generation check, since the generation is only
                // compared on the viewer side. A viewer whose attempt changed disposes the relay
                // channel instead of opening a window.
                if (asHost) StartHostOverChannel(migrating, peerId, true);
                else if (gen != _connectGen)
                {
                    AppLog.Log("RELAY", $"رله\u200Cی تلاشِ قبلی برای «{peerId}» نادیده گرفته شد (تلاش لغو یا عوض شده).");
                    try { migrating.Dispose(); } catch { }
                }
                else StartViewerOverChannel(migrating, peerId, "رله", isRelay: true);
            });
        }
        catch (Exception ex)
        {
            AppLog.Log("RELAY", $"⚠\uFE0F اتصال به رله «{alloc.RelayName}» شکست خورد: {ex.Message}");
            // گزارشِ اتصالِ ناموفق به سرور
            if (_client != null && alloc.RelayId > 0 && ex is not RelayPairingTimeoutException)
            {
                try { await _client.ReportRelayFailureAsync(alloc.RelayId); } catch { }
            }
            if (asHost)
            {
                // میزبان نباید مستقل تلاش کند — سرور تخصیص مشترک می\u200Cسازد؛
                // میزبان باید منتظر اقدام بیننده بماند
                // (بیننده در تلاش\u200Cهای حلقه\u200Cای جایگزین درخواست می\u200Cکند و میزبان دوباره اقدام می\u200Cکند)
                AppLog.Log("RELAY", "میزبان: منتظرِ رله\u200Cی جایگزین که بیننده درخواست می\u200Cکند.");
            }
            else
            {
                // بیننده: تلاشِ مجدد با retry محدود
                _relayRetries++;
                // If the retry budget is left and a client exists, the viewer asks for a
                // replacement allocation. A new allocation comes back through this same handler.
                if (_relayRetries < RelayMaxRetries && _client != null)
                {
                    AppLog.Log("RELAY", $"درخواستِ رله\u200Cی جایگزین (تلاشِ {_relayRetries + 1} از {RelayMaxRetries}) ...");
                    Dispatcher.Invoke(() =>
                    {
                        if (ConnectOverlay.Visibility == Visibility.Visible)
                            UpdateConnectStep("سرورِ رله جواب نداد — در حال امتحانِ رله\u200Cی دیگر ...");
                    });
                    // Waits 500 ms before sending the replacement request.
                    await Task.Delay(500); // کمی صبر بین retryها
                    try
                    {
                        // بیننده دوباره درخواست رله می\u200Cکند
                        await _client.RequestRelayAsync(peerId);
                    }
                    catch (Exception ex2)
                    {
                        AppLog.Log("RELAY", $"درخواستِ رله\u200Cی جایگزین ناموفق: {ex2.Message}");
                        Dispatcher.Invoke(() =>
                        {
                            if (asHost) FailPending("هیچ سرورِ رله\u200Cای در دسترس نبود");
                            else ShowConnectRejected("اتصال ناموفق", "هیچ سرورِ رله\u200Cای در دسترس نبود.");
                        });
                    }
                }
                else
                {
                    // Once the budget is used up, _relayRetries is shown to the user as the number
                    // of attempts, together with the last connection error.
                    Dispatcher.Invoke(() =>
                    {
                        if (asHost) FailPending("اتصال به هیچ رله\u200Cای برقرار نشد");
                        else ShowConnectRejected("اتصال به رله ناموفق",
                            $"پس از {_relayRetries} تلاش، اتصال به هیچ سرورِ رله\u200Cای برقرار نشد.\n\n" +
                            $"آخرین خطا: {ex.Message}");
                    });
                }
            }
        }
    }

    /// <summary>
    /// Every viewer path, direct or relay, passes through these gates. The channel is disposed
    /// whenever the method returns without a window, so no path leaks it.
    /// </summary>
    private void StartViewerOverChannel(IMessageChannel channel, string peerId, string connKindLabel, bool isRelay = false)
    {
        if (_connectCancelled)
        {
            try { channel.Dispose(); } catch { }
            return;
        }

        // جلسهٔ بیننده فقط برای شناسه‌ای برپا می‌شود که پیشاپیش تأیید شده؛ این کنترل در همین نقطهٔ مشترک است
        // تا مسیرِ رله هم از آن بگذرد. هر تأیید فقط یک‌بار مصرف می‌شود.
        if (string.IsNullOrEmpty(peerId) || !_viewerApproved.Remove(peerId))
        {
            AppLog.Log("SECURITY", $"⛔ باز کردنِ جلسه\u200Cی بیننده برای «{peerId}» رد شد — تأییدِ تازه\u200Cای برای این اتصال نیست ({connKindLabel}).");
            try { channel.Dispose(); } catch { }
            return;
        }

        // Only the exact string "H264" selects H.264. Any other value, including null, falls back
        // to JPEG.
        var codec = _book.Data.DefaultCodec == "H264" ? RemoteDesk.Shared.Session.FrameCodec.H264 : RemoteDesk.Shared.Session.FrameCodec.Jpeg;
        AppLog.Log("VIEWER", $"▶ درخواستِ جلسه: کدک={codec}، کیفیت={_book.Data.DefaultQuality}، fps={_book.Data.DefaultFps} ({connKindLabel})");
        var settings = new RemoteDesk.Shared.Session.SessionSettingsPayload(
            _book.Data.DefaultQuality, _book.Data.DefaultFps, 0, codec);
        // When no token is stored for the peer, an empty string is passed instead.
        _sessionTokens.TryGetValue(peerId, out var token);
        RemoteSessionWindow win;
        try
        {
            var viewer = new ViewerSession(channel, settings, _book.Data.MyDisplayName,
                Environment.MachineName, token ?? "", "", ViewerSecretFor(peerId));
            ApplyUpgradeHook(peerId, viewer); // کانالِ همین جلسه قابل\u200Cارتقاست — پیش از برپایی خودِ جلسه متصل می\u200Cشود
            win = new RemoteSessionWindow(viewer, settings, $"{peerId} ({connKindLabel})");
        }
        catch (Exception ex)
        {
            // ساختنِ جلسه شکست خورد — دلیلِ واقعی به کاربر نشان داده می‌شود.
            AppLog.LogEx("VIEWER", "ساختِ پنجره\u200Cی جلسه ناموفق بود", ex);
            try { channel.Dispose(); } catch { }
            ShowConnectRejected("خطای داخلی در باز کردنِ جلسه",
                $"اتصال برقرار شد ولی پنجره\u200Cی جلسه باز نشد:\n{ex.GetType().Name}: {ex.Message}\n\n" +
                $"لطفاً لاگِ برنامه را برای پشتیبانی بفرستید.");
            return;
        }
        // The saved password is committed only after the session and window were created
        // successfully.
        CommitSavedPassword(peerId);
        win.SetTransport(!isRelay, connKindLabel);
        win.PeerIdForThumbnail = peerId;
        AttachAutoReconnect(win, peerId);

        // با جابه‌جاییِ مسیر (مستقیم↔رله) نشانگرِ مسیر در پنجره‌ی جلسه به‌روز می‌شود
        if (channel is MigratingChannel mc)
            mc.TransportChanged += (name, fb) => win.SetTransport(!fb, name, fb);
        win.FileSpeedLimit = _book.Data.FileSpeedLimit;
        win.ScreenshotSaveDir = _book.Data.ScreenshotPath;
        var resolvedPeerName = ResolvePeerName(peerId);
        // This local start time, together with direction and peer id, is the key that
        // SessionClosed uses to find the same history record again.
        var sessionStart = DateTime.Now;
        LogConnection(new ConnectionRecord
        {
            PeerId = peerId,
            PeerName = resolvedPeerName,
            Direction = "Outgoing",
            StartedAt = sessionStart,
            ConnectionType = isRelay ? "Relay" : "P2P"
        });
        win.SessionClosed += () =>
        {
            RefreshPeerCards();
            // The duration is truncated to whole seconds. For example, 95.8 s is stored as 95.
            var durSec = (int)(DateTime.Now - sessionStart).TotalSeconds;
            var lastRec = _book.Data.ConnectionHistory
                .FirstOrDefault(r => r.Direction == "Outgoing" && r.PeerId == peerId && r.StartedAt == sessionStart);
            // If the record is no longer in the history, nothing is saved, but the activity is
            // still pushed.
            if (lastRec != null) { lastRec.DurationSeconds = durSec; _book.Save(); RefreshHistoryList(); }
            PushActivityIfLoggedIn(peerId, resolvedPeerName, "Outgoing",
                isRelay ? "Relay" : "P2P", durSec);
        };
        win.Show();
        // Runs after Show so the new session window is included in the loop-exclusion pass.
        UpdateLoopGuard();
        AppLog.Log("FLOW", $"بیننده: پنجره\u200Cی جلسه\u200Cی {connKindLabel} به {peerId} باز شد.");
        HideConnectOverlay();
        SetStatus($"جلسه\u200Cی {connKindLabel} به {peerId} برقرار شد.", true);
    }

    /// <summary>
    /// Gets its result by trying DNS candidates in order and caching the first IPv4 hit on the
    /// well-known STUN port 3478. Failures are not cached, so the next call tries again. For
    /// "app.example.com" the order is stun.app.example.com, stun.example.com, then app.example.com.
    /// A host that already starts with "stun." is tried alone.
    /// </summary>
    private IPEndPoint? ResolveServerStun()
    {
        if (_cachedStunEp != null) return _cachedStunEp;
        string host;
        // An unparsable server URL gives null rather than throwing.
        try { host = new Uri(ServerUrlBox.Text.Trim()).Host; }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(host)) return null;
        var candidates = new List<string>();
        if (!host.StartsWith("stun.", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add("stun." + host);
            var parts = host.Split('.');
            if (parts.Length > 2) candidates.Add("stun." + string.Join('.', parts[^2..]));
        }
        candidates.Add(host);
        foreach (var h in candidates)
        {
            try
            {
                // Only IPv4 addresses are taken. A name that resolves only to IPv6 is skipped like
                // a failed lookup.
                var ip = Array.Find(Dns.GetHostAddresses(h), a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip is null) continue;
                _cachedStunEp = new IPEndPoint(ip, 3478);
                AppLog.Log("STUN", $"سرورِ STUN: {h} → {ip}:3478");
                return _cachedStunEp;
            }
            catch { }
        }
        AppLog.Log("STUN", $"⚠\uFE0F هیچ\u200Cکدام از {string.Join(" و ", candidates)} resolve نشد.");
        return null;
    }

    // ============================================================
    //  Test Punch — تست دستی
    // ============================================================
    private async void OnTestPunch(object sender, RoutedEventArgs e)
    {
        // Validates the target and the server connection, then only sends the punch request. The
        // status text confirms the send, not a working link.
        var target = PunchTargetBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            PunchStatusText.Text = "شناسه\u200Cی مقصد را وارد کنید.";
            return;
        }
        if (_client == null || !_client.IsConnected)
        {
            PunchStatusText.Text = "ابتدا به سرور وصل شوید.";
            return;
        }
        PunchStatusText.Text = "درخواستِ punch به سرور ارسال شد ...";
        try
        {
            await _client.RequestPunchAsync(target);
        }
        catch (Exception ex)
        {
            PunchStatusText.Text = "خطا: " + ex.Message;
        }
    }

    private void OnDisconnectUser(object sender, RoutedEventArgs e)
    {
        // A session found in the UDP host table is kicked with a message. Any other id goes to the
        // listener's disconnect.
        var sessionId = SessionRef.From(sender);
        if (sessionId == null) return;
        if (_udpHostSessions.TryGetValue(sessionId, out var udpSession))
            udpSession.Kick("اتصال توسط میزبان قطع شد.");
        else
            _listener.Disconnect(sessionId);
    }

    // پنجره‌ی جلسه‌ای که طرفش همزمان بیننده‌ی ما هم هست (یا صفحه را به اشتراک می‌گذارد) از ضبط کنار گذاشته می‌شود تا حلقه‌ی تصویر پیش نیاید.
    private void UpdateLoopGuard()
    {
        // Collects every viewer name, machine name and endpoint of our connected viewers. Each
        // session window whose peer id overlaps one of them, or that is sharing its screen, is
        // excluded from capture. All other windows are set back to included.
        try
        {
            var remotes = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var info in _connected)
            {
                if (!string.IsNullOrEmpty(info.ViewerName))
                    remotes.Add(info.ViewerName);
                if (!string.IsNullOrEmpty(info.MachineName))
                    remotes.Add(info.MachineName);
                if (!string.IsNullOrEmpty(info.RemoteEndpoint))
                    remotes.Add(info.RemoteEndpoint);
            }

            foreach (Window w in Application.Current.Windows)
            {
                if (w is not RemoteSessionWindow rsw) continue;
                var peerId = rsw.PeerIdForThumbnail ?? "";
                var exclude = false;
                if (!string.IsNullOrEmpty(peerId))
                {
                    foreach (var r in remotes)
                    {
                        // Matching is case-insensitive substring containment in either direction.
                        // For example, peer "desk-7" matches a viewer machine named "DESK-7".
                        if (r.Contains(peerId, StringComparison.OrdinalIgnoreCase)
                            || peerId.Contains(r, StringComparison.OrdinalIgnoreCase))
                        { exclude = true; break; }
                    }
                }
                if (rsw.IsSharingScreen) exclude = true;
                CaptureExclusion.SetExcluded(rsw, exclude);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and never thrown, so a failed check leaves earlier exclusion
            // settings as they were.
            AppLog.Log("LOOP", "بررسیِ حلقه ناموفق: " + ex.Message);
        }
    }
}
