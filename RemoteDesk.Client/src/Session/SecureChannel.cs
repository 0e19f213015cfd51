using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Session;
using Timer = System.Threading.Timer;

namespace RemoteDesk.Client.Session;

/// <summary>
/// رمزنگاریِ سرتاسریِ جلسه — لایهٔ زیرِ همهٔ پیام‌ها.
///
/// طراحی: دست‌دادنِ ECDH (P-256) هنگام برقراریِ جلسه، سپس AES-256-GCM برای همهٔ پیام‌ها.
/// کلیدِ هر جهت از مشترکِ خام با HKDF(ترانسکریپت) مشتق می‌شود تا فقط برای این جلسه ارزش داشته
/// باشد. شُمارندهٔ نانس در هر فریم بالا می‌رود.
///
/// اگر رمزنگاری ممکن نباشد (این سیستم یا طرفِ مقابل آن را ندارد، یا تبادلِ کلید نرسد)، جلسه
/// فقط با تأییدِ صریحِ کاربر (یا حالتِ سازگاریِ ناامن) بدونِ رمزنگاری ادامه می‌یابد؛ وگرنه قطع می‌شود.
/// </summary>
public sealed class SecureChannel : IMessageChannel
{
    /// <summary>
    /// آیا این ویندوز رمزنگاریِ AES-GCM دارد؟
    /// یک بار با یک دست‌دادن و رمزنگاریِ آزمایشی امتحان می‌کنیم و نتیجه را نگه می‌داریم.
    /// </summary>
    public static bool CryptoSupported
    {
        get
        {
            if (_cryptoSupported is { } cached)
                return cached;

            bool ok = false;
            try
            {
                using var a = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                using var b = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                byte[] z = a.DeriveRawSecretAgreement(b.PublicKey);
                // The probe uses the same primitives as the real handshake: P-256, HKDF-SHA256 and
                // AES-GCM with a 16-byte tag.
                using var aes = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, new byte[32], "peldenor-probe"u8.ToArray()), TagSize);
                byte[] nonce = new byte[NonceSize], tag = new byte[TagSize], ct = new byte[3], pt = new byte[3];
                aes.Encrypt(nonce, new byte[] { 1, 2, 3 }, ct, tag);
                aes.Decrypt(nonce, ct, tag, pt);
                ok = pt[0] == 1 && pt[1] == 2 && pt[2] == 3;
            }
            catch (Exception e)
            {
                AppLog.Log("SECURE", "رمزنگاریِ سرتاسری روی این ویندوز در دسترس نیست: " + e.Message);
                ok = false;
            }
            _cryptoSupported = ok;
            return ok;
        }
    }

    /// <summary>
    /// These types may travel raw in either direction, even after encryption is up.
    /// </summary>
    private static bool PlainAllowed(SessionMessageType t)
        => t is SessionMessageType.ConnectRequestResult or SessionMessageType.DesktopStarted
                or SessionMessageType.MachineAccessResult or SessionMessageType.KeyExchange
                // The upgrade messages travel below both SecureChannels (on the MigratingChannel).
                or SessionMessageType.UpgradeOffer or SessionMessageType.UpgradeAccept or SessionMessageType.UpgradeProbe;

    /// <summary>
    /// کدام پیام‌های خام میان بیننده و میزبان پیش از برقراریِ رمزنگاری هم مجاز هستند؟
    /// </summary>
    private static bool ViewerPreSecureAllowed(SessionMessageType t)
        => PlainAllowed(t) || t is SessionMessageType.ConnectRequest or SessionMessageType.ClientHello
                or SessionMessageType.ServerHello or SessionMessageType.KeepAlive
                or SessionMessageType.MachineHello or SessionMessageType.MachineAccess
                // The host reads Hello and answers Challenge/EndSession before its SecureChannel exists.
                or SessionMessageType.Hello or SessionMessageType.Challenge
                or SessionMessageType.ChallengeResponse or SessionMessageType.EndSession;

    private static bool? _cryptoSupported;

    /// <summary>
    /// تصمیمِ کاربر دربارهٔ «ادامهٔ بدونِ رمزنگاری» را «یک‌بار» می‌خواهیم و بعد همیشه همان را
    /// برمی‌گردانیم.
    /// </summary>
    private readonly object _decisionGate = new();

    private int _downgradeDecision;   // 0 = پرسیده نشده، 1 = پذیرفته شد، 2 = رد شد

    private bool ApproveDowngrade(string reason)
    {
        lock (_decisionGate)
        {
            // Once recorded, the answer is returned for the rest of the session without asking
            // again.
            if (_downgradeDecision != 0)
                return _downgradeDecision == 1;   // بدونِ پرسشِ دوباره
            // Returns false without recording anything, so a later call can still ask.
            if (_secure)
                return false;                     // رمزنگاری برقرار است؛ تنزل نمی‌کنیم

            bool ok;
            if (AllowInsecureCompat)
            {
                ok = true;
                AppLog.Log("SECURE", $"⚠ «حالتِ سازگاریِ ناامن» روشن است — جلسه بدونِ رمزنگاری ادامه می‌یابد. علت: {reason}");
            }
            else
            {
                ok = false;
                var ask = InsecureApproval;
                if (ask is not null)
                {
                    // The prompt runs while _decisionGate is held, so concurrent callers wait for
                    // the same answer. A throwing callback counts as a refusal.
                    try { ok = ask(reason); } catch { ok = false; }
                }
                AppLog.Log("SECURE", ok
                    ? $"⚠ کاربر صریحاً اجازه داد جلسه بدونِ رمزنگاری ادامه یابد. علت: {reason}"
                    : $"⛔ ادامه‌ی بدونِ رمزنگاری تأیید نشد — جلسه قطع می‌شود. علت: {reason}");
            }
            // خودِ تصمیم ثابت می‌ماند تا کلِ جلسه همیشه یک حالت داشته باشد.
            _downgradeDecision = ok ? 1 : 2;
            return ok;
        }
    }

    /// <summary>جلسهٔ ناامن تأیید نشد — اعلام به صفحهٔ ارتباط و پایان همان جا.</summary>
    private void RefuseInsecure(string reason)
    {
        try { InsecureRefused?.Invoke(reason); } catch { }
        FailAuth($"اتصالِ امن برقرار نشد و ادامه‌ی بدونِ رمزنگاری تأیید نشد — {reason}");
    }

    /// <summary>ادامهٔ بدونِ رمزنگاری رد شد — صفحهٔ ارتباط علت را نشان می‌دهد.</summary>
    public event Action<string>? InsecureRefused;
    public static Func<string, bool>? InsecureApproval { get; set; }

    /// <summary>
    /// اجازهٔ ادامهٔ بدونِ رمزنگاری بدونِ پرسش از کاربر.
    /// </summary>
    public static bool AllowInsecureCompat { get; set; }

    /// <summary>کدِ تأییدِ هویت (SAS) این جلسه — پس از برقراری. کاربر عیناً با طرف‌مقابل مقایسه می‌کند.</summary>
    public string? SecurityCode { get; private set; }

    /// <summary>کدِ ۶ رقمی از روی ترانسکریپت — برای مقایسهٔ چشمی با طرفِ مقابل.</summary>
    private static string ComputeSecurityCode(byte[] transcript)
    {
        Span<byte> h = stackalloc byte[32];
        SHA256.HashData(Encoding.ASCII.GetBytes("peldenor-sas-v1|" + Convert.ToHexString(transcript)), h);
        // The first 4 hash bytes, big-endian, are reduced mod 1,000,000. D6 keeps leading zeros,
        // so 42 shows as "000 042". The code depends only on the transcript, so both sides show
        // the same digits.
        uint n = BinaryPrimitives.ReadUInt32BigEndian(h) % 1000000u;
        var s = n.ToString("D6");
        return s[..3] + " " + s[3..];   // 3-3 تا خوانا باشد
    }

    /// <summary>طرفِ مقابل رمزنگاری نمی‌کند — اطلاع به بالا تا بفهمیم.</summary>
    public event Action? PeerCannotEncrypt;

    /// <summary>آیا تبادلِ کلید تمام شده و جلسه رمزنگاری می‌شود؟</summary>
    public bool IsEncrypted => _secure;

    /// <summary>
    /// آیا هویتِ طرفِ مقابل با تأییدِ کلید (HMAC با رمزِ جلسه) تأیید شده؟
    /// false یعنی یا بدونِ رمزِ جلسه وصل شده‌ایم، یا هنوز تأیید نشده است.
    /// </summary>
    public bool IsAuthenticated => _confirmed;

    /// <summary>
    /// وضعیتِ تأییدِ کلید — تا نوارِ وضعیت بتواند میان «رمزنگاری نیست» و
    /// «رمزنگاری هست ولی هویت با رمز تأیید نشده» فرق بگذارد.
    /// </summary>
    public KeyAuthState AuthState { get; private set; }

    public event Action<KeyAuthState>? AuthStateChanged;

    /// <summary>
    /// Handlers run only on a real change; their exceptions are swallowed.
    /// </summary>
    private void SetAuthState(KeyAuthState s)
    {
        if (AuthState == s) return;
        AuthState = s;
        try { AuthStateChanged?.Invoke(s); } catch { }
    }
    public event Action<bool>? SecurityChanged;

    private readonly IMessageChannel _inner;
    private readonly bool _isHost;

    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _myPub;

    private readonly object _sendLock = new();
    private AesGcm? _sendAes;
    private AesGcm? _recvAes;

    private readonly byte[] _noncePrefix = RandomNumberGenerator.GetBytes(4);
    private ulong _sendCounter;

    private readonly List<(SessionMessageType Type, byte[] Payload)> _pending = new();
    private int _plainDropped;
    private int _encryptedSeen;
    private volatile bool _secure;
    private volatile bool _plaintextFallback;
    private bool _handshakeStarted;
    private Timer? _fallbackTimer;

    private bool _warnedPlain;
    private bool _warnedTamper;
    private bool _warnedPreSecure;

    // === تأییدِ کلید با رمزِ جلسه ===
    //
    // هر طرف پس از تبادلِ کلید، HMAC(رمزِ جلسه، نقش ‖ ترانسکریپت) را رمزنگاری‌شده می‌فرستد.
    // بدونِ دانستنِ رمز هیچ‌کس نمی‌تواند آن را درست بسازد؛ پس کسی که سرِ راه تبادلِ کلید را
    // جدا جدا با هر طرف انجام دهد، لو می‌رود.

    private readonly string? _authSecret;   // بی‌فاصله و بزرگ‌حرف — فقط داخل حافظه
    private readonly bool _requireAuth;     // جلسهٔ با رمز — ناموفق = قطع، نه «بدون رمز ادامه»
    private byte[]? _transcript;
    private volatile bool _confirmed;
    private Timer? _confirmTimer;

    public SecureChannel(IMessageChannel inner, bool isHost, string? authSecret = null, bool requireAuth = false)
    {
        _inner = inner;
        _isHost = isHost;
        // An empty secret counts as no secret. Trimming and upper-casing mean both sides must type
        // the same characters, ignoring case and outer spaces, to get the same MAC.
        _authSecret = string.IsNullOrEmpty(authSecret) ? null : authSecret.Trim().ToUpperInvariant();
        // A password requirement only takes effect when a secret is actually present.
        _requireAuth = requireAuth && _authSecret is not null;
        _myPub = _ecdh.ExportSubjectPublicKeyInfo();

        if (!isHost)
        {
            // The viewer timer only logs. It never downgrades and never sends anything raw.
            _fallbackTimer = new Timer(_ =>
            {
                if (_secure || _plaintextFallback)
                    return;
                AppLog.Log("SECURE", "⏳ تبادلِ کلید از میزبان هنوز نرسیده (شاید منتظرِ تأییدِ کاربرِ میزبان است) — تا روشن شدنِ وضعیت، چیزی خام فرستاده نمی‌شود.");
            }, null, TimeSpan.FromSeconds(8), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// سمتِ میزبان تبادلِ کلید را آغاز می‌کند؛ اگر بیننده در ۶ ثانیه پاسخ ندهد،
    /// فقط با تأییدِ صریح بدونِ رمزنگاری ادامه می‌دهد.
    /// </summary>
    public void BeginHandshake()
    {
        if (!_isHost)
            return;
        if (!CryptoSupported)
        {
            // این سیستم رمزنگاری را پشتیبانی نمی‌کند. مارکری می‌فرستیم تا بیننده
            // بفهمد «بلد نیست» و بی‌معطلی خودش را بدونِ رمزنگاری اعلام کند (نه ۶ ثانیه انتظارِ بیهوده).
            LocalCryptoUnsupported = true;
            // Marking the handshake as started makes Send queue non-plain messages until the
            // downgrade decision. Send errors on the marker are swallowed.
            lock (_sendLock)
            {
                _handshakeStarted = true;
                try { _inner.Send(SessionMessageType.KeyExchange, EncodeNoCrypto()); } catch { }
            }
            AppLog.Log("SECURE", "⚠ این سیستم (ویندوزِ قدیمی) رمزنگاریِ سرتاسری (AES-GCM) را ندارد.");
            // Approval runs on the thread pool because the callback may block on a user prompt.
            _ = Task.Run(() =>
            {
                if (!ApproveDowngrade("این سیستم (ویندوز ۷/۸٫۱) رمزنگاریِ سرتاسری را پشتیبانی نمی‌کند؛ محتوای جلسه روی شبکه قابلِ شنود خواهد بود"))
                {
                    RefuseInsecure("این سیستم (ویندوز ۷/۸٫۱) رمزنگاریِ سرتاسری را پشتیبانی نمی‌کند؛ محتوای جلسه روی شبکه قابلِ شنود خواهد بود");
                    return;
                }
                GoPlaintext();
            });
            return;
        }
        lock (_sendLock)
        {
            if (_handshakeStarted)
                return;
            _handshakeStarted = true;
            _inner.Send(SessionMessageType.KeyExchange, EncodeKeyExchange());
        }
        // If the viewer has not answered within 6 seconds, a password session ends. Any other
        // session asks the user. _secure is re-checked after the prompt because the exchange may
        // finish while the prompt is open.
        _fallbackTimer = new Timer(_ =>
        {
            if (_secure)
                return;
            if (_requireAuth)
            {
                // جلسهٔ با رمز: بدونِ تبادلِ کلید خام ادامه نمی‌دهیم.
                FailAuth("تبادلِ کلید از بیننده‌ای که با رمز پذیرفته شده نرسید (احتمالِ حمله‌ی تنزل) — جلسه قطع شد.");
                return;
            }
            if (_secure) return;
            if (!ApproveDowngrade("بیننده به تبادلِ کلیدِ رمزنگاری پاسخ نداد (نسخه‌ی قدیمیِ PeldeNor، یا کسی سرِ راه پیام‌ها را حذف کرده است)"))
            {
                if(!_secure) RefuseInsecure("بیننده به تبادلِ کلیدِ رمزنگاری پاسخ نداد (نسخه‌ی قدیمیِ PeldeNor، یا کسی سرِ راه پیام‌ها را حذف کرده است)");
                return;
            }
            if (_secure) return;   // تبادل در فاصلهٔ پرسش کامل شد — رمز بماند
            GoPlaintext();
        }, null, TimeSpan.FromSeconds(6), Timeout.InfiniteTimeSpan);
    }

    private void GoPlaintext()
    {
        lock (_sendLock)
        {
            if (_secure) return;
            _plaintextFallback = true;
            // The queue is sent raw, in its original order, under the lock. After this, Send
            // passes everything through raw.
            foreach (var (t, p) in _pending) { try { _inner.Send(t, p); } catch { } }
            _pending.Clear();
        }
        try { _fallbackTimer?.Dispose(); } catch { }
        SetAuthState(KeyAuthState.Unverified);
        try { SecurityChanged?.Invoke(false); } catch { }
    }

    /// <summary>
    /// سمتِ بیننده: رفتن به مسیر بدونِ رمزنگاری — فقط با تأییدِ صریح (یا سازگاریِ ناامنِ فعال).
    /// </summary>
    private bool ViewerGoPlainOrFail(string why)
    {
        if (_secure)
            return false;
        if (_plaintextFallback)
            return true;
        if (!ApproveDowngrade(why))
        {
            if (!_secure) RefuseInsecure(why);
            return false;
        }
        if (_secure)            // تبادل بین پرسش و پاسخ کامل شد — رمز بماند
            return false;
        GoPlaintext();
        return true;
    }

    /// <summary>طرفِ مقابل فقط بدونِ رمزنگاری حرف می‌زند — جلسه با تأییدِ صریحِ کاربر ادامه می‌یابد (یا رد).</summary>
    private void HandlePeerCannotEncrypt()
    {
        // Runs at most once per instance; later markers are ignored.
        if (_peerCannotEncryptHandled)
            return;
        _peerCannotEncryptHandled = true;
        if (_requireAuth)
        {
            FailAuth("طرفِ مقابل با رمز پذیرفته شده ولی می‌گوید رمزنگاری ندارد (احتمالِ حمله‌ی تنزل) — جلسه قطع شد.");
            return;
        }
        // Any OutOfBand frame counts here, even one that failed to open. After one arrives, a "no
        // encryption" claim is ignored rather than downgrading.
        if (_encryptedSeen > 0)
        {
            AppLog.Log("SECURE", "⛔ اعلامِ «رمزنگاری ندارم» پس از دریافتِ پیامِ رمزنگاری‌شده نادیده گرفته شد (احتمالِ تزریق).");
            return;
        }
        if (!ApproveDowngrade("سیستمِ مقابل اعلام کرد رمزنگاری ندارد (ویندوز ۷/۸٫۱ یا نسخه‌ی قدیمی — یا پیامِ جعلی در مسیر)"))
        {
            RefuseInsecure("سیستمِ مقابل اعلام کرد رمزنگاری ندارد (ویندوز ۷/۸٫۱ یا نسخه‌ی قدیمی — یا پیامِ جعلی در مسیر)");
            return;
        }
        lock (_sendLock)
        {
            // Ciphers are dropped under the lock, so Send cannot seal anything after this point.
            _secure = false; _sendAes = null; _recvAes = null;
            _plaintextFallback = true;
            foreach (var (t, p) in _pending) { try { _inner.Send(t, p); } catch { } }
            _pending.Clear();
        }
        try { _fallbackTimer?.Dispose(); } catch { }
        try { _confirmTimer?.Dispose(); } catch { }
        AppLog.Log("SECURE", "⚠ طرفِ مقابل (ویندوزِ قدیمی) رمزنگاریِ سرتاسری را ندارد — جلسه با تأییدِ صریح بدونِ رمزنگاری ادامه می‌یابد.");
        SetAuthState(KeyAuthState.Unverified);
        try { SecurityChanged?.Invoke(false); } catch { }
    }

    private bool _peerCannotEncryptHandled;

    private byte[] EncodeKeyExchange()
    {
        // Layout: version, role, 16-bit big-endian length, key. A 91-byte key gives length bytes
        // 00 5B.
        var p = new byte[4 + _myPub.Length];
        p[0] = 1;
        p[1] = (byte)(_isHost ? 1 : 2);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)_myPub.Length);
        _myPub.CopyTo(p, 4);
        return p;
    }

    private void HandleKeyExchange(byte[] p)
    {
        if (_secure)          // تکرار — جلسه را دست نزن
            return;
        // طرفِ مقابل اعلام کرد رمزنگاری ندارد — تصمیم با کاربر است.
        if (p.Length >= 2 && p[0] == 1 && p[1] == 0)
        {
            HandlePeerCannotEncrypt();
            return;
        }
        if (!CryptoSupported)
        {
            // A recorded refusal (2) or an existing fallback means the user is not asked again.
            if (_plaintextFallback || _downgradeDecision == 2)
                return;                 // تصمیم گرفته شده است
            LocalCryptoUnsupported = true;
            AppLog.Log("SECURE", "⚠ این سیستم (ویندوزِ قدیمی) رمزنگاریِ سرتاسری را ندارد — پیشنهادِ تبادلِ کلید قابلِ پذیرش نیست.");
            if (!ApproveDowngrade("این سیستم (ویندوز ۷/۸٫۱) رمزنگاریِ سرتاسری را پشتیبانی نمی‌کند؛ محتوای جلسه روی شبکه قابلِ شنود خواهد بود"))
            {
                RefuseInsecure("این سیستم (ویندوز ۷/۸٫۱) رمزنگاریِ سرتاسری را پشتیبانی نمی‌کند؛ محتوای جلسه روی شبکه قابلِ شنود خواهد بود");
                return;
            }
            lock (_sendLock)
            {
                try { _inner.Send(SessionMessageType.KeyExchange, EncodeNoCrypto()); } catch { }
            }
            GoPlaintext();
            return;
        }
        try
        {
            if (p.Length < 4 || p[0] != 1) return;
            // This parses as (p[1] == 1) == _isHost, so a key exchange carrying our own role is
            // ignored. The host drops role 1 and the viewer drops any role other than 1.
            if (p[1] == 1 == _isHost) return;                 // نقشِ خودمان بازتاب شده — نادیده
            int klen = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
            // The payload must hold klen key bytes after the 4-byte header. A 91-byte P-256 key
            // makes a 95-byte payload.
            if (klen <= 0 || 4 + klen > p.Length) return;
            var peerPub = p.AsSpan(4, klen).ToArray();

            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(peerPub, out _);
            var shared = _ecdh.DeriveRawSecretAgreement(peer.PublicKey);

            // ترانسکریپت: کلیدِ میزبان ‖ کلیدِ بیننده
            var hostPub = _isHost ? _myPub : peerPub;
            var viewerPub = _isHost ? peerPub : _myPub;
            // Host key always goes first, whatever our own role, so both sides hash identical
            // bytes. Reordering on one side alone gives each side different keys, and every frame
            // then fails to open.
            var transcript = SHA256.HashData([.. hostPub, .. viewerPub]);
            _transcript = transcript;
            SecurityCode = ComputeSecurityCode(transcript);

            // Each direction gets its own key, so the two sides never encrypt under one key with
            // overlapping counters. The labels must match byte for byte on both sides.
            var kHostToViewer = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, transcript, Encoding.ASCII.GetBytes("peldenor-e2e-v1 host->viewer"));
            var kViewerToHost = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, transcript, Encoding.ASCII.GetBytes("peldenor-e2e-v1 viewer->host"));
            // The raw shared secret is wiped as soon as both keys are derived.
            CryptographicOperations.ZeroMemory(shared);

            lock (_sendLock)
            {
                // Only the viewer replies. The host already sent its key in BeginHandshake.
                // KeyExchange is plain-allowed, so the reply goes out raw.
                if (!_isHost)
                {
                    // بیننده: جواب بده، کلیدهای خودش را داشته باش
                    _inner.Send(SessionMessageType.KeyExchange, EncodeKeyExchange());
                    _sendAes = new AesGcm(kViewerToHost, TagSize);
                    _recvAes = new AesGcm(kHostToViewer, TagSize);
                }
                else
                {
                    _sendAes = new AesGcm(kHostToViewer, TagSize);
                    _recvAes = new AesGcm(kViewerToHost, TagSize);
                }
                _secure = true;

                // نخستین پیامِ رمزنگاری‌شده: تأییدِ کلید.
                _inner.Send(SessionMessageType.OutOfBand, Seal(SessionMessageType.KeyConfirm, BuildKeyConfirm()));

                // بیننده و میزبانِ بدونِ رمز صف را همین حالا می‌فرستند؛ میزبانِ با رمز پس از تأییدِ کلید.
                if (_isHost && !_requireAuth) FlushPendingLocked();
                if (!_isHost) FlushPendingLocked();
            }

            if (_requireAuth)
            {
                _confirmTimer = new Timer(_ =>
                {
                    if (_confirmed)
                        return;
                    FailAuth("طرفِ مقابل تأییدِ کلید نفرستاد (احتمالِ مردِ میانی یا نسخه‌ی قدیمی)");
                }, null, TimeSpan.FromSeconds(8), Timeout.InfiniteTimeSpan);
            }

            CryptographicOperations.ZeroMemory(kHostToViewer);
            CryptographicOperations.ZeroMemory(kViewerToHost);
            try { _fallbackTimer?.Dispose(); } catch { }
            AppLog.Log("SECURE", "🔒 رمزنگاریِ سرتاسریِ جلسه برقرار شد (ECDH P-256 + AES-256-GCM).");
            try { SecurityChanged?.Invoke(true); } catch { }
        }
        catch (Exception ex)
        {
            if (ex is PlatformNotSupportedException)
                LocalCryptoUnsupported = true;
            AppLog.Log("SECURE", "تبادلِ کلید ناموفق بود: " + ex.Message);
            // Caching false means later CryptoSupported reads skip the probe.
            if (ex is PlatformNotSupportedException)
                _cryptoSupported = false;
            // نیمه-کلید نگه نداریم.
            lock (_sendLock) { _secure = false; _sendAes = null; _recvAes = null; }
            // جلسهٔ با رمز قطع می‌شود؛ بقیه فقط با تأییدِ صریح بدونِ رمزنگاری ادامه می‌یابند.
            if(_requireAuth || !ApproveDowngrade("تبادلِ کلیدِ رمزنگاری روی این سیستم شکست خورد (ویندوزِ قدیمی یا خطای سیستمی)"))
            {
                RefuseInsecure("تبادلِ کلیدِ رمزنگاری روی این سیستم شکست خورد (ویندوزِ قدیمی یا خطای سیستمی)");
                return;
            }
            // Tells the peer we fell back, so it does not keep waiting for a key exchange.
            lock (_sendLock) { try { _inner.Send(SessionMessageType.KeyExchange, EncodeNoCrypto()); } catch { } }
            GoPlaintext();
        }
    }

    /// <summary>تأییدِ کلید: HMAC( authSecret, "peldenor-kc-v1|نقش|ترانسکریپت" ) — بدون دانستنِ authSecret کسی نمی‌تواند.</summary>
    private byte[] ComputeConfirmMac(bool forHost)
    {
        var key = Encoding.UTF8.GetBytes(_authSecret!);
        var data = Encoding.UTF8.GetBytes("peldenor-kc-v1|" + (forHost ? "host" : "viewer") + "|" + Convert.ToHexString(_transcript!));
        return HMACSHA256.HashData(key, data);
    }

    private byte[] BuildKeyConfirm()
    {
        // [0] tells the peer "no password". It is handled by the p[0] == 0 branch of
        // HandleKeyConfirm.
        if (_authSecret is null || _transcript is null)
            return [0];
        var mac = ComputeConfirmMac(_isHost);
        var p = new byte[1 + mac.Length];
        p[0] = 1;
        mac.CopyTo(p, 1);
        return p;
    }

    private void HandleKeyConfirm(byte[] p)
    {
        if (_confirmed || p.Length < 1)
            return;
        if (p[0] == 0)
        {
            // طرفِ مقابل بدونِ رمز است: در حالتِ احرازی این جلسه عمداً رد می‌شود.
            if (_requireAuth)
            {
                FailAuth("طرفِ مقابل بدونِ تأییدِ کلید آمد در حالی که با رمز احرازِ هویت شده بود (احتمالِ مردِ میانی)");
            }
            else
            {
                // رمزنگاری در برابرِ شنود هست، ولی هویت با رمز تأیید نشده است.
                SetAuthState(_authSecret is null ? KeyAuthState.NoSecret : KeyAuthState.PeerNoSecret);
            }
            if (!_requireAuth)
                AppLog.Log("SECURE", _authSecret is null ? "ℹ جلسه بدونِ رمز (تأییدِ دستی) است — رمزنگاری در برابرِ شنود برقرار است، تأییدِ هویت با رمز ممکن نیست." : "⚠ طرفِ مقابل هویتِ خودش را با رمز تأیید نکرد (مثلاً با تأییدِ دستی پذیرفته شد).");
            return;
        }
        // 33 bytes = the 1-byte marker plus a 32-byte HMAC-SHA256.
        if (_authSecret is null || _transcript is null || p.Length != 33)
        {
            AppLog.Log("SECURE", "ℹ طرفِ مقابل تأییدِ کلید فرستاد ولی این طرف رمزی برای بررسی ندارد.");
            SetAuthState(KeyAuthState.NotApplicable);
            return;
        }
        // The MAC is checked against the peer's role string, so our own confirmation reflected
        // back never matches.
        var expected = ComputeConfirmMac(!_isHost);   // MAC امضای طرفِ مقابل است
        // Equal lengths are guaranteed by the check above. The comparison time does not depend on
        // how many bytes match.
        if (!CryptographicOperations.FixedTimeEquals(expected, p.AsSpan(1)))
        {
            FailAuth("تأییدِ کلیدِ طرفِ مقابل نادرست است — احتمالِ مردِ میانی! جلسه قطع شد.");
            return;
        }
        _confirmed = true;
        SetAuthState(KeyAuthState.Verified);
        try { _confirmTimer?.Dispose(); } catch { }
        AppLog.Log("SECURE", "🔐 هویتِ طرفِ مقابل با رمز تأیید شد — کلیدها دست‌نخورده‌اند.");
        // میزبانِ با رمز: پیام‌های در صف فقط پس از تأییدِ کلید فرستاده می‌شوند.
        if(_isHost && _requireAuth)
            lock (_sendLock) { FlushPendingLocked(); }
    }

    /// <summary>همهٔ پیام‌های در صف را رمزنگاری‌شده می‌فرستد — داخل قفل فراخوانده می‌شود.</summary>
    private void FlushPendingLocked()
    {
        foreach (var (t, p) in _pending)
        {
            try { _inner.Send(SessionMessageType.OutOfBand, Seal(t, p)); } catch { }
        }
        _pending.Clear();
    }

    /// <summary>شکستِ تأیید: علت را ثبت می‌کند، صف را خالی می‌کند و اتصال را می‌بندد.</summary>
    private void FailAuth(string why)
    {
        // Clearing the queue means nothing pending goes out later. Disposing the inner channel
        // ends the session.
        AppLog.Log("SECURE", "⛔ " + why);
        SetAuthState(KeyAuthState.Unverified);
        lock (_sendLock) { _pending.Clear(); }
        try { _inner.Dispose(); } catch { }
    }

    // ===================== رمزنگاریِ پیام‌ها =====================
    //
    // --- پیامِ رمزنگاری‌شده --- 01 ++ نانس12(پیشوند4 + شمارنده8) ++ تگ16 ++ بار   (AAD = PELDENOR-E2E-v1)
    // --- تبادلِ کلید --- 01 ++ نقش(1=میزبان، 2=بیننده) ++ klen16 ++ PubSPKI
    // --- مارکرِ بدونِ رمزنگاری --- 01 00 00 00
    // --- تأییدِ کلید --- 01 ++ HMAC32 ؛ یا 00 (بدونِ رمز)

    private static byte[] EncodeNoCrypto() => [1, 0, 0, 0];

    /// <summary>
    /// Both sides must use this exact constant, or every frame fails authentication.
    /// </summary>
    private static readonly byte[] Aad = Encoding.ASCII.GetBytes("PELDENOR-E2E-v1");
    private const byte Version = 1;
    private const int NonceSize = 12, TagSize = 16;

    public bool LocalCryptoUnsupported { get; private set; }
    public long LastActivityTick => _inner.LastActivityTick;

    /// <summary>آیا اکنون می‌توانیم بی‌درنگ بفرستیم (همان منطقِ پشتِ <see cref="Send"/>)؟ برای صفِ زمان‌بندی.</summary>
    public bool CanSendNow
    {
        get
        {
            lock (_sendLock)
                return (_sendAes is not null && (!_isHost || !_requireAuth || _confirmed)) || _plaintextFallback;
        }
    }

    public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        lock (_sendLock)
        {
            if (_sendAes is not null && (!_isHost || !_requireAuth || _confirmed))
            {
                _inner.Send(SessionMessageType.OutOfBand, Seal(type, payload));
                return;
            }
            // میزبان: پس از آغازِ تبادلِ کلید، پیام‌ها تا برقراریِ رمزنگاری (و تأییدِ کلید) در صف می‌مانند.
            if (_isHost && _handshakeStarted && !_plaintextFallback && !PlainAllowed(type))
            {
                if (_pending.Count < 2000)
                    _pending.Add((type, payload.ToArray()));
                return;
            }
            // بیننده: پیش از رمزنگاری فقط پیام‌های مجاز خام می‌روند؛ بقیه در صف (یا اگر تنزل رد شده، دور).
            if (!_isHost && !_plaintextFallback && !ViewerPreSecureAllowed(type))
            {
                // After a refused downgrade, the viewer discards instead of queueing.
                if (_downgradeDecision == 2)
                    return;
                if (_pending.Count < 2000)
                    _pending.Add((type, payload.ToArray()));
                return;
            }
            // Reached by plain-allowed types, by any type after fallback, and by the host before
            // its handshake starts.
            _inner.Send(type, payload);
        }
    }

    public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
    {
        while (true)
        {
            var (type, raw) = _inner.Read(ct);

            if (type == SessionMessageType.OutOfBand)
            {
                _encryptedSeen++;
                // Frames arriving before keys are installed are dropped.
                if (_recvAes is not null)
                {
                    if (TryOpen(raw, out var inner, out var plain))
                    {
                        if (inner == SessionMessageType.KeyConfirm)
                        {
                            HandleKeyConfirm(plain);
                            continue;
                        }
                        return (inner, plain);
                    }
                    if (!_warnedTamper)
                    {
                        _warnedTamper = true;
                        AppLog.Log("SECURE", "⛔ پیامِ رمزنگاری‌شده‌ی نامعتبر (دستکاری یا خرابی) دور ریخته شد.");
                    }
                }
                continue;
            }

            if (type == SessionMessageType.KeyExchange)
            {
                HandleKeyExchange(raw);
                continue;
            }

            // Before encryption the host accepts only plain-allowed types plus ClientHello,
            // ServerHello and KeepAlive; everything else is dropped.
            var dropPreSecure = _isHost && !_secure && !_plaintextFallback && !PlainAllowed(type)
                    && type is not (SessionMessageType.ClientHello or SessionMessageType.ServerHello or SessionMessageType.KeepAlive);
            if (dropPreSecure)
            {
                if (!_warnedPreSecure)
                {
                    _warnedPreSecure = true;
                    AppLog.Log("SECURE", $"⏳ پیامِ خامِ بیننده ({type}) پیش از برقراریِ رمزنگاری دور ریخته شد.");
                }
                continue;
            }

            // A disallowed raw message arriving before encryption makes the viewer ask whether to
            // downgrade.
            if (!_isHost && !_secure && !_plaintextFallback && !ViewerPreSecureAllowed(type))
            {
                if (ViewerGoPlainOrFail("سیستمِ مقابل بدونِ رمزنگاری داده می‌فرستد (نسخه‌ی قدیمیِ PeldeNor یا ویندوزِ قدیمی، یا دستکاری در مسیر)"))
                    return (type, raw);
                continue;
            }

            if (_secure && !PlainAllowed(type))
            {
                _plainDropped++;
                if (!_warnedPlain)
                {
                    _warnedPlain = true;
                    AppLog.Log("SECURE", $"⛔ پیامِ رمزنگاری‌نشده ({type}) پس از برقراریِ رمزنگاری دور ریخته شد (احتمالِ تزریق).");
                }
                // "== 30" fires only once. The event is raised only if no encrypted frame was ever
                // seen.
                if (_plainDropped == 30)
                {
                    if (_encryptedSeen == 0)
                    {
                        AppLog.Log("SECURE", "⛔ طرفِ مقابل هیچ پیامِ رمزنگاری‌شده‌ای نفرستاده و همه‌چیز خام می‌آید — PeldeNor ِ آن سیستم (ویندوزِ قدیمی) نمی‌تواند رمزنگاری کند و باید به‌روز شود.");
                        try { PeerCannotEncrypt?.Invoke(); } catch { }
                    }
                }
                continue;
            }

            return (type, raw);
        }
    }

    /// <summary>
    /// پیام را با کلیدِ جلسه در یک فریم رمزنگاری می‌کند.
    /// </summary>
    private byte[] Seal(SessionMessageType type, ReadOnlySpan<byte> payload)
    {
        int inner = 1 + payload.Length;
        var plain = new byte[inner];
        plain[0] = (byte)type;
        payload.CopyTo(plain.AsSpan(1));

        // Frame = version byte, 12-byte nonce, 16-byte tag, then the type byte and the payload.
        // The type is inside the ciphertext, so it is hidden and authenticated. A 100-byte payload
        // gives a 130-byte frame.
        var frame = new byte[1 + NonceSize + TagSize + inner];
        frame[0] = Version;
        Span<byte> nonce = frame.AsSpan(1, NonceSize);
        _noncePrefix.CopyTo(nonce);
        // The nonce is the 4-byte per-instance random prefix followed by the big-endian counter,
        // pre-incremented so the first frame uses 1. The counter is only safe to bump under
        // _sendLock, and every caller of Seal holds it.
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], ++_sendCounter);
        _sendAes!.Encrypt(nonce,
            plain,
            frame.AsSpan(1 + NonceSize + TagSize),
            frame.AsSpan(1 + NonceSize, TagSize),
            Aad);
        CryptographicOperations.ZeroMemory(plain);
        return frame;
    }

    /// <summary>
    /// Opens a frame made by <see cref="Seal"/>. False for a short or foreign-version frame, or
    /// one that fails authentication (tampered, or sealed under another key).
    /// </summary>
    private bool TryOpen(byte[] frame, out SessionMessageType inner, out byte[] plain)
    {
        inner = default;
        plain = [];
        var aes = _recvAes;
        if (aes is null || frame.Length < 1 + NonceSize + TagSize + 1 || frame[0] != Version)
            return false;
        var pt = new byte[frame.Length - 1 - NonceSize - TagSize];
        try
        {
            aes.Decrypt(frame.AsSpan(1, NonceSize),
                frame.AsSpan(1 + NonceSize + TagSize),
                frame.AsSpan(1 + NonceSize, TagSize),
                pt,
                Aad);
        }
        catch (CryptographicException) { return false; }
        inner = (SessionMessageType)pt[0];
        plain = pt[1..];
        return true;
    }

    public void Dispose()
    {
        try { _fallbackTimer?.Dispose(); } catch { }
        try { _confirmTimer?.Dispose(); } catch { }
        try { _inner.Dispose(); } catch { }
        // The send cipher is disposed under the lock, so no Seal can run on a disposed instance.
        lock (_sendLock) { try { _sendAes?.Dispose(); } catch { } _pending.Clear(); }
        try { _recvAes?.Dispose(); } catch { }
        try { _ecdh.Dispose(); } catch { }
    }
}
