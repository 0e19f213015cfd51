using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// Open viewer sessions as tabs of one shared window. A session window whose JoinTabs is set
/// hands its content to a tab here (while Enabled) and stays open but unseen; closing the tab
/// closes that session window, and closing the tab window closes them all.
/// </summary>
public static class SessionTabs
{
    /// <summary>Set from the settings (AddressBook.OpenSessionsInTabs); read when a session window is shown.</summary>
    public static bool Enabled { get; set; }

    private static Window? _host;
    private static TabControl? _tabs;
    private static bool _hostClosing;

    internal static void Join(RemoteSessionWindow owner, UIElement content, SessionView view)
    {
        if (_host is null)
        {
            var tabs = new TabControl { Background = Brushes.Black, Padding = new Thickness(0) };
            var host = new Window { Title = "PeldeNor", Width = 1280, Height = 800, Content = tabs, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            LocalizationManager.ApplyDirection(host);
            host.Deactivated += (_, _) => { if (tabs.SelectedItem is TabItem { Tag: RemoteSessionWindow w }) w.ReleaseHeldKeys(); };
            host.Closing += (_, _) =>
            {
                _hostClosing = true;
                foreach (var t in tabs.Items.OfType<TabItem>().ToList())
                    if (t.Tag is RemoteSessionWindow w) w.Close();
            };
            host.Closed += (_, _) => { _host = null; _tabs = null; _hostClosing = false; };
            _host = host; _tabs = tabs;
            host.Show();
        }

        var dot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        var close = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0), Focusable = false };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(dot);
        header.Children.Add(new TextBlock { Text = view.PeerLabel, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(close);
        var tab = new TabItem { Header = header, Content = content, Tag = owner };
        close.Click += (_, _) => owner.Close();
        // ConnectedChanged is raised on the UI thread.
        view.ConnectedChanged += on => dot.Fill = Application.Current?.TryFindResource(on ? "OnlineBrush" : "OfflineBrush") as Brush ?? dot.Fill;
        _tabs!.Items.Add(tab);
        Select(owner);
    }

    /// <summary>Brings the session's tab to the front.</summary>
    internal static void Select(RemoteSessionWindow owner)
    {
        var tab = Find(owner);
        if (tab is null || _host is null) return;
        _tabs!.SelectedItem = tab;
        if (_host.WindowState == WindowState.Minimized) _host.WindowState = WindowState.Normal;
        _host.Activate();
    }

    /// <summary>Takes the session's tab away; the tab window closes with its last tab.</summary>
    internal static void Leave(RemoteSessionWindow owner)
    {
        var tab = Find(owner);
        if (tab is null) return;
        _tabs!.Items.Remove(tab);
        tab.Content = null;
        if (_tabs.Items.Count == 0 && !_hostClosing) _host?.Close();
    }

    private static TabItem? Find(RemoteSessionWindow owner) => _tabs?.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag == owner);
}
