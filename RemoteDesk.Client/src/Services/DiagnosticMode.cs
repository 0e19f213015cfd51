namespace RemoteDesk.Client.Services;

/// <summary>
/// The hidden troubleshooting mode (Ctrl+Shift+Alt+D): log tab, editable server address, relay-only
/// switch. Kept in memory only, so every start begins with it off.
/// </summary>
public static class DiagnosticMode
{
    public static bool Enabled { get; private set; }

    /// <summary>Flips the mode and returns the new state.</summary>
    public static bool Toggle() => Enabled = !Enabled;
}
