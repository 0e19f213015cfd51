namespace RemoteDesk.Client.Utils;

/// <summary>How connections to the server leave this machine (RouteInfo.Kind).</summary>
public enum RouteKind
{
    /// <summary>Not evaluated yet, or no route reached the server.</summary>
    Unknown,
    Direct,
    SystemProxy,
    ManualProxy,
}
