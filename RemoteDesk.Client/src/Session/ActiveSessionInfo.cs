namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// Immutable record; equality compares all four strings and Ended by value.
    /// </summary>
    public sealed record ActiveSessionInfo(string SessionId, string ViewerName, string MachineName, string RemoteEndpoint)
    {
        /// <summary>The session has ended (the row is kept for the log).</summary>
        public bool Ended { get; init; }
    }
}
