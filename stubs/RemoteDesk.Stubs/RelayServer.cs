namespace RemoteDesk.Stubs;

/// <summary>Stand-in relay (issue 4 fills it in).</summary>
public sealed class RelayServer(StubSettings settings) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
