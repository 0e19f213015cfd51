using System.Windows;

namespace RemoteDesk.Client;

/// <summary>
/// ارجاع جلسه به یک دکمه/عنصر — نسخهٔ AttachedProperty از الگوی تگ.
/// </summary>
public static class SessionRef
{
    /// <summary>
    /// The default is "", so GetId on an element that was never tagged returns empty, not null.
    /// </summary>
    public static readonly DependencyProperty IdProperty =
        DependencyProperty.RegisterAttached("Id", typeof(string), typeof(SessionRef),
            new PropertyMetadata(""));

    public static void SetId(DependencyObject element, string value) => element.SetValue(IdProperty, value);
    public static string GetId(DependencyObject element) => (string)element.GetValue(IdProperty);

    /// <summary>sender را می‌پذیرد؛ Id جلسه را برمی‌گرداند (attached یا tag قدیمی).</summary>
    public static string? From(object? sender)
    {
        if (sender is not DependencyObject d) return null;
        var id = GetId(d);
        if (!string.IsNullOrEmpty(id)) return id;
        // Falls back to the older Tag pattern, but only when Tag holds a string. Otherwise it
        // returns null.
        return sender is FrameworkElement fe ? fe.Tag as string : null;
    }
}
