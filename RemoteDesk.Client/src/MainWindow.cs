using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteDesk.Client.Managers;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    // خوراک اطلاعیه‌های نوار پایین
    private int _newsIndex;
    // ساعتِ جابه‌جایی افقیِ خبرِ جاری
    private System.Windows.Media.Animation.AnimationClock? _newsClock;
    private DispatcherTimer? _newsTimer;
    private bool _newsStarted;
    // هاور: تا ماوس روی نوار است پیمایش متوقف می‌شود
    private bool _newsHover;
    // عرضِ نوار در آخرین ارزیاب (برای تشخیص تغییر طرح و ارزیابیِ مجدد)
    private double _newsLastWidth;
    private int _newsLayoutRetries;
    private const double NewsSpeed = 42; // px/s سرعت پیمایش
    // کاربر روی خطِ در حالِ برقرار کردن، «لغو» زده؛ جواب/خطای دیرهنگام
    // دور ریخته می‌شود
    private bool _connectCancelled;
    private bool _lastRequestHadPassword;
    private RendezvousClient _client = null!;
    // برقراری اتصال به‌واسطهٔ درگاه
    private bool _viaGateway;
    private string? _gatewayAddress;
    private GatewayPolicy? _gatewayPolicy;
    private bool _routeConnecting;
    private AccessSecurity _security = null!;
    private RemoteDesk.Client.Services.Nat.NatSocket? _nat;
    private bool _natReady;
    private RemoteDesk.Client.Services.Nat.NatType _lastNatType = RemoteDesk.Client.Services.Nat.NatType.Unknown;
    private IPEndPoint? _cachedStunEp;

    // ── بروزرسانی خودکار ──
    private DispatcherTimer? _updateTimer;
    private bool _checkingUpdate;

    // ── اتصال خودکار ──
    private DispatcherTimer? _reconnectTimer;
    private int _reconnectAttempts;
    private bool _userWentOffline;
    // شمارندهٔ نسلِ اتصال: بعد از هر تغییر مسیر زیاد می‌شود تا واکنش «شروع/خرابی» مسیرِ
    // پیشین دیگر روی وضعیتِ فعلی اثر نگذارد.
    private int _connectGen;
    private bool _relayAttempted;
    private int _relayRetries;
    private int _pendingIpPort;
    private bool _reportByDay; // نمایِ گزارش‌های اتصال: بر اساسِ همتا | بر اساسِ روز
    private bool _uiReady;
    private bool _applyingSuggestion;
    private long _suggestClosedAt; // زمانِ بسته شدنِ فهرستِ پیشنهادها (Environment.TickCount64)
    private const int MaxSuggestions = 12;

    // ── جابه‌جایی اقلام بین گروه‌ها (drag & drop) ──
    private Point _dragStart;
    private ContactVm? _dragContact;

    private Task? _lastChallengeTask;

    private bool _forceRelayUiUpdating;

    // ناظر: منتظرِ پذیرش هاست برای اتصال
    private DispatcherTimer? _pendingTimer;
    private string? _pendingConnectTarget;
    private string? _pendingSavePassword;
    // مهلتِ گفت‌وگوی رمز
    private DispatcherTimer? _pwTimeout;

    // بازخوانی UI تنظیمات کیفیت (جلوگیری از ذخیرهٔ ناخواسته)
    private bool _qualityUiLoading;
    private bool _runAsAdminUiUpdating; // بازخوانیِ UI تیک «اجرا با دسترسی مدیر»

    // دِبانس بعد از تغییر IP محلی
    private System.Threading.CancellationTokenSource? _ipChangeDebounce;
    // بعد از یک هشدار برای ID تکراری دوباره نفرست.
    private bool _duplicateIdWarned;
    private bool _feedbackChecked;

    private bool _serverModeUiUpdating;

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO mi);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    // ---------- اطلاعیه‌های نوار پایین ----------

    private void StartNewsFeed()
    {
        // Without this guard, a second call would stack another pair of refresh timers.
        if (_newsStarted) return;
        _newsStarted = true;
        // اول کشِ دیسک را فوری نشان بده، سپس تازه‌سازی از سرور.
        var cached = AnnouncementFeed.Parse(_book.Data.CachedAnnouncementsJson);
        if (cached != null && cached.Count > 0) SetNews(cached);

        // The first server fetch waits 8 s after start. After that, _newsTimer refreshes every 30
        // minutes.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        // The timer stops itself so this delayed fetch runs only once.
        first.Tick += async (_, _) => { first.Stop(); await RefreshNewsAsync(); };
        first.Start();

        _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _newsTimer.Tick += async (_, _) => await RefreshNewsAsync();
        _newsTimer.Start();
    }

    private async Task RefreshNewsAsync()
    {
        // The service host never fetches. Only the disk cache shown at start applies there.
        if (App.IsServiceHost) return;
        var items = await AnnouncementFeed.FetchAsync(_book.Data.ServerUrl);
        // A null result leaves both the shown items and the cache untouched.
        if (items == null) return;
        var ser = AnnouncementFeed.Serialize(items);
        // Only writes to disk when the serialized feed changed. A failed save is ignored, and the
        // new items are still shown.
        if (ser != _book.Data.CachedAnnouncementsJson)
        {
            _book.Data.CachedAnnouncementsJson = ser;
            try { _book.Save(); } catch { }
        }
        SetNews(items);
    }

    private void SetNews(List<AnnouncementItem> items)
    {
        // اگر همان مجموعه است دست نزن (بی‌دلیل ریست نکنیم)
        if (items.Count == _news.Count && items.Zip(_news).All(p => p.First == p.Second)) return;
        _news = items;
        _newsIndex = 0;
        if (_news.Count == 0)
        {
            StopNewsAnimation();
            NewsBar.Visibility = Visibility.Collapsed;
            return;
        }
        NewsBar.Visibility = Visibility.Visible;
        AppLog.Log("NEWS", $"نمایشِ {_news.Count} اطلاعیه در نوارِ پایین.");
        _newsLayoutRetries = 0;
        // Deferred to Loaded priority because the bar was just made visible, and NewsCanvas has no
        // valid width until layout runs.
        Dispatcher.BeginInvoke(ShowNewsItem, DispatcherPriority.Loaded);
    }

    private void ShowNewsItem()
    {
        StopNewsAnimation();
        if (_news.Count == 0 || NewsBar.Visibility != Visibility.Visible) return;
        var w = NewsCanvas.ActualWidth;
        // اگر عرض در این لحظه معتبر نیست (نوار هنوز چیده نشده) پس از تأخیر دوباره امتحان کن.
        const double minW = 30;
        if (w < minW)
        {
            // Retries every 500 ms, up to 20 times (about 10 s). The 21st failure logs once, and
            // later calls stay silent until SetNews resets the counter.
            if (_newsLayoutRetries++ < 20)
            {
                var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                retry.Tick += (_, _) => { retry.Stop(); ShowNewsItem(); };
                retry.Start();
            }
            else if (_newsLayoutRetries == 21)
                AppLog.Log("NEWS", $"نوارِ اطلاعیه جا ندارد (عرض={w:F0}، نوار={NewsBar.ActualWidth:F0}، پنجره={ActualWidth:F0}).");
            return;
        }
        _newsLastWidth = w;
        // The index can be out of range after the list was replaced, so it falls back to the first
        // item.
        if (_newsIndex >= _news.Count || _newsIndex < 0) _newsIndex = 0;
        var it = _news[_newsIndex];
        NewsBadgeText.Text = KindLabel(it.Kind);
        NewsBadge.Background = KindBrush(it.Kind);
        NewsText.Text = it.Display;
        // لینک قابل کلیک: زیرخطدار + ابزارتیپ با آدرس کامل
        NewsText.TextDecorations = it.HasLink ? TextDecorations.Underline : null;
        NewsBar.Cursor = it.HasLink ? Cursors.Hand : Cursors.Arrow;
        NewsBar.ToolTip = it.HasLink ? $"{it.Display}\n\n🔗 برای باز کردن کلیک کنید:\n{it.Url}" : it.Display;
        NewsCounterBorder.Visibility = _news.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        NewsCounter.Text = $"{_newsIndex + 1}/{_news.Count}";
        // Measured with unbounded size to get the full one-line width of the text, not a width
        // clipped to the canvas.
        NewsText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var tw = NewsText.DesiredSize.Width;
        // Centres the text vertically, and never above the canvas top when the text is taller.
        Canvas.SetTop(NewsText, Math.Max(0, (NewsCanvas.ActualHeight - NewsText.DesiredSize.Height) / 2));
        // The text travels from fully off one edge (-tw) to fully off the other (w) at NewsSpeed,
        // with at least 4 s per pass. For example, tw=300 and w=540 give 840/42 = 20 s.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(-tw, w, TimeSpan.FromSeconds(Math.Max(4, (tw + w) / NewsSpeed)));
        anim.Completed += OnNewsAnimationCompleted;
        _newsClock = anim.CreateClock();
        NewsText.ApplyAnimationClock(Canvas.LeftProperty, _newsClock);
        // The new clock starts running. If the pointer is already over the bar, it is paused at
        // once so the hover pause survives a change of item.
        if (_newsHover) _newsClock.Controller?.Pause();
    }

    // حرکت این خبر که تمام شد به خبر بعدی می‌رویم؛ فقط اگر ساعتِ فعلی باشد (چرخه‌های قدیمی نه)
    private void OnNewsAnimationCompleted(object? sender, EventArgs e)
    {
        // The Completed event of a replaced or stopped clock can still arrive. Only the clock
        // currently in _newsClock may advance the index, otherwise one item would be skipped.
        if (!ReferenceEquals(sender, _newsClock)) return;
        // Math.Max guards against modulo by zero if the list was emptied. With 3 items, index 2
        // wraps to 0.
        _newsIndex = (_newsIndex + 1) % Math.Max(1, _news.Count);
        ShowNewsItem();
    }

    private void StopNewsAnimation()
    {
        // The field is cleared before the old clock is stopped, so any late Completed from it
        // fails the ReferenceEquals check in OnNewsAnimationCompleted.
        var old = _newsClock;
        _newsClock = null;
        try { NewsText.ApplyAnimationClock(Canvas.LeftProperty, null); } catch { }
        try { old?.Controller?.Stop(); } catch { }
    }

    private void OnNewsMouseEnter(object sender, MouseEventArgs e)
    {
        _newsHover = true;
        try { _newsClock?.Controller?.Pause(); } catch { }
    }

    private void OnNewsMouseLeave(object sender, MouseEventArgs e)
    {
        _newsHover = false;
        try { _newsClock?.Controller?.Resume(); } catch { }
    }

    private void OnNewsClick(object sender, MouseButtonEventArgs e)
    {
        if (_news.Count == 0 || _newsIndex >= _news.Count) return;
        var it = _news[_newsIndex];
        if (it.HasLink) AnnouncementFeed.OpenLink(it.Url);
    }

    private void OnNewsBarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_news.Count == 0) return;
        // فقط وقتی تغییر معنادار بود ری‌استارت کن، نه روی هر پیکسل drag
        var w = NewsCanvas.ActualWidth;
        // Restarts when no clock is running, which covers an earlier attempt that gave up on
        // width. It also restarts when the width moves by more than 40 px. Smaller drag steps keep
        // the current pass.
        if (_newsClock == null || Math.Abs(w - _newsLastWidth) > 40)
            Dispatcher.BeginInvoke(ShowNewsItem, DispatcherPriority.Loaded);
    }

    private static string KindLabel(string kind) => kind switch
    {
        "update" => "تغییرات",
        "product" => "محصولات",
        "promo" => "پیشنهادِ ویژه",
        _ => "تازه‌ها",
    };

    private static Brush KindBrush(string kind)
    {
        if (KindBrushes.TryGetValue(kind, out var b))
            return b;
        // Unknown kinds fall back to the "news" entry, so KindBrushes must contain that key.
        return KindBrushes["news"];
    }

    private static Brush MakeBadgeBrush(string from, string to)
    {
        var b = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(from),
            (Color)ColorConverter.ConvertFromString(to),
            new Point(0, 0), new Point(1, 1));
        // Frozen so the brush is immutable and can be shared by every badge.
        b.Freeze();
        return b;
    }

    private bool IsViewerCancelled(string viewerId)
    {
        if (string.IsNullOrEmpty(viewerId)) return false;
        // _cancelledViewers is guarded by this lock, so every other access to it must take the
        // same lock.
        lock (_cancelledViewers)
        {
            if (!_cancelledViewers.TryGetValue(viewerId, out var at)) return false;
            // A cancellation counts for 2 minutes. An expired entry is removed lazily here, on
            // lookup.
            if (DateTime.UtcNow - at < TimeSpan.FromMinutes(2)) return true;
            _cancelledViewers.Remove(viewerId);
            return false;
        }
    }

    // آی‌دیِ فعلی: نشانیِ درگاه هنگام اتصال از طریق درگاه، وگرنه آی‌دیِ خودمان
    private string CurrentMyId =>
        _viaGateway && !string.IsNullOrEmpty(_gatewayAddress) ? _gatewayAddress : _book.Data.MyId ?? "";

    private List<AnnouncementItem> _news = new();
    private readonly AddressBook _book = new();
    private readonly ObservableCollection<GroupVm> _groups = new();
    private readonly ObservableCollection<DiscoveredPeer> _discovered = new();
    private readonly ObservableCollection<ActiveSessionInfo> _connected = new();
    private readonly ObservableCollection<PendingConnectionVm> _pending = new();
    private readonly Dictionary<string, ChatWindow> _chatWindows = new();
    // هاست‌های UDP: کلید = آی‌دی همتایِ بیننده
    private readonly Dictionary<string, HostSession> _udpHostSessions = new();
    private readonly Dictionary<string, DateTime> _cancelledViewers = new();
    private readonly Dictionary<string, ContactVm> _contactVms = new();
    private readonly SessionListener _listener = new();
    private readonly LanDiscovery _discovery = new();
    private HashSet<string> _onlineIds = new();
    private readonly Dictionary<string, (bool AsHost, string PeerId)> _pendingRole = new();
    private readonly Dictionary<string, RemoteDesk.Client.Services.Nat.UdpLink> _pendingLinks = new();
    private readonly Dictionary<string, string> _sessionTokens = new();
    private readonly HashSet<string> _viewerApproved = new();
    // نقش هر همتا در اتصال فعال (کنترلگر یا میزبان) — مبنای ارتقای مسیر
    private readonly Dictionary<string, bool> _upgradeRoles = new();
    // همسان‌سازِ ارتقای مسیر
    private readonly Dictionary<string, UpgradeCoordinator> _upgrades = new();
    // هوک‌هایی که پیش از ساختِ همسان‌ساز ثبت شده‌اند
    private readonly Dictionary<string, Action<object>> _pendingUpgradeHooks = new();
    // همتاهایی که نشستِ P2P با آن‌ها برقرار شده
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _p2pEstablished = new();
    private readonly ObservableCollection<RecentTileVm> _recentTiles = new();
    private readonly ObservableCollection<ConnReportTileVm> _connReportTiles = new();
    private string _connReportSearch = "";
    private readonly ObservableCollection<DayGroupVm> _dayGroups = new();
    private readonly ObservableCollection<EventRowVm> _eventRows = new();
    private string _reportSearch = "";
    private string _reportTypeFilter = ""; // فیلتر نوع رویداد
    private readonly Dictionary<string, ApprovalWindow> _openApprovals = new();

    // آیا سرور از چالش احراز هویت پشتیبانی می‌کند
    private volatile bool _serverSupportsChallenge = true;

    // راز احراز هویت نشست برای هر بیننده
    private readonly Dictionary<string, (string Hash, DateTime At)> _authSecrets = new();

    private readonly Dictionary<string, string> _tokenViewer = new(); // token → viewerId (میزبان)
    private readonly Dictionary<string, string> _viewerAuthSecrets = new(); // peerId → راز موقت

    // راز چالش موقت
    private readonly Dictionary<string, string> _authChallenges = new();

    // آخرین زمانِ دیده‌شدنِ هر اتصالِ در انتظار
    private readonly Dictionary<string, DateTime> _pendingLastSeen = new();

    // جستجو در دفترچهٔ نشانی
    private string _searchQuery = "";

    // سابقهٔ اتصال‌های پشت‌سرهم
    private readonly Dictionary<string, List<DateTime>> _reconnectLog = new();
    // آخرین لیست IP محلیِ گزارش‌شده
    private string _lastReportedLocalIps = "";

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosedHandler;
    }
}
