using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class AgentPipeClientTests
{
    [DllImport("libc")]
    private static extern int setsid();

    [Fact]
    public async Task A_bad_length_from_the_agent_closes_the_pipe_and_connects_again()
    {
        // A container may start the tests in session 0 (its session leader outside the pid
        // namespace), which the client refuses as the services' session: a session of their own
        // stands in for a user's.
        if (Process.GetCurrentProcess().SessionId <= 0) Assert.NotEqual(-1, setsid());
        NamedPipeServerStream Agent() => new(AgentIpc.PipeName(), PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var first = Agent();
        using var client = new AgentPipeClient();
        client.Start();
        await first.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
        await first.WriteAsync(new byte[] { 7, 0xFF, 0xFF, 0xFF, 0xFF });   // length -1

        using var second = Agent();
        await second.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
    }
}
