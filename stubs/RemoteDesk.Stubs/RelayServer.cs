// Stand-in relay for PeldeNor (not the real service): pairs two connections by token and forwards their frames.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RemoteDesk.Shared.Relay;

namespace RemoteDesk.Stubs;

/// <summary>
/// Stand-in relay (not the real service): TLS over TCP with a self-signed certificate made at start,
/// frames as in <see cref="RelayProtocol"/>. Pairs the host and the viewer that present the same token,
/// forwards Data verbatim, closes a pair on Bye, disconnect, an oversized frame or
/// <see cref="RelayProtocol.IdleTimeoutMs"/> of silence from one side, and refuses a connection whose
/// partner does not come within <see cref="StubSettings.RelayPairingTimeoutMs"/>.
/// </summary>
public sealed class RelayServer(StubSettings settings, ILogger<RelayServer> log) : BackgroundService
{
    private readonly Dictionary<string, Conn> _waiting = new();
    private readonly ConcurrentDictionary<Conn, byte> _open = new();
    private TcpListener? _listener;
    private X509Certificate2? _cert;

    /// <summary>The bound port (RelayPort 0 picks a free one).</summary>
    public int Port { get; private set; }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=PeldeNor relay stand-in", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Re-imported from PFX so the private key is usable by SslStream on every platform.
        _cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        _listener = new TcpListener(IPAddress.Loopback, settings.RelayPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        log.LogInformation("Relay stand-in on 127.0.0.1:{Port}", Port);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var tcp = await _listener!.AcceptTcpClientAsync(stoppingToken);
                _ = Task.Factory.StartNew(() => Handle(tcp), TaskCreationOptions.LongRunning);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _listener!.Stop();
            foreach (var c in _open.Keys) c.Close();
        }
    }

    private void Handle(TcpClient tcp)
    {
        tcp.NoDelay = true;
        tcp.ReceiveTimeout = RelayProtocol.IdleTimeoutMs;
        var ssl = new SslStream(tcp.GetStream());
        var me = new Conn(tcp, ssl);
        _open[me] = 0;
        try
        {
            ssl.AuthenticateAsServer(_cert!);
            var (type, payload) = RelayProtocol.ReadFrame(ssl);
            if (type != RelayFrameType.Hello) { me.Fail("hello expected"); return; }
            var (asHost, token, id) = RelayProtocol.DecodeHello(payload);
            me.AsHost = asHost;
            Conn? partner;
            lock (_waiting)
            {
                if (_waiting.TryGetValue(token, out partner) && partner.AsHost != asHost) _waiting.Remove(token);
                else if (partner != null) { me.Fail("token in use"); return; }
                else _waiting[token] = me;
            }
            if (partner != null)
            {
                me.Partner = partner;
                partner.Partner = me;
                partner.Send(RelayFrameType.Paired, []);
                me.Send(RelayFrameType.Paired, []);
                partner.PairedEvent.Set();
                log.LogInformation("Relay paired {Id} ({Role})", id, asHost ? "host" : "viewer");
            }
            else if (!me.PairedEvent.Wait(settings.RelayPairingTimeoutMs))
            {
                lock (_waiting)
                {
                    // The partner may have taken this entry just as the wait ended.
                    if (_waiting.TryGetValue(token, out var w) && w == me)
                    {
                        _waiting.Remove(token);
                        me.Fail(RelayProtocol.PairingTimeoutError);
                        return;
                    }
                }
                me.PairedEvent.Wait();
            }
            Pump(me);
        }
        catch (InvalidDataException ex) { me.Fail(ex.Message); }
        catch { me.Close(); }
        finally { _open.TryRemove(me, out _); }
    }

    /// <summary>Forwards what <paramref name="me"/> sends to its partner until either side ends.</summary>
    private static void Pump(Conn me)
    {
        var partner = me.Partner!;
        try
        {
            while (true)
            {
                var (type, payload) = RelayProtocol.ReadFrame(me.Stream);
                if (type == RelayFrameType.Data) partner.Send(RelayFrameType.Data, payload);
                else if (type == RelayFrameType.Bye) break;
            }
        }
        catch (InvalidDataException ex) { me.Fail(ex.Message); }
        catch (Exception) { }
        try { partner.Send(RelayFrameType.Bye, []); } catch { }
        partner.Close();
        me.Close();
    }

    private sealed class Conn(TcpClient tcp, SslStream stream)
    {
        public readonly SslStream Stream = stream;
        public readonly ManualResetEventSlim PairedEvent = new();
        public bool AsHost;
        public Conn? Partner;

        public void Send(RelayFrameType type, byte[] payload)
        {
            var frame = RelayProtocol.Frame(type, payload);
            lock (this) Stream.Write(frame);
        }

        public void Fail(string error)
        {
            try { Send(RelayFrameType.Error, Encoding.UTF8.GetBytes(error)); } catch { }
            Close();
        }

        public void Close()
        {
            try { Stream.Dispose(); } catch { }
            try { tcp.Dispose(); } catch { }
        }
    }
}
