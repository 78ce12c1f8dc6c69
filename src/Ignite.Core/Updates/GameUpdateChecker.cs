using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Updates;

/// <summary>
/// Checks every server's game build when the node starts and then at each interval, and with
/// <c>automatic</c> starts the updates it finds. A zero interval turns the checks off.
/// </summary>
public sealed class GameUpdateChecker(
    GameUpdateService updates,
    ILogger<GameUpdateChecker> logger,
    TimeSpan interval,
    bool automatic) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer throws on a zero or negative period, so this returns first. It also skips
        // the startup check, so no check ever runs.
        if (interval <= TimeSpan.Zero)
            return;

        using var timer = new PeriodicTimer(interval);
        // do/while makes the first pass run at startup, before the timer's first tick.
        do
        {
            // A failed pass is logged and the loop waits for the next tick. Cancellation still
            // ends the service.
            try
            {
                await updates.CheckAllAsync(automatic, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Checking the servers for game updates failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
