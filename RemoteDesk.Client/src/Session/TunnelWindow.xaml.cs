using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// تونل به خدمت‌های پشتِ سیستمِ کنترل‌شده (مثلاً SQL و پرینتر روی یک سرورِ شبکه).
/// سمتِ کنترل‌شده خدمت‌ها را می‌شمارد؛ اینجا
/// کاربر برای خدمتِ موردنظر به یک پورتِ محلی وصل می‌شود و نرم‌افزار خودش (مثلاً SQL Server
/// Management Studio) را به «localhost,&lt;پورت&gt;» می‌زند.
/// </summary>
public sealed class TunnelEntry
{
    /// <summary>پورتِ محلی خودِ کلاینت برای دسترسی به خدمت؛ تا پیش از ساختِ تونل صفر.</summary>
    public int LocalPort { get; set; }

    public RemoteService Service { get; init; } = new();

    public string Name => Service.Name;
    public string Detail => Service.Detail ?? "";

    /// <summary>پرینتر پورتِ TCP خودش نیست و تونل نمی‌شود؛ نمایشِ آن فقط اطلاع‌رسانی است.</summary>
    public bool IsPrinter => Service.Port <= 0;

    /// <summary>
    /// Kind takes precedence. Otherwise the remote port alone picks the icon.
    /// </summary>
    public string Icon => Service.Kind switch
    {
        "SqlServer" => "🗄",
        "Printer" => "🖨",
        _ => Service.Port switch
        {
            1521 or 3306 or 5432 or 6379 or 27017 => "🗄",
            3389 => "🖥",
            80 or 443 or 8080 => "🌐",
            _ => "🔌",
        },
    };

    public string Remote => IsPrinter ? "پرینتر — قابلِ تونل نیست" : $"{Service.Host}:{Service.Port} روی سیستمِ مقابل";

    /// <summary>آدرسِ آماده‌ای که کاربر در نرم‌افزار خودش می\u200Cزند: «localhost,&lt;پورت&gt;» برای
    /// SQL Server و «localhost:&lt;پورت&gt;» برای بقیه.</summary>
    public string LocalAddress => LocalPort <= 0 ? ""
        : Service.Kind == "SqlServer" || Service.Port == 1433 ? $"localhost,{LocalPort}"
        : $"localhost:{LocalPort}";

    public string Status { get; set; } = "";

    public Visibility AddressVisibility => LocalPort > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The button shows only for entries that can be tunnelled and don't have a tunnel yet.
    /// </summary>
    public Visibility MakeVisibility => LocalPort <= 0 && !IsPrinter ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DetailVisibility => string.IsNullOrWhiteSpace(Detail) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StatusVisibility => string.IsNullOrWhiteSpace(Status) ? Visibility.Collapsed : Visibility.Visible;
}

public partial class TunnelWindow : Window
{
    private readonly ObservableCollection<TunnelEntry> _items = new();

    public TunnelWindow(Func<RemoteService, int> openForward, Action requery)
    {
        InitializeComponent();
        _openForward = openForward;
        _requery = requery;
        ServiceList.ItemsSource = _items;
        // The timer stops itself on its first tick, so each hint is cleared once.
        _hintTimer.Tick += (_, _) => { _hintTimer.Stop(); CopiedHint.Text = ""; };
    }

    /// <summary>فهرستِ خدمت‌ها.</summary>
    public void SetEntries(IEnumerable<TunnelEntry> entries)
    {
        _items.Clear();
        // withTunnel counts entries that already arrive with a local port.
        var withTunnel = 0;
        foreach (var e in entries)
        {
            _items.Add(e);
            if (e.LocalPort > 0) withTunnel++;
        }
        HeaderText.Text = _items.Count == 0
            ? "سرویسِ قابلِ استفاده‌ای روی سیستمِ مقابل پیدا نشد."
            : $"{_items.Count} سرویس پیدا شد — {withTunnel} تونل فعال";
    }

    private void OnCopyAddress(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TunnelEntry entry }) return;
        if (string.IsNullOrEmpty(entry.LocalAddress)) return;
        CopyText(entry.LocalAddress);
        ShowHint($"✔ «{entry.LocalAddress}» کپی شد");
    }

    /// <summary>همهٔ آدرس‌های تونل‌شده را با نام خدمت، یک‌جا کپی می\u200Cکند.</summary>
    private void OnCopyAll(object sender, RoutedEventArgs e)
    {
        var lines = new System.Text.StringBuilder();
        foreach (var it in _items)
            if (it.LocalPort > 0) lines.AppendLine($"{it.Name}\t{it.LocalAddress}");

        if (lines.Length == 0) { ShowHint("تونلِ فعالی برای کپی نیست"); return; }
        CopyText(lines.ToString().TrimEnd());
        ShowHint("✔ همه\u200Cی آدرس\u200Cها کپی شد");
    }

    private void OnMakeTunnel(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TunnelEntry entry }) return;

        int port;
        // An exception from the forward counts as failure, the same as a returned port of zero or
        // less.
        try { port = _openForward(entry.Service); }
        catch { port = 0; }

        if (port > 0)
        {
            entry.LocalPort = port;
            entry.Status = "";
            ShowHint($"✔ تونل ساخته شد: {entry.LocalAddress}");
        }
        else
            entry.Status = "ساختنِ تونل ناموفق بود — پورت‌های محلی در دسترس نبودند (لاگِ TUNNEL را ببینید).";

        // ردیف را دوباره درج می\u200Cکنیم تا با وضعیتِ تازه بازسازی شود.
        var i = _items.IndexOf(entry);
        // TunnelEntry raises no property-change events, so removing it and reinserting it at the
        // same index makes the template rebind.
        if (i >= 0) { _items.RemoveAt(i); _items.Insert(i, entry); }
        SetHeaderCounts();
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        HeaderText.Text = "در حال دریافتِ فهرستِ سرویس‌ها ...";
        // Exceptions from the requery are swallowed. The header keeps the loading text until
        // SetEntries or a tunnel action rewrites it.
        try { _requery(); } catch { }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // ----------------------------------------------------------------

    private void SetHeaderCounts()
    {
        var n = 0;
        foreach (var e in _items) if (e.LocalPort > 0) n++;
        HeaderText.Text = $"{_items.Count} سرویس پیدا شد — {n} تونل فعال";
    }

    private readonly Func<RemoteService, int> _openForward;
    private readonly Action _requery;

    private readonly DispatcherTimer _hintTimer = new() { Interval = TimeSpan.FromSeconds(1.8) };

    private static void CopyText(string text)
    {
        // Another process can hold the clipboard open. The copy is tried four times, 60 ms apart,
        // and then given up without raising.
        for (var i = 0; i < 4; i++)
        {
            try { Clipboard.SetDataObject(text, copy: true); return; }
            catch { Thread.Sleep(60); }
        }
    }

    private void ShowHint(string text)
    {
        CopiedHint.Text = text;
        // Stopping before starting restarts the 1.8 s interval, so each new hint gets its full
        // time.
        _hintTimer.Stop();
        _hintTimer.Start();
    }
}
