using System.Linq;
using System.Windows;

namespace RemoteDesk.Client.Services;

/// <summary>Stored in AddressBookData.Theme as "Dark"/"Light".</summary>
public enum AppTheme { Dark, Light }

/// <summary>Swaps the merged theme dictionary (Themes/Dark.xaml or Themes/Light.xaml), like LocalizationManager does for Lang/.</summary>
public static class ThemeManager
{
    /// <summary>App.xaml merges the dark theme at start.</summary>
    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    public static void Apply(AppTheme theme)
    {
        Current = theme;
        var uri = theme == AppTheme.Light ? "Themes/Light.xaml" : "Themes/Dark.xaml";
        var dest = Application.Current.Resources.MergedDictionaries;
        var old = dest.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Themes/"));
        // Add before remove, so no brush lookup falls in a gap.
        dest.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
        if (old is not null) dest.Remove(old);
    }

    public static AppTheme Toggle()
    {
        Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
        return Current;
    }
}
