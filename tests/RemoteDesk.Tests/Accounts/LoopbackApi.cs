using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Tests.Accounts;

/// <summary>A small server on 127.0.0.1 (free port) with the routes one test maps.</summary>
internal sealed class LoopbackApi : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }

    /// <summary>
    /// Urls holds the real port only once the app has started, so this runs after StartAsync.
    /// </summary>
    private LoopbackApi(WebApplication app) { _app = app; Url = app.Urls.First(); }

    public static async Task<LoopbackApi> StartAsync(Action<WebApplication> map, Action<IServiceCollection>? services = null)
    {
        HttpFactory.CurrentProxy = new ProxySettings { Mode = NetConnectionMode.Direct };
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port, so tests running at once don't collide.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        services?.Invoke(builder.Services);
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return new LoopbackApi(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
