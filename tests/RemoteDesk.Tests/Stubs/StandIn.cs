using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RemoteDesk.Shared.Relay;
using RemoteDesk.Stubs;

namespace RemoteDesk.Tests.Stubs;

/// <summary>The stand-in servers started in-process on free loopback ports, on their own settings otherwise.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Url => App.Urls.First();

    private StandIn(WebApplication app) => App = app;

    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        var app = StubHost.Create(["--Stubs:HttpPort=0", "--Stubs:RelayPort=0", "--Stubs:StunPort=0", "--Stubs:StunAltPort=0",
            "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        return new StandIn(app);
    }

    /// <summary>An allocation on this relay, as the hub hands one out.</summary>
    public RelayAllocation Alloc(string token) => new()
    {
        Success = true, RelayId = 1, RelayName = "stub", Token = token,
        RelayHost = App.Services.GetRequiredService<StubSettings>().RelayHost,
        RelayPort = App.Services.GetServices<IHostedService>().OfType<RelayServer>().Single().Port,
    };

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
