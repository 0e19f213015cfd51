/*
 * Switches the app between Persian and English. Apply swaps the language resource dictionary,
 * records the choice and raises LanguageChanged. Direction, T and ApplyDirection then give layout
 * direction and text from the active dictionary.
 */
using System.Linq;
using System.Windows;

namespace RemoteDesk.Client.Services;

/// <summary>لهجه (فارسی/انگلیسی) را اعمال می‌کند.</summary>
public static class LocalizationManager
{
    public static AppLanguage Current { get; private set; } = AppLanguage.Fa;
    public static FlowDirection Direction => Current == AppLanguage.En ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
    public static event Action? LanguageChanged;

    public static void Apply(AppLanguage lang)
    {
        Current = lang;
        var uri = lang == AppLanguage.En ? "Lang/En.xaml" : "Lang/Fa.xaml";
        var dest = Application.Current.Resources.MergedDictionaries;
        var old = dest.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Lang/"));
        // The new dictionary is added before the old one is removed, so lookups still find a value
        // during the switch.
        dest.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
        if (old is not null) dest.Remove(old);
        LanguageChanged?.Invoke();
    }

    public static AppLanguage Toggle()
    {
        Apply(Current == AppLanguage.Fa ? AppLanguage.En : AppLanguage.Fa);
        return Current;
    }

    /// <summary>
    /// Returns the resource string; if it is missing, the fallback is used, and if that is empty
    /// the key itself, e.g. T("X") gives "X".
    /// </summary>
    public static string T(string key, string fallback = "")
        => Application.Current.TryFindResource(key) as string ?? (fallback.Length > 0 ? fallback : key);

    public static void ApplyDirection(FrameworkElement element) => element.FlowDirection = Direction;
}

/// <summary>Stored in AddressBookData.Language as "Fa"/"En".</summary>
public enum AppLanguage { Fa, En }
