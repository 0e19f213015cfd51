namespace RemoteDesk.Client;

/// <summary>What ElevationDialog shows: the request to restart elevated, or an info page when the
/// process is already elevated or the system service is running.</summary>
public enum ElevationDialogMode
{
    Request,
    Elevated,
    Service,
}
