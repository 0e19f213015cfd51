using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class GatewayModeTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    /// <summary>A gateway's hub on loopback over TLS, answering the one call VerifyAsync makes with the test's policy.</summary>
    public sealed class PolicyHub(PolicyHub.Policy policy) : Hub
    {
        public sealed class Policy { public string Text = ""; }
        public string GetGatewayPolicy() => policy.Text;
    }

    [Fact]
    public async Task A_gateway_whose_policy_is_missing_or_not_signed_by_the_root_key_is_refused()
    {
        // Self-signed, valid a day either side of now, so clock skew cannot fail the TLS setup.
        var cert = new CertificateRequest("CN=peldenor-gateway-test", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var policy = new PolicyHub.Policy();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick; the client reads the real port from gateway.Urls.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        // A singleton, so the test can change Text after the hub starts. A hub instance is made
        // per call and reads the current text.
        builder.Services.AddSignalR().Services.AddSingleton(policy);
        await using var gateway = builder.Build();
        gateway.MapHub<PolicyHub>("/rendezvous");
        await gateway.StartAsync();

        // As MainWindow.TryConnectGatewayAsync joins them. "localhost": TlsTrust's state for 127.0.0.1 is shared with TlsTrustTests.
        await using var client = new RendezvousClient($"https://localhost:{new Uri(gateway.Urls.First()).Port}", null, null, true);
        await client.StartAsync().WaitAsync(Limit);

        // Empty policy text: refused, with no verified policy returned.
        var (ok, why, verified) = await GatewayMode.VerifyAsync(client, "localhost").WaitAsync(Limit);
        Assert.Equal((false, null), (ok, verified));
        Assert.Contains("سیاستِ امضاشده ندارد", why);

        // Signed by a key of the test's own, for this very certificate: not the program's root key.
        policy.Text = new GatewayPolicy { GatewayDeviceId = "123456", ExpiresAt = DateTime.UtcNow.AddDays(1), KeyHash = GatewayPolicy.ComputeKeyHash(cert) }
            .Sign(ECDsa.Create(ECCurve.NamedCurves.nistP256));
        (ok, why, verified) = await GatewayMode.VerifyAsync(client, "localhost").WaitAsync(Limit);
        Assert.Equal((false, null), (ok, verified));
        Assert.Equal("امضای سیاستِ گیت‌وی نامعتبر است.", why);
    }
}
