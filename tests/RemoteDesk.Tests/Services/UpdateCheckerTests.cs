using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Services;

/// <summary>Tests that change HttpFactory.CurrentProxy for the whole process run alone.</summary>
[CollectionDefinition(nameof(ProcessProxy), DisableParallelization = true)]
public class ProcessProxy { }

[Collection(nameof(ProcessProxy))]
public class UpdateCheckerTests
{
    [Fact]
    public async Task Manifest_signed_with_any_key_but_the_makers_is_refused()
    {
        // A manifest announcing a far newer version, signed by a key the test makes.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = UpdateManifest.Sign(new[] { "99.0.0.0", "https://product-updates.example/PeldeNor-Setup-99.0.0.0-x64.exe",
            "sha256:PeldeNor-Portable-99.0.0.0-x64.exe=00" }, key);
        Assert.True(UpdateManifest.Verify(manifest, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), out _, out _));

        // The fixed update URL is reached through the user's manual proxy setting: a loopback proxy
        // that tunnels to a TLS server answering with the manifest.
        var cert = new CertificateRequest("CN=product-updates.example", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var served = Task.Run(async () =>
        {
            using var c = await proxy.AcceptTcpClientAsync();
            var connect = await ReadHeadAsync(c.GetStream());
            await c.GetStream().WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            using var ssl = new SslStream(c.GetStream());
            await ssl.AuthenticateAsServerAsync(cert);
            var get = await ReadHeadAsync(ssl);
            var body = Encoding.UTF8.GetBytes(manifest);
            await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await ssl.WriteAsync(body);
            return connect.Split("\r\n")[0] + " | " + get.Split("\r\n")[0];
        });

        var lines = new List<string>();
        void Collect(string line) { lock (lines) lines.Add(line); }
        var before = HttpFactory.CurrentProxy;
        HttpFactory.CurrentProxy = new ProxySettings { Mode = NetConnectionMode.ManualProxy, Host = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port };
        AppLog.LineAdded += Collect;
        try
        {
            var (ok, next, _) = await UpdateChecker.CheckNowAsync();

            Assert.Equal("CONNECT product-updates.example:443 HTTP/1.1 | GET /version.txt HTTP/1.1", await served);
            Assert.False(ok);
            Assert.Null(next);
            Assert.Null(UpdateChecker.AvailableVersion);
            lock (lines) Assert.Contains(lines, l => l.Contains("امضای فایلِ نسخه نامعتبر است"));
        }
        finally
        {
            AppLog.LineAdded -= Collect;
            HttpFactory.CurrentProxy = before;
            proxy.Stop();
        }
    }

    private static async Task<string> ReadHeadAsync(Stream s)
    {
        var head = new StringBuilder();
        var b = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await s.ReadAsync(b) == 1) head.Append((char)b[0]);
        return head.ToString();
    }
}
