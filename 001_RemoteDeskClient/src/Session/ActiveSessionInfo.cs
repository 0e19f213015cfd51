namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// Immutable record; equality compares all four strings by value.
    /// </summary>
    public sealed record ActiveSessionInfo(string SessionId, string ViewerName, string MachineName, string RemoteEndpoint);
}
