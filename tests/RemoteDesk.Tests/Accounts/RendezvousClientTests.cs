using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

/// <summary>Answers as a hub would for a host that accepts consent-only requests and refuses passwords.</summary>
public sealed class AcceptingHub : Hub
{
    public RegisterResult Register(string? id, string? secret, string name, int port) => new(true, "100200300", null, true, "s");
    public string GetClientConfig() => "";
    public Task RequestConnection(string targetId, string? passwordField) => passwordField == null
        ? Clients.Caller.SendAsync("ConnectionAccepted", new SessionGrant(targetId, "", 0, "tok", ""))
        : Clients.Caller.SendAsync("ConnectionRejected", targetId, "no");
    public void ReportSessionEnded(string peerId, string role, string transport, int seconds) { }
}

public class RendezvousClientTests
{
    [Fact]
    public async Task A_granted_host_counts_as_hosting_until_the_session_ends_or_a_rejection()
    {
        await using var api = await LoopbackApi.StartAsync(app => app.MapHub<AcceptingHub>("/rendezvous"), s => s.AddSignalR());
        await using var client = new RendezvousClient(api.Url);
        var accepted = new TaskCompletionSource<SessionGrant>(TaskCreationOptions.RunContinuationsAsynchronously);
        var rejected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ConnectionAccepted += g => accepted.TrySetResult(g);
        client.ConnectionRejected += (by, _) => rejected.TrySetResult(by);

        Assert.Equal("100200300", (await client.ConnectAndRegisterAsync(null, null, "me", 0)).Id);
        await client.RequestConnectionAsync("555");
        await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(client.IsHostingSession("555"));
        Assert.False(client.IsHostingSession("666"));

        await client.ReportSessionEndedAsync("555", "viewer", "P2P", 5);
        Assert.False(client.IsHostingSession("555"));

        accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await client.RequestConnectionAsync("555");
        await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await client.RequestConnectionAsync("555", "cr2:n:p");
        await rejected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(client.IsHostingSession("555"));
    }
}
