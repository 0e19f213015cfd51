using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>One side of a ChatWindow conversation. Stored as a value object so the
/// copy-on-right-click always has the full unwrapped text, not whatever is on screen.</summary>
public sealed class ChatMessage
{
    public string Text { get; init; } = "";
    public bool IsMine { get; init; }
    /// <summary>
    /// With no Dir given, a message renders right-to-left.
    /// </summary>
    public FlowDirection Dir { get; init; } = FlowDirection.RightToLeft;
}

/// <summary>
/// Support chat between the viewer and the remote operator, with per-message copy.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly Action<string> _send;

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    public ChatWindow(string peerLabel, Action<string> send)
    {
        InitializeComponent();
        _send = send;
        Title = "چت — " + peerLabel;
        MessagesList.ItemsSource = Messages;
        // Direction and focus are applied on Loaded, once the visual tree exists.
        Loaded += (_, _) => { LocalizationManager.ApplyDirection(this); InputBox.Focus(); };
    }

    /// <summary>Adds a message received from the peer and brings the window forward.</summary>
    public void AppendIncoming(string text)
    {
        // Invoke marshals onto the UI thread, because incoming messages may arrive on another
        // thread; the caller waits until the message is added.
        Dispatcher.Invoke(() =>
        {
            Messages.Add(new ChatMessage { Text = text, IsMine = false, Dir = Detect(text) });
            Scroller.ScrollToEnd();

            // Topmost is toggled on and back off rather than left on, so the window
            // comes to the front without staying above all other windows.
            try
            {
                if (!IsVisible) Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Topmost = true;
                Activate();
                Topmost = false;
            }
            catch
            {
                // Best effort only — a failure to raise the window must never break the
                // rest of the app, and the user can still open it manually.
            }
        });
    }

    private void OnSendClick(object sender, RoutedEventArgs e) => SendCurrent();

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SendCurrent();
            // Any Enter sends, with or without Shift, so the box never takes a line break from the
            // keyboard.
            e.Handled = true;
        }
    }

    private void SendCurrent()
    {
        // Surrounding whitespace is trimmed, so blank input sends nothing.
        var text = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // The message is echoed locally before sending, and a failed send is swallowed, so it
        // stays on screen either way.
        Messages.Add(new ChatMessage { Text = text, IsMine = true, Dir = Detect(text) });
        Scroller.ScrollToEnd();
        InputBox.Clear();
        try { _send(text); } catch { }
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
        => InputBox.FlowDirection = Detect(InputBox.Text);

    private void OnCopyMessage(object sender, RoutedEventArgs e)
    {
        // CommandParameter carries the bound Text of the bubble that was right-clicked.
        if (sender is MenuItem mi && mi.CommandParameter is string text)
            try { Clipboard.SetText(text); } catch { }
    }

    private void OnCopyAll(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var m in Messages) { sb.Append(m.IsMine ? "من: " : "او: "); sb.AppendLine(m.Text); }
        try { Clipboard.SetText(sb.ToString()); } catch { }
    }

    private static FlowDirection Detect(string t)
    {
        // The first decisive letter wins: U+0590–U+08FF gives right-to-left and ASCII Latin gives
        // left-to-right. Other characters are skipped, so "hi سلام" is left-to-right and "123"
        // falls through to right-to-left.
        foreach (var c in t)
            if (c >= '\u0590' && c <= '\u08FF') return FlowDirection.RightToLeft; // Hebrew/Arabic scripts
            else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return FlowDirection.LeftToRight;
        return FlowDirection.RightToLeft;
    }
}
