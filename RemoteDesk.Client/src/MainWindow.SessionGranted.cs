/*
 * Picks a connection route once the server grants a session, trying in order: relay when the peer
 * sits behind a gateway or the force-relay test mode is on; a LAN probe when both sides share a
 * public IP; a direct TCP probe; and finally NAT hole punching with a relay fallback. After every
 * await, the method compares a captured `_connectGen` and the `_connectCancelled` flag, and stops
 * if either shows the attempt is no longer current. The LAN and direct routes open a
 * `RemoteSessionWindow`, log the connection and attach a close handler the same way.
 */
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Session;
using System.Windows;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    // پس از دریافتِ مجوزِ جلسه: مسیرِ اتصال انتخاب می‌شود (گیت‌وی/رله، LAN، مستقیم، NAT)
    private async void OnSessionGranted(SessionGrant grant)
    {
        // The token is cached per peer, with a null token stored as an empty string; a grant with
        // an empty `PeerId` caches nothing.
        if (!string.IsNullOrEmpty(grant.PeerId))
            _sessionTokens[grant.PeerId] = grant.Token ?? "";

        // Snapshot of the attempt generation, re-checked after each await; if `_connectGen` has
        // moved on or `_connectCancelled` is set, this grant's result is dropped.
        var gen = _connectGen;
        if (_connectCancelled || gen != _connectGen) return;

        UpdateConnectStep("در حال بررسی مسیر اتصال (محلی/مستقیم/اینترنت) ...");
        // The match is exact and case-sensitive, so any value other than "H264" (including "h264"
        // or null) selects JPEG.
        var codec = _book.Data.DefaultCodec == "H264" ? FrameCodec.H264 : FrameCodec.Jpeg;
        AppLog.Log("VIEWER", $"▶ درخواستِ جلسه: کدک={codec}، کیفیت={_book.Data.DefaultQuality}، fps={_book.Data.DefaultFps}");
        var settings = new SessionSettingsPayload(_book.Data.DefaultQuality, _book.Data.DefaultFps, 0, codec);

        // مقصد پشتِ گیت‌ویِ سازمانی است (آدرسِ مستقیم ندارد) → فقط رله
        var behindGateway = grant.PeerPort == 0 && string.IsNullOrEmpty(grant.PeerIp)
            && (RemoteDesk.Shared.Gateway.GatewayAddress.IsGatewayAddress(grant.PeerId) || (_client?.IsGateway ?? false));
        // A peer with port 0 and no IP has no direct address, so this route uses only the relay. A
        // relay failure shows the rejection and returns without trying LAN, direct or NAT.
        if (behindGateway && _client != null)
        {
            AppLog.Log("RELAY", "مقصدِ " + grant.PeerId + " پشتِ گیت\u200Cویِ سازمانی است — اتصال از طریقِ رله.");
            UpdateConnectStep("اتصال از طریقِ گیت\u200Cویِ سازمانی ...");
            // Set before the request so the relay counts as attempted even if `RequestRelayAsync`
            // throws.
            _relayAttempted = true;
            try
            {
                await _client.RequestRelayAsync(grant.PeerId);
            }
            catch (Exception ex)
            {
                AppLog.Log("RELAY", "درخواستِ رله ناموفق: " + ex.Message);
                ShowConnectRejected("اتصال ناموفق", "سرورِ رله پاسخ نداد.\n\n" + ex.Message);
            }
            return;
        }

        // حالتِ تستِ «فقط رله»
        if (_book.Data.ForceRelay && _client != null)
        {
            // The test mode skips every LAN and peer-to-peer probe. Like the gateway route, it
            // returns whether or not the relay request succeeds.
            AppLog.Log("RELAY", "🧪 حالتِ تست «فقط رله» روشن است — LAN و P2P امتحان نمی\u200Cشوند؛ درخواستِ رله برای " + grant.PeerId + ".");
            UpdateConnectStep("🧪 حالتِ تست: اتصال فقط از طریقِ سرورِ رله ...");
            _relayAttempted = true;
            try
            {
                await _client.RequestRelayAsync(grant.PeerId);
            }
            catch (Exception ex)
            {
                AppLog.Log("RELAY", "درخواستِ رله ناموفق: " + ex.Message);
                ShowConnectRejected("اتصال ناموفق", "سرورِ رله پاسخ نداد (حالتِ تستِ «فقط رله» روشن است).\n\n" + ex.Message);
            }
            return;
        }

        // هر دو پشتِ یک IP عمومی‌اند → آدرس‌های محلیِ طرفِ مقابل امتحان می‌شوند
        var myPublicIp = _nat?.PublicEndPoint?.Address.ToString();
        // `samePublicIp` is false whenever the NAT public endpoint is unknown, which skips the LAN
        // attempt entirely.
        var samePublicIp = myPublicIp != null && myPublicIp == grant.PeerIp;
        var ownIps = NetworkInfo.GetAllLocalIPv4().Select(a => a.Ip.ToString()).ToHashSet();
        var lanCandidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(grant.PeerLocalIp))
            lanCandidates.Add(grant.PeerLocalIp.Trim());
        foreach (var ip in (grant.PeerLocalIps ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!lanCandidates.Contains(ip))
                lanCandidates.Add(ip);
        }
        lanCandidates.RemoveAll(ownIps.Contains);

        if (samePublicIp && lanCandidates.Count > 0)
        {
            UpdateConnectStep("هر دو در یک شبکه\u200Cاند؛ اتصالِ محلی (LAN) ...");
            // A null result means no candidate answered on `PeerPort`; execution then falls
            // through to the direct probe below.
            var lanIp = await FirstTcpReachableAsync(lanCandidates, grant.PeerPort, 800);
            AppLog.Log("FLOW", $"probe LAN به {string.Join("، ", lanCandidates)} (پورت {grant.PeerPort}) → " + (lanIp != null ? "موفق از " + lanIp : "ناموفق"));
            if (_connectCancelled || gen != _connectGen) return;

            if (lanIp != null)
            {
                // The approval entry for this peer is removed before the session window is
                // created.
                _viewerApproved.Remove(grant.PeerId);
                var lanSession = new RemoteSessionWindow(lanIp, grant.PeerPort, grant.Token ?? "", "", _book.Data.MyDisplayName,
                    Environment.MachineName, settings, grant.PeerId, ViewerSecretFor(grant.PeerId));
                lanSession.PeerIdForThumbnail = grant.PeerId;
                AttachAutoReconnect(lanSession, grant.PeerId);
                lanSession.FileSpeedLimit = _book.Data.FileSpeedLimit;
                lanSession.ScreenshotSaveDir = _book.Data.ScreenshotPath;
                var lanStart = DateTime.Now;
                var lanPeerName = ResolvePeerName(grant.PeerId);
                LogConnection(new ConnectionRecord
                {
                    PeerId = grant.PeerId,
                    PeerName = lanPeerName,
                    Direction = "Outgoing",
                    StartedAt = lanStart,
                    ConnectionType = "LAN"
                });
                // The handler captures the grant, the connection type and the start time, so the
                // close handling can match the record logged above.
                lanSession.SessionClosed += () => OnOutgoingSessionClosed(grant, "LAN", lanStart);
                lanSession.Show();
                UpdateLoopGuard();
                HideConnectOverlay();
                CommitSavedPassword(grant.PeerId);
                SetStatus("اتصال محلی (LAN) به " + grant.PeerId + ".", true);
                return;
            }
        }

        // اتصالِ مستقیمِ TCP به آدرسِ اعلام‌شده
        var directOk = await TryTcpReachable(grant.PeerIp, grant.PeerPort, 1000);
        if (_connectCancelled || gen != _connectGen) return;
        AppLog.Log("FLOW", $"probe مستقیم TCP به {grant.PeerIp}:{grant.PeerPort} → " + (directOk ? "موفق (LAN)" : "ناموفق (اینترنت/NAT)"));

        if (directOk)
        {
            _viewerApproved.Remove(grant.PeerId);
            var session = new RemoteSessionWindow(grant.PeerIp, grant.PeerPort, grant.Token ?? "", "", _book.Data.MyDisplayName,
                Environment.MachineName, settings, grant.PeerId, ViewerSecretFor(grant.PeerId));
            session.PeerIdForThumbnail = grant.PeerId;
            AttachAutoReconnect(session, grant.PeerId);
            session.FileSpeedLimit = _book.Data.FileSpeedLimit;
            session.ScreenshotSaveDir = _book.Data.ScreenshotPath;
            var tcpStart = DateTime.Now;
            var peerName = ResolvePeerName(grant.PeerId);
            LogConnection(new ConnectionRecord
            {
                PeerId = grant.PeerId,
                PeerName = peerName,
                Direction = "Outgoing",
                StartedAt = tcpStart,
                ConnectionType = "TCP"
            });
            session.SessionClosed += () => OnOutgoingSessionClosed(grant, "TCP", tcpStart);
            session.Show();
            UpdateLoopGuard();
            HideConnectOverlay();
            CommitSavedPassword(grant.PeerId);
            SetStatus("اتصال مستقیم به " + grant.PeerId + ".", true);
            return;
        }

        // NAT: درخواستِ hole punching از سرور؛ در صورتِ گیر کردن، رله
        UpdateConnectStep("اتصال مستقیم ممکن نشد؛ در حال برقراری از راه اینترنت (NAT) ...");
        // Without a signalling client, neither punching nor relay is possible, so the method
        // returns with the connect step text as the last feedback.
        if (_client == null) return;

        AppLog.Log("FLOW", "درخواست punch به سرور برای " + grant.PeerId);
        try
        {
            await _client.RequestPunchAsync(grant.PeerId);
        }
        catch (Exception ex)
        {
            // A punch error is shown to the user, but execution continues to the relay fallback
            // below.
            ShowConnectRejected("اتصال ناموفق", "خطای NAT: " + ex.Message);
        }
        // Started without awaiting, so `OnSessionGranted` finishes while the fallback watches this
        // peer on its own.
        _ = FallbackToRelayIfStuck(grant.PeerId);
    }

    /// <summary>
    /// The fields mirror the Win32 MONITORINFO layout in declaration order; reordering them would
    /// break marshalling. By Win32 convention, `cbSize` must hold the struct size before the call.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Same field order as the Win32 RECT, with the four edges in pixels; `Right` and `Bottom` are
    /// edges, not width and height.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
