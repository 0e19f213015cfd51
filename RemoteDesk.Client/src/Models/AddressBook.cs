/*
 * Holds the client's saved settings and local records as plain mutable classes whose initializers
 * supply the values a fresh instance starts with. AddressBookData is the root and owns the nested
 * proxy, access, contact and group objects, and its collection properties start as empty instances
 * rather than null. Only ProxySettings carries logic: it works out which connection mode actually
 * applies from its own flags.
 */
namespace RemoteDesk.Client.Models;


public sealed class AddressBookData
{
    public string MyId { get; set; }
    public string MySecret { get; set; }
    public string MyDisplayName { get; set; } = "کاربر جدید";
    public string ServerUrl { get; set; } = "https://server.example";
    public string GatewayManualAddress { get; set; } = "";
    /// <summary>
    /// These collections start empty, so callers can add to them without a null check unless a null
    /// is assigned to the property.
    /// </summary>
    public Dictionary<string, GatewayCredential> GatewayCredentials { get; set; } = new();
    public List<string> GatewayForcedIds { get; set; } = new();
    public string? IdMachineGuid { get; set; }
    public int GatewayRoute { get; set; } = 0;
    public bool AutoStartInitialized { get; set; }
    public bool AutoConnectServer { get; set; } = true;
    public List<string> FeedbackCodes { get; set; } = new();
    public List<string> FeedbackSeenReplies { get; set; } = new();
    public string Theme { get; set; } = "Dark";
    public string Language { get; set; } = "Fa";
    public int DefaultListenPort { get; set; } = 7000;
    public int DefaultQuality { get; set; } = 40;
    public int DefaultFps { get; set; } = 12;
    public string DefaultCodec { get; set; } = "H264";
    /// <summary>
    /// The default is 1048576, which is 1024 × 1024.
    /// </summary>
    public long FileSpeedLimit { get; set; } = 1048576;
    public bool DefaultFullscreen { get; set; } = true;
    public bool SyncClipboard { get; set; } = true;
    public bool UseServerQualityPolicy { get; set; } = true;
    public string ServerQualityPolicyJson { get; set; } = "";
    public string QualityInternetMode { get; set; } = "full";
    public string QualityLanMode { get; set; } = "full";
    public int QualityStartScale { get; set; } = 50;
    public int QualityStepSeconds { get; set; } = 4;
    public bool QualityCongestion { get; set; } = true;
    public string ScreenshotPath { get; set; } = "";
    public string LastConnectTarget { get; set; } = "";
    public List<ConnectionRecord> ConnectionHistory { get; set; } = new();
    public int? AccountUserId { get; set; }
    public string? AccountUsername { get; set; }
    public string? AccountDisplayName { get; set; }
    public string? AccountContact { get; set; }
    public string? AccountAccessToken { get; set; }
    public string? GoogleClientId { get; set; }
    public bool AutoQualityEnabled { get; set; }
    public bool AllowInsecureCompat { get; set; }
    public string? CachedAnnouncementsJson { get; set; }
    public bool StableQualityMigrated { get; set; }
    public bool DefaultActualSize { get; set; }
    public bool RunAsAdmin { get; set; }
    public AccessSettings Access { get; set; } = new();
    public List<SavedContact> Contacts { get; set; } = new();
    public Dictionary<string, string> SavedPasswords { get; set; } = new();
    public List<SavedGroup> Groups { get; set; } = new();
    public bool ForceRelay { get; set; }
    public bool AutoPasteFiles { get; set; }
    public ProxySettings Proxy { get; set; } = new();
    public bool ShowRemoteCursor { get; set; }
    public bool OpenSessionsInTabs { get; set; }
    public bool ShowTransferWindow { get; set; }
}


public sealed class ProxySettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8080;
    public NetConnectionMode Mode { get; set; } = NetConnectionMode.Direct;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>
    /// Only Direct is upgraded. If Mode is Direct, Enabled is true and Host holds non-whitespace
    /// text, ManualProxy is returned. Any other Mode is returned unchanged, even when Enabled is
    /// false. Example: Mode Direct, Enabled true and a blank Host still give Direct.
    /// </summary>
    public NetConnectionMode GetEffectiveMode()
        => Mode == NetConnectionMode.Direct && Enabled && !string.IsNullOrWhiteSpace(Host)
            ? NetConnectionMode.ManualProxy
            : Mode;
}

public sealed class AccessSettings
{
    public bool InteractiveApproval { get; set; } = true;

    public bool FixedPasswordEnabled { get; set; }

    public string FixedPassword { get; set; } = "";
}

public sealed class SavedContact
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Group membership is stored on both sides, here and in SavedGroup.ContactIds. Nothing in
    /// these classes keeps the two lists consistent, so an edit to one should be mirrored in the
    /// other.
    /// </summary>
    public List<string> GroupIds { get; set; } = new();
}

public sealed class SavedGroup
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, 32 hex digits without hyphens. Assigning
    /// Id afterwards replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public List<string> ContactIds { get; set; } = new();
}
