namespace RemoteDesk.Stubs;

/// <summary>
/// Stand-in for the outside servers PeldeNor talks to, on loopback only: the rendezvous hub
/// (SignalR at /rendezvous), the HTTP API (/api), the relay (TCP) and STUN (UDP). Settings come from appsettings.json,
/// section "Stubs". Tests start it in-process with their own ports.
/// </summary>
public static class StubHost
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var settings = builder.Configuration.GetSection("Stubs").Get<StubSettings>() ?? new StubSettings();
        builder.WebHost.UseUrls($"http://127.0.0.1:{settings.HttpPort}");
        builder.Services.AddSingleton(settings);
        builder.Services.AddHostedService<RelayServer>();
        builder.Services.AddHostedService<StunServer>();
        builder.Services.AddSignalR().Services.AddSingleton<RendezvousState>();
        builder.Services.AddApi();
        var app = builder.Build().MapApi();
        app.MapHub<RendezvousHub>("/rendezvous");
        return app;
    }
}

/// <summary>The stand-in's settings (appsettings.json, section "Stubs").</summary>
public sealed partial class StubSettings
{
    /// <summary>HTTP port of the hub and the API.</summary>
    public int HttpPort { get; set; } = 5080;
    public int RelayPort { get; set; } = 5443;
    /// <summary>How long the relay waits for a connection's partner (tests shorten it).</summary>
    public int RelayPairingTimeoutMs { get; set; } = RemoteDesk.Shared.Relay.RelayProtocol.PairingTimeoutMs;
    public int StunPort { get; set; } = 3478;
    /// <summary>Second STUN port, for the client's NAT type test; the client takes it as StunPort + 1.</summary>
    public int StunAltPort { get; set; } = 3479;
    /// <summary>Relay address the hub hands out.</summary>
    public string RelayHost { get; set; } = "localhost";
    /// <summary>QualityPolicy JSON the hub gives as the client config ("" = none).</summary>
    public string QualityPolicyJson { get; set; } = "";
    /// <summary>SessionLimits of the unpaid tier "free" (0 minutes = unlimited).</summary>
    public int FreeMaxQuality { get; set; } = 75;
    public int FreeMaxFps { get; set; } = 20;
    public int FreeMaxMinutes { get; set; }
}
