using System.IO;
using System.Text;
using System.Text.Json;
using RemoteDesk.Client.Models;

namespace RemoteDesk.Client.Services;

/// <summary>
/// The per-user settings file: <see cref="Data"/> kept in &lt;folder&gt;/addressbook.json. Property
/// names stay PascalCase (App reads "RunAsAdmin" from the raw file).
/// </summary>
public sealed class AddressBook
{
    private const string FileName = "addressbook.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string? _folderPath;

    private readonly object _lock = new();
    private readonly string _folder;

    public AddressBook() : this(FolderPath) { }

    /// <summary>A book kept in <paramref name="folder"/> instead of <see cref="FolderPath"/>.</summary>
    public AddressBook(string folder) => _folder = folder;

    public AddressBookData Data { get; private set; } = new();

    /// <summary>
    /// The account's own ID and secret while the machine's are in <see cref="Data"/>; Save writes
    /// these as MyId/MySecret so the per-user file keeps the account's identity.
    /// </summary>
    public (string? Id, string? Secret)? UserIdentityForDisk { get; set; }

    /// <summary>
    /// The data folder: --data-dir="…" from the command line (an elevated relaunch passes it on),
    /// else %AppData%\PeldeNor.
    /// </summary>
    public static string FolderPath => _folderPath ??= FolderFor(Environment.GetCommandLineArgs());

    internal static string FolderFor(string[] args)
    {
        const string flag = "--data-dir=";
        var arg = args.LastOrDefault(a => a.StartsWith(flag, StringComparison.OrdinalIgnoreCase));
        var dir = arg?[flag.Length..].Trim().Trim('"');
        return !string.IsNullOrEmpty(dir)
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldeNor");
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>Reads the file; a missing or unreadable one keeps the defaults.</summary>
    public void Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var data = JsonSerializer.Deserialize<AddressBookData>(File.ReadAllText(FilePath), Json);
                if (data != null) Data = data;
            }
            catch (Exception ex)
            {
                AppLog.Log("SETTINGS", "خواندنِ تنظیمات ممکن نشد — مقادیرِ پیش‌فرض به کار می‌رود: " + ex.Message);
            }
        }
    }

    /// <summary>Writes the file atomically (.tmp, then rename); throws on failure.</summary>
    public void Save()
    {
        lock (_lock)
        {
            string json;
            if (UserIdentityForDisk is { } user)
            {
                var node = JsonSerializer.SerializeToNode(Data, Json)!;
                node["MyId"] = user.Id;
                node["MySecret"] = user.Secret;
                json = node.ToJsonString(Json);
            }
            else json = JsonSerializer.Serialize(Data, Json);

            Directory.CreateDirectory(_folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }
}
