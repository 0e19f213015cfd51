using System.IO.Pipes;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class AgentPipeClientTests
{
    [Fact]
    public async Task A_bad_length_from_the_agent_closes_the_pipe_and_connects_again()
    {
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
