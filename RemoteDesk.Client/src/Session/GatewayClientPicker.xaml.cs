using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client.Session;

/// <summary>Chooses one of the clients behind an organisation gateway.</summary>
public partial class GatewayClientPicker : Window
{
    /// <summary>The chosen client's gateway address (gatewayId-ext), or null when cancelled.</summary>
    public static string? Pick(Window owner, string gatewayTarget, GatewayClientList list)
    {
        var dlg = new GatewayClientPicker(list);
        // An owner that is not shown yet cannot own a dialog.
        if (owner is { IsLoaded: true, IsVisible: true }) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Returns null both on cancel and when no client was chosen. _selected is set only by
        // OnConnect.
        return dlg.ShowDialog() == true && dlg._selected is { } c ? GatewayAddress.Format(gatewayTarget, c.Ext) : null;
    }

    private GatewayClientPicker(GatewayClientList list)
    {
        InitializeComponent();
        _all = list.Clients.Select(c => new Row { Info = c }).ToList();
        TitleText.Text = string.IsNullOrWhiteSpace(list.GatewayName) ? "انتخابِ سیستم" : list.GatewayName;
        SubtitleText.Text = $"{_all.Count} سیستم در دسترسِ شماست. نام یا شماره\u200Cی داخلی را تایپ کنید یا از فهرست انتخاب کنید.";
        ApplyFilter();
        // Focus waits for Loaded.
        Loaded += (_, _) => FilterBox.Focus();
    }

    private readonly List<Row> _all;
    private GatewayClientInfo? _selected;

    /// <summary>One list row for a client behind the gateway.</summary>
    public sealed class Row
    {
        public required GatewayClientInfo Info { get; init; }
        public string Icon => Info.Online ? "🟢" : "⚪";
        public string Title => string.IsNullOrWhiteSpace(Info.Name) ? $"داخلیِ {Info.Ext}" : Info.Name;
        public string Detail => $"داخلیِ {Info.Ext}"
            + (string.IsNullOrWhiteSpace(Info.Group) ? "" : " · " + Info.Group)
            + (Info.Online ? " · آنلاین" : " · آفلاین");

        public bool Matches(string q) =>
            Info.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Info.Group.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Info.Ext.ToString() == q;
    }

    private void ApplyFilter()
    {
        var q = FilterBox.Text.Trim();
        FilterPlaceholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // An empty query shows every row in the gateway's order.
        var rows = q.Length == 0 ? _all : _all.Where(r => r.Matches(q)).ToList();
        ClientList.ItemsSource = rows;
        // An exact extension match is preferred over the first row. Typing "12" selects ext 12
        // even when an earlier row's name also contains "12".
        if (rows.Count > 0) ClientList.SelectedItem = rows.FirstOrDefault(r => r.Info.Ext.ToString() == q) ?? rows[0];
        // When the filter leaves no rows, the connect button is disabled.
        ConnectButton.IsEnabled = ClientList.SelectedItem is not null;
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void OnFilterKeyDown(object sender, KeyEventArgs e)
    {
        // Up/Down in the search box move the list selection.
        var count = (ClientList.ItemsSource as IList<Row>)?.Count ?? 0;
        var idx = ClientList.SelectedIndex;
        if (e.Key == Key.Down && count > 0)
        {
            // Down stops at the last row. With no selection (index -1) it moves to the first row.
            ClientList.SelectedIndex = Math.Min(idx + 1, count - 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && idx > 0)
        {
            ClientList.SelectedIndex = idx - 1;
            e.Handled = true;
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => ConnectButton.IsEnabled = ClientList.SelectedItem is not null;

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e) => OnConnect(sender, e);

    private void OnConnect(object sender, RoutedEventArgs e)
    {
        // A double-click or Connect with nothing selected leaves the dialog open.
        if (ClientList.SelectedItem is not Row row) return;
        _selected = row.Info;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the button was already released by the time it runs.
        if (e.ButtonState == MouseButtonState.Pressed)
            try { DragMove(); } catch { }
    }
}
