namespace RemoteDesk.Stubs;

/// <summary>Stand-in STUN server (issue 4 fills it in).</summary>
public sealed class StunServer(StubSettings settings) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
