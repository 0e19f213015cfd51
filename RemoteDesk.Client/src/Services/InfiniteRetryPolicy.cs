using Microsoft.AspNetCore.SignalR.Client;

namespace RemoteDesk.Client.Services;

/// <summary>Reconnects to the hub forever: quickly at first, then every 30 seconds.</summary>
internal sealed class InfiniteRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] Delays =
        [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
        => Delays[(int)Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1)];
}
