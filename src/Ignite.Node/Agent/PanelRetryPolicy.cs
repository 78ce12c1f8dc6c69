/*
 * Gives the SignalR client the same fixed reconnect delay on every attempt, whatever the retry
 * count or elapsed time.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Ignite.Node.Agent;

internal sealed class PanelRetryPolicy : IRetryPolicy
{
    private readonly TimeSpan _interval;
    public PanelRetryPolicy(TimeSpan interval) => _interval = interval;
    /// <summary>
    /// Never returns null, so the client never gives up reconnecting.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext) => _interval;
}
