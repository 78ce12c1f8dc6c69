using System.Collections.Concurrent;
using Ignite.Core.Backups;
using Ignite.Core.Instances;
using Ignite.Events;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Updates;

/// <summary>
/// Checks servers' game builds through their <see cref="IGameUpdates"/> and updates them: warns the players, stops
/// the server, backs its world up, updates, and starts it again if it was up.
/// </summary>
/// <remarks>
/// An update holds the server's world (<see cref="WorldHolds"/>) from start to end, so no backup or restore runs
/// meanwhile. It can be called off until the server is stopped. Checks that find a new build publish
/// <see cref="GameUpdateAvailableEvent"/>; an update that ran publishes <see cref="GameUpdateFinishedEvent"/>.
/// </remarks>
public sealed class GameUpdateService(
    InstanceManager instances,
    BackupService backups,
    IEventBus events,
    ILogger<GameUpdateService> logger)
{
    /// <summary>
    /// Keyed by instance id, ignoring case. Both maps keep only the latest entry per server.
    /// </summary>
    private readonly ConcurrentDictionary<string, GameUpdateStatus> _statuses = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, GameUpdateJob> _jobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many minutes before the stop players are told, once each.</summary>
    public IReadOnlyList<int> WarnMinutes { get; init; } = [];

    /// <summary>Whether the world is backed up before the update.</summary>
    public bool BackupFirst { get; init; }

    /// <summary>How long the server has to stop before it is killed.</summary>
    public TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>Why the node cannot update the server at all, or <see langword="null"/> when it can.</summary>
    public static string? Unsupported(ManagedInstance instance) =>
        instance.Updates is null
            ? $"'{instance.Definition.Name}' has no game updates the node can install: its game offers none, or the node did not install it."
            : null;

    /// <summary>Why the server cannot be updated now, or <see langword="null"/>.</summary>
    public string? RefusalToUpdate(ManagedInstance instance) =>
        Unsupported(instance)
        ?? (instances.WorldHolds.ActivityOf(instance.Id) is { } activity
            ? $"'{instance.Definition.Name}' is {activity}. Try again when that has finished."
            : null);

    public GameUpdateStatus? StatusOf(string instanceId) => _statuses.GetValueOrDefault(instanceId);

    /// <summary>The server's running update, or the last one it finished.</summary>
    public GameUpdateJob? JobOf(string instanceId) => _jobs.GetValueOrDefault(instanceId);

    /// <summary>Asks the game for its installed and latest builds; a failed check is kept as the status's error.</summary>
    /// <exception cref="InvalidOperationException">The server has no updates.</exception>
    public async Task<GameUpdateStatus> CheckAsync(ManagedInstance instance, CancellationToken ct)
    {
        var updates = instance.Updates ?? throw new InvalidOperationException(Unsupported(instance));
        var previous = StatusOf(instance.Id);
        GameUpdateStatus status;
        try
        {
            var check = await updates.CheckAsync(ct);
            status = new GameUpdateStatus(check, DateTimeOffset.UtcNow, null);
            // Only a change of latest build is announced. Repeated checks of the same pending
            // build publish once. After a failed check, the previous Check is null, so the build
            // is announced again.
            if (check.UpdateAvailable && previous?.Check?.Latest != check.Latest)
                await events.PublishAsync(new GameUpdateAvailableEvent { InstanceId = instance.Id, Installed = check.Installed, Latest = check.Latest }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Checking {Instance} for a game update failed.", instance.Definition.Name);
            status = new GameUpdateStatus(null, DateTimeOffset.UtcNow, ex.Message);
        }

        // A failed check replaces the previous status as well, so it always reflects the last
        // attempt.
        _statuses[instance.Id] = status;
        return status;
    }

    /// <summary>
    /// Starts an update in the background. <paramref name="force"/> updates even when the build is current, as a
    /// repair; <paramref name="now"/> skips warning the players.
    /// </summary>
    /// <exception cref="InvalidOperationException">The server cannot be updated now.</exception>
    public void StartUpdate(ManagedInstance instance, bool force, bool now)
    {
        if (RefusalToUpdate(instance) is { } refusal)
            throw new InvalidOperationException(refusal);

        // The hold goes to RunAsync, which releases it on every path.
        var hold = instances.WorldHolds.Take(instance.Id, instance.Definition.Name, "updating");
        var job = new GameUpdateJob();
        // Replaces any earlier job, so JobOf shows only the latest.
        _jobs[instance.Id] = job;
        // Not awaited: the caller returns at once and follows the job through JobOf.
        _ = Task.Run(() => RunAsync(instance, instance.Updates!, job, force, now, hold));
    }

    /// <summary>Calls off the server's update, as long as it has not stopped the server yet.</summary>
    public bool Cancel(string instanceId) => JobOf(instanceId)?.TryCancel() ?? false;

    /// <summary>Checks every server that has updates and, with <paramref name="update"/>, updates those behind.</summary>
    internal async Task CheckAllAsync(bool update, CancellationToken ct)
    {
        foreach (var instance in instances.Instances.Where(i => Unsupported(i) is null))
        {
            var status = await CheckAsync(instance, ct);
            // Rechecked so a server already updating or being backed up is skipped. Otherwise
            // StartUpdate would throw and end the whole pass.
            if (update && status.Check is { UpdateAvailable: true } && RefusalToUpdate(instance) is null)
                StartUpdate(instance, force: false, now: false);
        }
    }

    private async Task RunAsync(ManagedInstance instance, IGameUpdates updates, GameUpdateJob job, bool force, bool now, IDisposable hold)
    {
        var name = instance.Definition.Name;
        var wasUp = false;
        string? error = null;
        try
        {
            // Checks again under the job's token, so calling off during the check ends the job. A
            // failed check stops the update.
            var status = await CheckAsync(instance, job.Cancelled);
            var check = status.Check ?? throw new InvalidOperationException($"The check failed: {status.Error}");
            (job.FromBuild, job.ToBuild) = (check.Installed, check.Latest);
            if (!check.UpdateAvailable && !force)
            {
                job.Finish($"'{name}' is on the current build, {check.Latest}.");
                return;
            }

            // Warnings go only to a running server; one that is merely not terminal gets none.
            if (!now && WarnMinutes.Count > 0 && instance.State == GameServerState.Running)
                await WarnAsync(instance, job);

            // From here the job can no longer be called off. If it already was, Commit throws and
            // the catch below finishes it.
            job.Commit(GameUpdatePhases.Stopping);
            if (!instance.State.IsTerminal())
            {
                // Set before stopping, so a failed stop still leads to a restart attempt and keeps
                // the hold until then.
                wasUp = true;
                // CancellationToken.None: past the commit the job runs to the end.
                await instance.StopAsync(StopGrace, CancellationToken.None);
            }

            if (BackupFirst && instance.WorldDirectory is { } world && Directory.Exists(world))
            {
                job.Phase = GameUpdatePhases.BackingUp;
                var backup = backups.StartHeldBackup(instance, BackupReasons.BeforeUpdate);
                await backup.Completion;
                // A failed backup throws before any game files change, so the update never runs
                // without the backup it asked for.
                if (backup.Error is not null)
                    throw new InvalidOperationException($"The backup before the update failed: {backup.Error}");
                job.BackupId = backup.Result?.Id;
            }

            job.Phase = GameUpdatePhases.Updating;
            await updates.UpdateAsync(progress => job.Progress = progress,
                line => logger.LogInformation("{Instance}: {Line}", name, line), CancellationToken.None);
            job.Progress = null;
            // Falls back to check.Latest when the game reports no installed build.
            _statuses[instance.Id] = new GameUpdateStatus(new GameUpdateCheck(updates.InstalledBuild ?? check.Latest, check.Latest), DateTimeOffset.UtcNow, null);
        }
        catch (OperationCanceledException) when (job.Cancelled.IsCancellationRequested)
        {
            // Only the job's own token counts as called off. That token can fire only before
            // Commit, so the server is still up. The finally below releases the hold, since wasUp
            // is false here.
            job.Finish($"Called off; '{name}' was not stopped.");
            return;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Updating {Instance} failed.", name);
            error = ex.Message;
        }
        finally
        {
            // A server that was up keeps the hold until it has been started again.
            if (!wasUp)
                hold.Dispose();
        }

        // A server that was up is started again even when the backup or the update failed.
        if (wasUp)
        {
            job.Phase = GameUpdatePhases.Starting;
            try
            {
                await instance.StartServerAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Starting {Instance} after its update failed.", name);
                // ??= keeps the update's own error as the reported one.
                error ??= $"The update finished, but '{name}' did not start again: {ex.Message}";
            }
            finally
            {
                hold.Dispose();
            }
        }

        var build = updates.InstalledBuild;
        // With no installed build reported, the target build from the check is named instead.
        var outcome = error is null ? $"'{name}' is updated to build {build ?? job.ToBuild}." : $"Updating '{name}' failed.";
        job.Finish(outcome, error);
        await events.PublishAsync(new GameUpdateFinishedEvent
        {
            InstanceId = instance.Id,
            Succeeded = error is null,
            Build = build,
            Message = error is null ? outcome : $"{outcome} {error}",
        });
    }

    /// <summary>Tells the players at each of <see cref="WarnMinutes"/> before the stop, then waits for it.</summary>
    private async Task WarnAsync(ManagedInstance instance, GameUpdateJob job)
    {
        job.Phase = GameUpdatePhases.Warning;
        // The stop time is fixed by the largest warning. With [10, 5, 1]: the stop is at now+10,
        // with warnings at +0, +5 and +9 minutes.
        var stopsAt = DateTimeOffset.UtcNow.AddMinutes(WarnMinutes.Max());
        job.StopsAt = stopsAt;
        // Distinct so a repeated minute warns once; descending so each wait moves forward in time.
        foreach (var minutes in WarnMinutes.Distinct().OrderDescending())
        {
            await Until(stopsAt.AddMinutes(-minutes), job.Cancelled);
            try
            {
                await instance.SendChatAsync(
                    $"The server restarts for a game update in {minutes} minute{(minutes == 1 ? "" : "s")}.", job.Cancelled);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unsent warning does not hold up the update; it is logged at debug level.
                logger.LogDebug(ex, "Could not warn the players of {Instance}.", instance.Definition.Name);
            }
        }

        await Until(stopsAt, job.Cancelled);
    }

    private static async Task Until(DateTimeOffset when, CancellationToken ct)
    {
        var wait = when - DateTimeOffset.UtcNow;
        // Task.Delay throws on negative spans other than -1 ms, so an instant already past is not
        // waited for.
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, ct);
    }
}
