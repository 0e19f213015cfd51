namespace RemoteDesk.Client.Session;

/// <summary>The viewer window; issue 8 adds the window itself to this partial class.</summary>
public partial class RemoteSessionWindow
{
    /// <summary>Automatic quality (ramp and congestion) for new viewer sessions; the main window sets it from the settings.</summary>
    public static bool AutoQualityDefault { get; set; }
}
