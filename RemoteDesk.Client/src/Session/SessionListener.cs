using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// گوش‌دادن میزبان. هر نما (viewer) یک جلسه‌ی مستقل است.
    /// </summary>
    public sealed class SessionListener : IDisposable
    {
        public int ActualPort { get; private set; }

        public event Action<string>? Log;

        /// <summary>
        /// اعتبارسنجی اثباتِ رمزِ اتصال‌های مستقیم: یک چالشِ تازه به هر
        /// اتصال می‌رسد و نما به آن پاسخ می‌دهد — بدونِ ارسالِ خودِ رمز.
        /// ورودی: (چالش، پاسخِ نما)؛ خروجی: حساب یا null.
        /// </summary>
        public Func<string, string, string?>? DirectProofValidator { get; set; }

        /// <summary>
        /// اعتبارسنجی رمزِ اتصال‌های مستقیم — فقط برای سازگاری با نماهای
        /// قدیمی که هنوز هَشِ خام می‌فرستند.
        /// </summary>
        public Func<string, bool>? PasswordValidator { get; set; }

        /// <summary>حسابِ مربوط به یک تُکنِ مجاز.</summary>
        public Func<string, string?>? AuthSecretForToken { get; set; }

        /// <summary>
        /// درخواستِ تأییدِ اتصالِ مستقیم بدونِ رمز (ورودِ (نام، دستگاه، آدرس)،
        /// خروجی اجازه). وقتی تنظیم نشده، هیچ اتصالی بدونِ رمز پذیرفته نمی‌شود.
        /// </summary>
        public Func<string, string, string, bool>? ApprovalHandler { get; set; }

        /// <summary>فهرست نماهای فعلی تغییر کرد.</summary>
        public event Action<IReadOnlyList<ActiveSessionInfo>>? SessionsChanged;

        /// <summary>پیام گفت‌وگو از یک نما.</summary>
        public event Action<HostSession, string>? SessionChat;

        /// <summary>پیشرفتِ انتقالِ پرونده از همهٔ نماها.</summary>
        public event Action<TransferProgress>? SessionFileProgress;

        /// <summary>
        /// سقفِ سرعتِ پرونده برای هر نشست، بر حسبِ بایت در ثانیه.
        /// </summary>
        public long FileSpeedLimit { get; set; } = 1 * 1024 * 1024;

        /// <summary>
        /// Tries ports preferredPort up to preferredPort + attempts - 1 on all interfaces, so 9000
        /// with 20 attempts tries 9000 to 9019. ActualPort holds the port that bound.
        /// </summary>
        public void Start(int preferredPort, int attempts = 20)
        {
            // اگر پورت ترجیحی اشغال بود، پورت‌های بعدی امتحان می‌شوند.
            for (var port = preferredPort; port < preferredPort + attempts; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    _listener = listener;
                    ActualPort = port;
                    break;
                }
                catch (SocketException) { _listener = null; }
            }
            if (_listener is null)
                throw new InvalidOperationException("پورت آزادی برای گوش‌دادن پیدا نشد.");
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => AcceptLoop(_cts.Token));
            Log?.Invoke($"در حال گوش‌دادن روی پورت {ActualPort}");
        }

        /// <summary>
        /// ثبت یک تُکنِ یک‌بار مصرف برای اتصالِ بعدی؛ اعتبار حدود دو دقیقه.
        /// </summary>
        public void Authorize(string token)
        {
            // Registering the same token again overwrites and re-arms its expiry.
            _authorized[token] = DateTime.UtcNow.AddMinutes(2);
        }

        /// <summary>قطع یک نما توسط خودِ میزبان.</summary>
        public void Disconnect(string sessionId)
        {
            HostSession? session;
            lock (_sessions) session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            // An unknown id does nothing. Kick runs outside the lock.
            session?.Kick("اتصال توسط میزبان قطع شد.");
        }

        /// <summary>دسترسی به نشستِ فعلی برای پیام و پرونده (بدون لیست‌کردن همه).</summary>
        public HostSession? TryGetSession(string sessionId)
        {
            lock (_sessions) return _sessions.FirstOrDefault(s => s.Id == sessionId);
        }

        /// <summary>
        /// Cancellation from Dispose ends the loop quietly. Any other error ends it after logging,
        /// and no further connections are accepted.
        /// </summary>
        private async Task AcceptLoop(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var client = await _listener!.AcceptTcpClientAsync(ct);
                    // دست‌دادنِ هر اتصال در نخِ خودش: یک نما که رمز یا
                    // تُکن اشتباه می‌فرستد، نباید جلوی قبول‌کردنِ دیگران را
                    // بگیرد.
                    _ = Task.Run(() => HandleClient(client));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log?.Invoke("شنونده: " + ex.Message); }
        }

        /// <summary>
        /// Every path must call EndHandshake exactly once for an ip that BeginHandshake admitted.
        /// The handshakeCounted flag and the finally block enforce this.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            var ip = ClientGuard.IpOf(client.Client.RemoteEndPoint);
            if (!ClientGuard.BeginHandshake(ip))
            {
                client.Dispose();
                return;
            }
            var handshakeCounted = true;
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                HelloPayload hello;
                try
                {
                    // A viewer that sends nothing within HelloTimeout gets an IOException and is
                    // recorded as slow-hello, not bad-hello.
                    stream.ReadTimeout = (int)ClientGuard.HelloTimeout.TotalMilliseconds;
                    // A reachability probe (connect, then close without a byte) earns no strike. The
                    // peek's timeout is a SocketException and counts as slow-hello too.
                    if (client.Client.Receive(new byte[1], SocketFlags.Peek) == 0)
                    {
                        client.Dispose();
                        return;
                    }
                    var (type, payload) = SessionProtocol.Read(stream);
                    if (type != SessionMessageType.Hello)
                        throw new InvalidDataException("اولین پیام Hello نبود");
                    hello = HelloPayload.Decode(payload);
                    // Cleared after Hello so the long-lived session stream does not inherit the
                    // handshake timeout.
                    stream.ReadTimeout = Timeout.Infinite;
                }
                catch (Exception ex)
                {
                    ClientGuard.BadHello(ip, ex is IOException or SocketException ? "slow-hello" : "bad-hello");
                    Log?.Invoke("🛡 دست‌دادنِ نامعتبر از " + ip + ": " + ex.Message);
                    client.Dispose();
                    return;
                }

                // هر تُکن پس از بررسی از فهرستِ مجازها حذف می‌شود.
                string? directAccount = null;
                bool accepted;
                if (!string.IsNullOrEmpty(hello.Token))
                {
                    accepted = IsTokenValid(hello.Token);
                    if (!accepted) ClientGuard.BadHello(ip, "bad-token");
                }
                else if (hello.PasswordHash == PasswordHasher.DirectChallengeMarker
                         && DirectProofValidator is not null)
                {
                    // اثباتِ چالش/پاسخ: یک چالشِ تازه به هر اتصال.
                    string nonce = Convert.ToHexString(
                        RandomNumberGenerator.GetBytes(16));
                    // 16 random bytes give a 32-character hex challenge. The proof is accepted
                    // only if it echoes this exact challenge, so a proof recorded from another
                    // connection fails.
                    SessionProtocol.Write(stream, SessionMessageType.Challenge,
                        Encoding.ASCII.GetBytes(nonce));
                    try
                    {
                        // Waits 15 s for the proof. A timeout or malformed reply leaves
                        // directAccount null and counts as a bad password.
                        stream.ReadTimeout = 15000;
                        var (proofType, proofBytes) = SessionProtocol.Read(stream);
                        stream.ReadTimeout = Timeout.Infinite;
                        if (proofType == SessionMessageType.ChallengeResponse
                            && PasswordHasher.TryParseProof(
                                Encoding.ASCII.GetString(proofBytes),
                                out var chal, out var resp)
                            && chal == nonce)
                            directAccount = DirectProofValidator(nonce, resp);
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"پاسخِ چالش از {ip} نرسید: {ex.Message}");
                    }
                    accepted = directAccount is not null;
                    if (!accepted) ClientGuard.BadPassword(ip);
                }
                else if (!string.IsNullOrEmpty(hello.PasswordHash))
                {
                    // روشِ قدیمیِ رمز (خودِ هَشِ خام). همچنان می‌پذیریم تا
                    // نماهای قدیمی وصل شوند، اما هشدار ثبت می‌شود.
                    accepted = PasswordValidator?.Invoke(hello.PasswordHash) ?? false;
                    // A legacy hash is accepted but never treated as proof of ownership (see
                    // accountIsProof).
                    if (!accepted) ClientGuard.BadPassword(ip);
                    else Log?.Invoke($"⚠ اتصالِ مستقیم از {ip} با روشِ قدیمیِ رمز (نسخه‌ی قدیمیِ بیننده).");
                }
                else
                {
                    // اتصال بدون رمز: میزبان باید درخواست را تأیید کند.
                    var remoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "?";
                    if (ApprovalHandler is null)
                    {
                        Log?.Invoke("⚠ ApprovalHandler وصل نشده — اتصالِ بدونِ رمز رد شد.");
                        accepted = false;
                    }
                    else if (!ClientGuard.AllowApprovalPrompt(ip))
                    {
                        Log?.Invoke($"🛡 درخواستِ تأییدِ پیاپی از {ip} — خودکار رد شد.");
                        accepted = false;
                    }
                    else
                    {
                        Log?.Invoke($"درخواستِ اتصالِ مستقیم از {remoteEndpoint} — در انتظارِ تأیید ...");
                        // This call blocks this connection's thread until the host answers, which
                        // is why each connection gets its own task.
                        accepted = ApprovalHandler(hello.ViewerName ?? "", hello.MachineName ?? "", remoteEndpoint);
                    }
                }

                // دست‌دادن تمام شد.
                ClientGuard.EndHandshake(ip);
                // Cleared right after the explicit call so the finally block does not release the
                // handshake a second time.
                handshakeCounted = false;

                if (!accepted)
                {
                    try
                    {
                        SessionProtocol.Write(stream, SessionMessageType.EndSession,
                            ByePayload.Encode("اتصال رد شد (توکن یا رمز نامعتبر)."));
                    }
                    catch { }
                    Log?.Invoke("اتصال ورودی رد شد (توکن/رمز نامعتبر).");
                    client.Dispose();
                    return;
                }

                // Besides the token or proof account, a legacy hash itself becomes the account,
                // with accountIsProof false.
                var endpoint = client.Client.RemoteEndPoint?.ToString() ?? "?";
                var channel = new TcpChannel(client);
                // حساب از سه راه می‌آید: اثباتِ چالش/پاسخ، روشِ قدیمیِ رمز،
                // یا حسابی که برای تُکن ثبت شده است.
                string? account = string.IsNullOrEmpty(hello.Token)
                    ? directAccount
                        ?? (!string.IsNullOrEmpty(hello.PasswordHash)
                            && hello.PasswordHash != PasswordHasher.DirectChallengeMarker
                                ? hello.PasswordHash : null)
                    : AuthSecretForToken?.Invoke(hello.Token);
                // حسابِ تُکن یا اثباتِ چالش/پاسخ، مالکیتِ واقعی است.
                var accountIsProof = account is not null
                    && (!string.IsNullOrEmpty(hello.Token) || directAccount is not null);
                // FileSpeedLimit is copied here, so a later change affects only sessions created
                // afterwards.
                var session = new HostSession(channel, endpoint, hello.Settings,
                    hello.ViewerName, hello.MachineName, account, accountIsProof)
                { StartStrategy = hello.Quality, FileSpeedLimit = FileSpeedLimit };
                // Handlers are attached and the session is listed before Start, so no early event
                // is missed and Ended always finds it in the list.
                session.Log += m => Log?.Invoke(m);
                session.Ended += OnSessionEnded;
                session.ChatReceived += text => SessionChat?.Invoke(session, text);
                session.FileProgress += p => SessionFileProgress?.Invoke(p);
                lock (_sessions) _sessions.Add(session);
                RaiseSessions();
                session.Start();
                Log?.Invoke($"جلسه‌ی میزبان آغاز شد: {session.Info.ViewerName} ({session.Info.MachineName})");
            }
            catch (Exception ex)
            {
                Log?.Invoke("اتصال ورودی: " + ex.Message);
                try { client.Dispose(); } catch { }
            }
            finally
            {
                if (handshakeCounted) ClientGuard.EndHandshake(ip);
            }
        }

        private void OnSessionEnded(HostSession session)
        {
            lock (_sessions) _sessions.Remove(session);
            RaiseSessions();
        }

        private void RaiseSessions()
        {
            List<ActiveSessionInfo> snapshot;
            // Snapshot taken under the lock so subscribers run without holding it.
            lock (_sessions) snapshot = _sessions.Select(s => s.Info).ToList();
            SessionsChanged?.Invoke(snapshot);
        }

        /// <summary>
        /// Public callers consume the token too, and an unknown token costs about 2 s of waiting.
        /// </summary>
        public bool ValidateToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            return IsTokenValid(token);
        }

        /// <summary>
        /// بررسی و مصرفِ یک تُکن. اگر تُکن هنوز ثبت نشده باشد، تا حدود دو
        /// ثانیه منتظر ثبتِ آن می‌ماند.
        /// </summary>
        private bool IsTokenValid(string token)
        {
            // Polls 20 times at 100 ms, about 2 s, for a viewer that connects before Authorize has
            // run. A found token is removed even if expired, so each token is checked only once.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                // Finding and removing is one step, so two connections with the same token cannot
                // both find it.
                if (_authorized.TryRemove(token, out var expires))
                    return expires > DateTime.UtcNow;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            lock (_sessions)
            {
                // A copy: a session's Ended may remove it from the list while it is disposed.
                foreach (var s in _sessions.ToArray()) s.Dispose();
                _sessions.Clear();
            }
        }

        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private readonly ConcurrentDictionary<string, DateTime> _authorized = new();
        private readonly List<HostSession> _sessions = new();
    }
}
