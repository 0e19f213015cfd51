using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class TlsTrustTests
{
    private static X509Certificate2 NewCert() =>
        new CertificateRequest("CN=peldenor-test", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

    [Fact]
    public void Pinned_strict_and_other_hosts_are_decided_by_their_rules()
    {
        var cert = NewCert();
        var hash = GatewayPolicy.ComputeKeyHash(cert);
        const SslPolicyErrors untrusted = SslPolicyErrors.RemoteCertificateChainErrors;

        // A pinned host: only the pinned key, chain errors do not matter.
        TlsTrust.Pin("gw.pinned.test", hash.ToUpperInvariant());
        Assert.True(TlsTrust.Validate("gw.pinned.test", cert, untrusted));
        TlsTrust.Pin("gw.pinned.test", new string('0', 64));
        Assert.False(TlsTrust.Validate("gw.pinned.test", cert, SslPolicyErrors.None));

        // A strict host, given as a URL: only a valid chain.
        TlsTrust.AddStrictHost("https://hub.strict.test:8443/rendezvous");
        Assert.False(TlsTrust.Validate("hub.strict.test", cert, untrusted));
        Assert.True(TlsTrust.Validate("hub.strict.test", cert, SslPolicyErrors.None));

        // Any other host: accepted, its key recorded for the gateway policy check.
        Assert.Null(TlsTrust.ObservedKeyHash("lan.other.test"));
        Assert.True(TlsTrust.Validate("lan.other.test", cert, untrusted));
        Assert.Equal(hash, TlsTrust.ObservedKeyHash("lan.other.test"));
        Assert.False(TlsTrust.Validate("lan.other.test", null, SslPolicyErrors.RemoteCertificateNotAvailable));
    }

    [Fact]
    public async Task Lan_handler_records_the_gateway_key_then_enforces_the_pin()
    {
        var cert = NewCert();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                try
                {
                    using var ssl = new SslStream(c.GetStream());
                    await ssl.AuthenticateAsServerAsync(cert);
                    _ = await ssl.ReadAsync(new byte[4096]);
                    await ssl.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        });
        var url = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        try
        {
            using (var http = new HttpClient(NetworkRoute.CreateLanHandler()))
                Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(url)).StatusCode);
            Assert.Equal(GatewayPolicy.ComputeKeyHash(cert), TlsTrust.ObservedKeyHash("127.0.0.1"));

            TlsTrust.Pin("127.0.0.1", new string('0', 64));
            using (var http = new HttpClient(NetworkRoute.CreateLanHandler()))
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(url));
        }
        finally
        {
            TlsTrust.Unpin("127.0.0.1");
            listener.Stop();
        }
    }
}
