using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// فهرستِ انتقال‌های فایلِ همهٔ جلسه‌ها — یک پنجره برای کلِ برنامه.
/// Post may be called from any thread; the list, ActivityChanged and AllFinished run on the UI thread.
/// </summary>
public partial class FileTransferWindow : Window
{
    /// <summary>
    /// Static, so rows outlive the window and show again when it is reopened; newest first.
    /// </summary>
    private static readonly ObservableCollection<Row> s_rows = new();
    private static FileTransferWindow? s_window;
    private static bool s_busy;
    private static int s_ok, s_failed;     // results since the list was last idle

    /// <summary>Show the window by itself when transfers start after a quiet spell.</summary>
    public static bool AutoShowWindow { get; set; } = true;

    /// <summary>Summary of the running transfers ("۲ انتقال — ۴۵٪"), or null once idle.</summary>
    public static event Action<string?>? ActivityChanged;

    /// <summary>(ok, failed) when the last running transfer ends.</summary>
    public static event Action<int, int>? AllFinished;

    public FileTransferWindow()
    {
        InitializeComponent();
        LocalizationManager.ApplyDirection(this);
        TransferList.ItemsSource = s_rows;
        UpdateEmpty();
        // Clears the field only for the window it holds, so closing another instance does not drop
        // that window.
        Closed += (_, _) => { if (s_window == this) s_window = null; };
    }

    public static void Post(TransferProgress p)
    {
        var app = Application.Current;
        if (app is null) return;
        // Queued rather than invoked, so transfer threads never wait on the UI; without an
        // application the update is dropped.
        app.Dispatcher.BeginInvoke(() => Apply(p));
    }

    public static void ShowWindow() => Show(activate: true);

    private static void Show(bool activate)
    {
        // An automatic show does not take the focus from the session window.
        s_window ??= new FileTransferWindow { ShowActivated = activate };
        // ShowActivated is set only when the window is made; a reused window keeps it.
        s_window.Show();
        if (!activate) return;
        if (s_window.WindowState == WindowState.Minimized) s_window.WindowState = WindowState.Normal;
        s_window.Activate();
    }

    private static void Apply(TransferProgress p)
    {
        var row = s_rows.FirstOrDefault(r => r.Key == p.Key);
        // A new row counts as open, so a transfer whose first report is already final is still
        // counted once.
        var wasOpen = row is null || row.State == TransferState.Running;
        if (row is null)
        {
            // Auto-shows only when a busy spell starts and no window exists.
            if (!s_busy && p.State == TransferState.Running && AutoShowWindow && s_window is null) Show(activate: false);
            row = new Row(p.Key, p.FileName, p.Outgoing);
            s_rows.Insert(0, row);
            s_window?.UpdateEmpty();
        }
        row.Update(p);
        if (wasOpen && p.State != TransferState.Running)
        {
            if (p.State == TransferState.Completed) s_ok++; else s_failed++;
        }

        var running = s_rows.Where(r => r.State == TransferState.Running).ToList();
        if (running.Count > 0)
        {
            s_busy = true;
            long done = running.Sum(r => r.Done), total = running.Sum(r => r.Total);
            // Over running rows only: 1 MB done of one running 4 MB file gives 25; total 0 gives
            // 0.
            ActivityChanged?.Invoke($"{running.Count} انتقال — {(total > 0 ? done * 100 / total : 0)}٪");
        }
        else if (s_busy || wasOpen)
        {
            // Once per busy spell; wasOpen covers a spell whose only transfer was final from its
            // first report.
            s_busy = false;
            ActivityChanged?.Invoke(null);
            AllFinished?.Invoke(s_ok, s_failed);
            s_ok = s_failed = 0;
        }
    }

    private void UpdateEmpty() => EmptyText.Visibility = s_rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    public sealed class Row : INotifyPropertyChanged
    {
        private long _lastTick, _lastDone;
        private string? _error;

        public Row(string key, string name, bool outgoing)
        {
            Key = key; Name = name; Arrow = outgoing ? "⬆" : "⬇";
            _lastTick = Environment.TickCount64;
        }

        public string Key { get; }
        public string Name { get; }
        public string Arrow { get; }
        public TransferState State { get; private set; }
        public long Done { get; private set; }
        public long Total { get; private set; }
        public string SpeedText { get; private set; } = "";
        /// <summary>
        /// An empty file shows 100 once completed and 0 before.
        /// </summary>
        public double Percent => Total > 0 ? Done * 100.0 / Total : State == TransferState.Completed ? 100 : 0;
        public string PercentText => $"{Percent:0}٪";
        public string StateText => State switch
        {
            TransferState.Running => "در حال انتقال",
            TransferState.Completed => "انجام شد",
            TransferState.Cancelled => "لغو شد",
            _ => string.IsNullOrEmpty(_error) ? "ناموفق" : "ناموفق: " + _error,
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Update(TransferProgress p)
        {
            var now = Environment.TickCount64;
            // Speed over the gap since the last report: 512 KiB in 250 ms gives 2 MiB/s. The tick
            // check avoids dividing by zero, and fewer bytes than before count as 0.
            if (p.State == TransferState.Running && now > _lastTick)
                SpeedText = FileSizeFormatter.Format(Math.Max(0, p.BytesDone - _lastDone) * 1000 / (now - _lastTick)) + "/s";
            else if (p.State != TransferState.Running) SpeedText = "";
            _lastTick = now; _lastDone = p.BytesDone;
            State = p.State; Done = p.BytesDone; Total = p.TotalBytes; _error = p.Error;
            // An empty name tells the bindings that every property changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
