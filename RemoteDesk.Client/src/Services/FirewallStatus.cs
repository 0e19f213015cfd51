namespace RemoteDesk.Client.Services;

/// <summary>Result of FirewallHelper.Check.</summary>
public enum FirewallStatus
{
    /// <summary>The firewall could not be queried.</summary>
    Unknown,
    /// <summary>Both inbound rules exist and are enabled.</summary>
    Ok,
    /// <summary>An inbound rule is absent or disabled.</summary>
    Missing,
}
