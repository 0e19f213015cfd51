using System.Net.Http;
using RemoteDesk.Client.Models;

namespace RemoteDesk.Client.Services;

/// <summary>HttpClients that follow the connection settings (proxy, learned route) and TlsTrust.</summary>
public static class HttpFactory
{
    /// <summary>The saved connection settings; null until the main window sets them (system proxy).</summary>
    public static ProxySettings? CurrentProxy { get; set; }

    /// <summary>The caller owns (disposes) the client; the handler goes with it.</summary>
    public static HttpClient Create(TimeSpan timeout)
        => new(NetworkRoute.CreateHandler(CurrentProxy), disposeHandler: true) { Timeout = timeout };
}
