/*
 * Builds, in code, a window that lists the feedback messages this user has sent, each with the
 * support team's reply shown beneath it. The caller passes in three callbacks: one supplies
 * tracking codes, one records codes whose reply has been shown, and one opens a compose form.
 * LoadAsync runs on the first Loaded event, on each Refresh click, and on activation after
 * MarkDirty. It queries FeedbackClient.TrackAsync with the codes and an optional access token,
 * then renders one card per returned item through Card.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// پیگیریِ پیام‌هایی که همین کاربر فرستاده و دیدنِ پاسخِ تیمِ پشتیبانی در خودِ برنامه.
/// </summary>
public sealed class MyFeedbackWindow : Window
{
    private readonly FeedbackClient _api;
    /// <summary>
    /// Called again on every load, so codes added after the window opened are included in the next
    /// query.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _codes;
    private readonly string? _token;
    /// <summary>
    /// Receives only the codes of items that already carry a non-blank reply.
    /// </summary>
    private readonly Action<IEnumerable<string>> _markSeen;
    private readonly Action _newMessage;
    private readonly StackPanel _list = new();
    private readonly TextBlock _info = new();
    /// <summary>
    /// Set by MarkDirty and cleared by the Activated handler before it reloads, so one mark causes
    /// one reload.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Load counter; each LoadAsync takes the next value and compares it after the await.
    /// </summary>
    private int _loads;

    public MyFeedbackWindow(string serverUrl, string? accessToken,
        Func<IReadOnlyList<string>> codes, Action<IEnumerable<string>> markSeen, Action newMessage)
    {
        _api = new FeedbackClient(serverUrl);
        // A blank or whitespace-only token becomes null, which the empty-state check below relies
        // on.
        _token = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken;
        _codes = codes;
        _markSeen = markSeen;
        _newMessage = newMessage;
        Title = "پیام‌های من — PeldeNor";
        Width = 620; Height = 640; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma");
        SetResourceReference(BackgroundProperty, "BgBrush");

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 16, 16, 8) };
        var refresh = new Button { Content = "تازه‌سازی", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        refresh.Click += async (_, _) => await LoadAsync();
        var compose = new Button { Content = "پیامِ جدید…", Padding = new Thickness(12, 4, 12, 4) };
        compose.Click += (_, _) => _newMessage();
        bar.Children.Add(refresh);
        bar.Children.Add(compose);

        _info.Margin = new Thickness(16, 0, 16, 8);
        _info.TextWrapping = TextWrapping.Wrap;
        _info.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _list.Margin = new Thickness(16, 0, 16, 16);

        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_info, Dock.Top);
        var outer = new DockPanel();
        outer.Children.Add(bar);
        outer.Children.Add(_info);
        outer.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = outer;

        // The first fetch waits for Loaded, when the visual tree exists.
        Loaded += async (_, _) => await LoadAsync();
        // اگر در این فاصله پیامِ تازه‌ای ثبت شده، با فعال‌شدنِ پنجره فهرست دوباره گرفته می‌شود
        Activated += async (_, _) => { if (_dirty) { _dirty = false; await LoadAsync(); } };
    }

    /// <summary>فهرست در فعال‌شدنِ بعدیِ پنجره دوباره گرفته شود.</summary>
    public void MarkDirty() => _dirty = true;

    private async Task LoadAsync()
    {
        // Only the newest of overlapping loads fills the list.
        var load = ++_loads;
        // Old cards are cleared before the request starts, so a failed or empty result never
        // leaves stale items on screen.
        _list.Children.Clear();
        _info.Text = "در حالِ دریافت…";
        var codes = _codes();
        // With no codes and no token there is nothing to ask the server for, so the method returns
        // before any network call.
        if (codes.Count == 0 && _token == null)
        {
            _info.Text = "هنوز پیامی از این برنامه فرستاده نشده است.";
            return;
        }
        var items = await _api.TrackAsync(codes, _token);
        // Example: Refresh is clicked twice quickly. The first call takes 1 and the second takes
        // 2. When the first await finishes, _loads is 2, so that call returns without touching the
        // list.
        if (load != _loads) return;
        // A null result is treated as a failed request and shows a message asking the user to
        // check the connection and refresh. An empty list is treated as a successful request with
        // no matches.
        if (items is null)
        {
            _info.Text = "دریافتِ پیام‌ها ممکن نشد — اتصالِ اینترنت را بررسی کنید و «تازه‌سازی» را بزنید.";
            return;
        }
        if (items.Count == 0) { _info.Text = "پیامی پیدا نشد."; return; }

        _info.Text = $"{items.Count} پیام. پاسخ‌های تیمِ زدسک زیرِ هر پیام نمایش داده می‌شود.";
        foreach (var it in items) _list.Children.Add(Card(it));
        _markSeen(items.Where(i => !string.IsNullOrWhiteSpace(i.Reply)).Select(i => i.Code));
    }

    /// <summary>
    /// Builds a card from a status line, the subject, and a metadata line with kind, Shamsi date
    /// and tracking code. A reply box is added only when Reply is non-blank.
    /// </summary>
    private static UIElement Card(FeedbackClient.TrackItem it)
    {
        var stack = new StackPanel();
        var head = new DockPanel();
        var st = new TextBlock { Text = it.Status, FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        // The status text uses OnlineBrush once a reply exists and MutedBrush otherwise.
        st.SetResourceReference(TextBlock.ForegroundProperty,
            string.IsNullOrWhiteSpace(it.Reply) ? "MutedBrush" : "OnlineBrush");
        DockPanel.SetDock(st, Dock.Left);
        head.Children.Add(st);
        var subject = new TextBlock { Text = it.Subject, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        subject.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        head.Children.Add(subject);
        stack.Children.Add(head);

        // CreatedUtc is converted to local time before formatting, so the shown date follows the
        // machine's time zone.
        var meta = new TextBlock { Text = $"{it.Kind} · {PersianDate.ToShamsi(it.CreatedUtc.ToLocalTime())} · کدِ پیگیری {it.Code}", FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        meta.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        stack.Children.Add(meta);

        if (!string.IsNullOrWhiteSpace(it.Reply))
        {
            var rep = new TextBlock { Text = it.Reply, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            rep.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var label = new TextBlock { Text = "پاسخِ تیمِ زدسک:", FontWeight = FontWeights.SemiBold, FontSize = 12 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var box = new StackPanel();
            box.Children.Add(label);
            box.Children.Add(rep);
            var border = new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 8, 0, 0), Child = box };
            border.SetResourceReference(Border.BackgroundProperty, "FieldBrush");
            stack.Children.Add(border);
        }
        var card = new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 10), Child = stack };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        return card;
    }
}
