using System.Diagnostics;
using RemoteDesk.Shared.Agent;

namespace RemoteDesk.Client.Services;

/// <summary>Where the session agent and the host process of one Windows session meet.</summary>
public static class AgentIpc
{
    /// <summary>
    /// The pipe of this process's Windows session; the agent (SYSTEM) and the host process (the
    /// user) run in the same session, so both get the same name.
    /// </summary>
    public static string PipeName() => AgentProtocol.PipeNameFor(Process.GetCurrentProcess().SessionId);
}
