using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RemoteDesk.Shared;

namespace RemoteDesk.Client.Services;

/// <summary>
/// The machine-wide store shared with the SYSTEM service host, in %ProgramData%\PeldeNor\Machine:
/// server mode and its server URL and the host's heartbeat (every user may read them), and the
/// unattended password hash (SYSTEM and Administrators only). The machine ID and secret are
/// MachineIdentity's.
/// </summary>
public static class MachineStore
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>A heartbeat older than this means the service host is not running.</summary>
    private static readonly TimeSpan HeartbeatFresh = TimeSpan.FromSeconds(90);
    private static Timer? _heartbeat;

    private static string FolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PeldeNor", "Machine");
    private static string SettingsPath => Path.Combine(FolderPath, "machine.json");
    private static string UnattendedPath => Path.Combine(FolderPath, "unattended.json");
    private static string HeartbeatPath => Path.Combine(FolderPath, "service-heartbeat.json");

    /// <summary>Server mode is on and its service host runs: this instance must not host. The host itself is exempt.</summary>
    public static bool ServerModeBlocksUserHosting =>
        !App.IsServiceHost && IsServerModeEnabled && ReadServiceHeartbeat().Active;

    public static bool IsServerModeEnabled
    {
        get { try { return ReadJson<Settings>(SettingsPath)?.ServerMode == true; } catch { return false; } }
    }

    /// <summary>Elevated administrator or SYSTEM, the accounts the store lets write.</summary>
    public static bool CanWrite => PrivilegeContext.IsElevated;

    public static MachineStatus GetStatus()
    {
        var machineId = MachineIdentity.Load()?.Id;
        try
        {
            var hash = ReadJson<Unattended>(UnattendedPath)?.PasswordHash;
            return new MachineStatus(true, machineId, !string.IsNullOrEmpty(hash), null);
        }
        catch (UnauthorizedAccessException) { return new MachineStatus(false, machineId, false, null); }
        catch (Exception ex)
        {
            return new MachineStatus(false, machineId, false, "خواندنِ تنظیماتِ ماشین ممکن نشد: " + ex.Message);
        }
    }

    /// <summary>Hash (PasswordHasher.Hash) of the unattended password, or null when none is set or it can't be read.</summary>
    public static string? GetUnattendedPasswordHash()
    {
        try { return ReadJson<Unattended>(UnattendedPath)?.PasswordHash; } catch { return null; }
    }

    /// <summary>Fresh heartbeat of the --service-host instance and the ID it hosts under.</summary>
    public static (bool Active, string? Id) ReadServiceHeartbeat()
    {
        try
        {
            var hb = ReadJson<Heartbeat>(HeartbeatPath);
            if (hb == null || DateTime.UtcNow - hb.Utc > HeartbeatFresh) return (false, null);
            return (true, hb.Id);
        }
        catch { return (false, null); }
    }

    /// <summary>Run by the --service-host instance: rewrites the heartbeat every 30 s while it lives.</summary>
    public static void StartServiceHeartbeat()
    {
        var id = GetMachineIdentity()?.Id;
        _heartbeat = new Timer(_ =>
        {
            try { WriteJson(HeartbeatPath, new Heartbeat { Id = id, Utc = DateTime.UtcNow }); }
            catch (Exception ex) { AppLog.Log("HOST", "نوشتنِ ضربانِ سرویس ممکن نشد: " + ex.Message); }
        }, null, TimeSpan.Zero, HeartbeatInterval);
    }

    /// <summary>Stores the unattended password's hash and this machine's ID and secret for the service host.</summary>
    public static bool TrySetUnattendedPassword(string pw, string? myId, string? mySecret, out string? error)
    {
        error = null;
        if (!CanWrite) { error = "برای این کار برنامه را با دسترسیِ مدیر اجرا کنید."; return false; }
        if (AccessSecurity.ValidatePersistentPassword(pw) is { } weak) { error = weak; return false; }
        if (string.IsNullOrEmpty(myId) || string.IsNullOrEmpty(mySecret))
        {
            error = "این سیستم هنوز شناسه ندارد — اول به سرور وصل شوید.";
            return false;
        }
        try
        {
            Directory.CreateDirectory(MachineIdentity.FolderPath);
            if (!MachineIdentity.Save(myId, mySecret)) { error = "ذخیره‌ی شناسه‌ی ماشین ممکن نشد."; return false; }
            WriteJson(UnattendedPath, new Unattended { PasswordHash = PasswordHasher.Hash(pw) }, AdminOnlyFile());
            return true;
        }
        catch (Exception ex) { error = "ذخیره در تنظیماتِ ماشین ممکن نشد: " + ex.Message; return false; }
    }

    public static bool TryClearUnattendedPassword(out string? error)
    {
        error = null;
        if (!CanWrite) { error = "برای این کار برنامه را با دسترسیِ مدیر اجرا کنید."; return false; }
        try { File.Delete(UnattendedPath); return true; }
        catch (Exception ex) { error = "حذفِ رمز ممکن نشد: " + ex.Message; return false; }
    }

    public static bool TrySetServerMode(bool enabled, string serverUrl, out string? error)
    {
        error = null;
        if (!CanWrite) { error = "برای این کار برنامه را با دسترسیِ مدیر اجرا کنید."; return false; }
        if (enabled && string.IsNullOrWhiteSpace(serverUrl)) { error = "آدرسِ سرور را وارد کنید."; return false; }
        try
        {
            WriteJson(SettingsPath, new Settings { ServerMode = enabled, ServerUrl = serverUrl });
            return true;
        }
        catch (Exception ex) { error = "ذخیره در تنظیماتِ ماشین ممکن نشد: " + ex.Message; return false; }
    }

    public static (string Id, string Secret)? GetMachineIdentity() => MachineIdentity.Load();

    public static string? GetServerUrl()
    {
        try { return ReadJson<Settings>(SettingsPath)?.ServerUrl; } catch { return null; }
    }

    private static T? ReadJson<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    /// <summary>Atomic write (.tmp, then rename); the .tmp gets <paramref name="acl"/> first when given.</summary>
    private static void WriteJson<T>(string path, T value, FileSecurity? acl = null)
    {
        EnsureFolder();
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value), new UTF8Encoding(false));
        if (acl != null) new FileInfo(tmp).SetAccessControl(acl);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Creates the folder with its own ACL: SYSTEM and Administrators full control, Users read.</summary>
    private static void EnsureFolder()
    {
        var dir = new DirectoryInfo(FolderPath);
        if (dir.Exists) return;
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid),
            FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid),
            FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid),
            FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        dir.Parent?.Create();
        dir.Create(sec);
    }

    /// <summary>SYSTEM and Administrators only: the unattended hash is the key of every proof.</summary>
    private static FileSecurity AdminOnlyFile()
    {
        var sec = new FileSecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid),
            FileSystemRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid),
            FileSystemRights.FullControl, AccessControlType.Allow));
        return sec;
    }

    private static SecurityIdentifier Sid(WellKnownSidType type) => new(type, null);

    private sealed class Settings
    {
        public bool ServerMode { get; set; }
        public string? ServerUrl { get; set; }
    }

    private sealed class Unattended
    {
        public string? PasswordHash { get; set; }
    }

    private sealed class Heartbeat
    {
        public string? Id { get; set; }
        public DateTime Utc { get; set; }
    }
}
