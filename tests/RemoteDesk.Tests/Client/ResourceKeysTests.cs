using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
namespace RemoteDesk.Tests.Client;

public class ResourceKeysTests
{
    // FindResource throws on a missing key, so every key the client asks for must be in each
    // language file and each theme file (WPF can't load them here; they are read as XML).
    [Fact]
    public void EveryRequestedKeyIsInBothLangAndBothThemeFiles()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RemoteDesk.sln"))) dir = dir.Parent!;
        var client = Path.Combine(dir.FullName, "RemoteDesk.Client");
        string All(string ext) => string.Concat(Directory.GetFiles(Path.Combine(client, "src"), ext, SearchOption.AllDirectories).Select(File.ReadAllText));
        var cs = All("*.cs");
        var xaml = All("*.xaml");
        var local = Regex.Matches(xaml, "x:Key=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        var used = Regex.Matches(cs, "\"(L_\\w+|\\w+Brush)\"").Concat(Regex.Matches(xaml, "(?:Static|Dynamic)Resource (\\w+)"))
            .Select(m => m.Groups[1].Value).Where(k => !local.Contains(k)).ToHashSet();
        Assert.Contains("L_Online", used);
        Assert.Contains("Line", used);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var missing = new List<string>();
        foreach (var (file, lang) in new[] { ("Lang/Fa.xaml", true), ("Lang/En.xaml", true), ("Themes/Dark.xaml", false), ("Themes/Light.xaml", false) })
        {
            var keys = XDocument.Load(Path.Combine(client, file)).Root!.Elements().Select(e => (string?)e.Attribute(x + "Key")).ToHashSet();
            missing.AddRange(used.Where(k => k.StartsWith("L_") == lang && !keys.Contains(k)).Select(k => file + ": " + k));
        }
        Assert.Empty(missing);
    }
}
