using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Utils;

namespace RemoteDesk.Client.Services;

/// <summary>
/// The way out to the server: builds the HTTP handlers and WebSockets every connection uses
/// (proxy per the connection settings, TLS through TlsTrust) and tests which route reaches the
/// server. In Auto mode both the system proxy and a direct connection are tried and the faster
/// one that works is learned and used from then on.
/// </summary>
public static class NetworkRoute
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);
    private static volatile RouteInfo _current = new(RouteKind.Unknown, IPAddress.None, "", -1, "هنوز آزمایش نشده");
    private static volatile Uri? _server;

    public static RouteInfo Current => _current;

    /// <summary>Raised when an evaluation ends on another route (kind, address or adapter).</summary>
    public static event Action<RouteInfo>? RouteChanged;

    /// <summary>The server the route is tested against.</summary>
    public static void SetServer(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) _server = uri;
    }

    /// <summary>Tests the routes the settings allow, keeps and logs the fastest; throws when none reaches the server.</summary>
    public static async Task<RouteInfo> EvaluateAsync(string reason)
    {
        var server = _server ?? throw new InvalidOperationException("آدرسِ سرور تعیین نشده است.");
        var settings = HttpFactory.CurrentProxy;
        var candidates = new List<(RouteKind Kind, IWebProxy? Proxy)>();
        switch (settings?.GetEffectiveMode() ?? NetConnectionMode.Auto)
        {
            case NetConnectionMode.Direct: candidates.Add((RouteKind.Direct, null)); break;
            case NetConnectionMode.ManualProxy: candidates.Add((RouteKind.ManualProxy, ManualProxy(settings!))); break;
            default:
                var sys = HttpClient.DefaultProxy;
                if (!sys.IsBypassed(server) && sys.GetProxy(server) != null) candidates.Add((RouteKind.SystemProxy, sys));
                candidates.Add((RouteKind.Direct, null));
                break;
        }

        var results = await Task.WhenAll(candidates.Select(c => ProbeAsync(server, c.Proxy)));
        int best = -1;
        for (int i = 0; i < results.Length; i++)
            if (results[i].Error == null && (best < 0 || results[i].Ms < results[best].Ms)) best = i;

        RouteInfo info;
        if (best < 0)
        {
            info = new RouteInfo(RouteKind.Unknown, IPAddress.None, "", -1, "سرور از هیچ مسیری در دسترس نیست");
            Publish(info, reason);
            throw new IOException(info.Description + ": " + results[0].Error);
        }
        var (kind, proxy) = candidates[best];
        var hop = proxy?.GetProxy(server) ?? server;
        var (localIp, adapter) = LocalEgress(hop.DnsSafeHost, hop.Port);
        var via = kind switch
        {
            RouteKind.SystemProxy => $"پروکسیِ سیستم ({hop.Authority})",
            RouteKind.ManualProxy => $"پروکسیِ دستی ({hop.Authority})",
            _ => "مستقیم",
        };
        var ms = results[best].Ms;
        info = new RouteInfo(kind, localIp, adapter, ms, $"{via} از «{(adapter.Length > 0 ? adapter : "?")}» ({localIp}) — {ms} ms");
        Publish(info, reason);
        return info;
    }

    /// <summary>Handler for connections to the server and the internet, per the given settings.</summary>
    public static HttpMessageHandler CreateHandler(ProxySettings? proxy) => NewHandler(ProxyFor(proxy));

    /// <summary>Handler for a LAN gateway: never through a proxy.</summary>
    public static HttpMessageHandler CreateLanHandler() => NewHandler(null);

    /// <summary>WebSocket to the server over the current connection settings; all headers go on the handshake.</summary>
    public static Task<WebSocket> ConnectWebSocketAsync(Uri uri, IDictionary<string, string> headers, CancellationToken ct)
        => ConnectAsync(uri, headers, ProxyFor(HttpFactory.CurrentProxy), ct);

    /// <summary>WebSocket to a LAN gateway, never through a proxy.</summary>
    public static Task<WebSocket> ConnectLanWebSocketAsync(Uri uri, IDictionary<string, string> headers, CancellationToken ct)
        => ConnectAsync(uri, headers, null, ct);

    private static async Task<WebSocket> ConnectAsync(Uri uri, IDictionary<string, string> headers, IWebProxy? proxy, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try
        {
            foreach (var kv in headers) ws.Options.SetRequestHeader(kv.Key, kv.Value);
            ws.Options.Proxy = proxy;
            ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => TlsTrust.Validate(uri.Host, cert, errors);
            await ws.ConnectAsync(uri, ct);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    private static SocketsHttpHandler NewHandler(IWebProxy? proxy) => new()
    {
        UseProxy = proxy != null,
        Proxy = proxy,
        SslOptions = { RemoteCertificateValidationCallback = TlsTrust.OnRemoteCertificate },
    };

    /// <summary>null = direct. Auto follows the learned route: direct if that was faster, else the system proxy.</summary>
    private static IWebProxy? ProxyFor(ProxySettings? settings) => (settings?.GetEffectiveMode() ?? NetConnectionMode.Auto) switch
    {
        NetConnectionMode.Direct => null,
        NetConnectionMode.ManualProxy => ManualProxy(settings!),
        _ => _current.Kind == RouteKind.Direct ? null : HttpClient.DefaultProxy,
    };

    private static IWebProxy ManualProxy(ProxySettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Host)) return HttpClient.DefaultProxy;
        var p = new WebProxy(s.Host.Trim(), s.Port);
        if (!string.IsNullOrEmpty(s.Username)) p.Credentials = new NetworkCredential(s.Username, s.Password);
        return p;
    }

    /// <summary>Time in ms for an HTTP answer from the server over this proxy (null = direct), or why there was none.</summary>
    private static async Task<(int Ms, string? Error)> ProbeAsync(Uri server, IWebProxy? proxy)
    {
        try
        {
            using var http = new HttpClient(NewHandler(proxy), disposeHandler: true) { Timeout = ProbeTimeout };
            var sw = Stopwatch.StartNew();
            using var resp = await http.GetAsync(server, HttpCompletionOption.ResponseHeadersRead);
            // Any answer from the server proves the route; a proxy refusing us does not.
            if (resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) return (-1, "پروکسی نام و رمزِ درست می‌خواهد.");
            return ((int)sw.ElapsedMilliseconds, null);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>Local address and adapter the system uses to reach host.</summary>
    private static (IPAddress Ip, string Adapter) LocalEgress(string host, int port)
    {
        try
        {
            var target = Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
            using var s = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(target, port);
            var ip = ((IPEndPoint)s.LocalEndPoint!).Address;
            return (ip, NetworkInfo.AdapterOf(ip));
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            return (IPAddress.None, "");
        }
    }

    private static void Publish(RouteInfo info, string reason)
    {
        var old = _current;
        _current = info;
        AppLog.Log("NET", $"مسیر ({reason}): {info.Description}");
        if (old.Kind != info.Kind || !old.LocalIp.Equals(info.LocalIp) || old.AdapterName != info.AdapterName)
            RouteChanged?.Invoke(info);
    }
}
