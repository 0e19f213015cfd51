namespace RemoteDesk.Shared;

/// <summary>Rough health of a session link, for the status bar.</summary>
public enum LinkQuality
{
    Unknown,
    Poor,
    Fair,
    Good,
}
