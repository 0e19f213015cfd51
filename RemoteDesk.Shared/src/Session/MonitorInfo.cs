namespace RemoteDesk.Shared.Session;

/// <summary>
/// Describes one display: its index, its pixel size, and whether it's the
/// primary display.
/// </summary>
public readonly record struct MonitorInfo(int Index, int Width, int Height, bool IsPrimary);
