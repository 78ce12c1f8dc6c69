/*
 * Runs a check, starts an update or cancels one for a single managed instance through the shared
 * GameUpdateService. Unless a cancel is refused, each request ends by returning the update view
 * that Describe builds. Describe reads the instance's status and job from the service by its id.
 * It combines them with the instance's own state, capabilities and installed build, and this class
 * keeps no state of its own.
 */
using Ignite.Core.Instances;
using Ignite.Core.Updates;
using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// Carries out an update request: asks, updates, and cancels, all about one
/// server rather than about every server the node knows of. It is stateless so a
/// test drives it with the real service and no node.
/// </summary>
public static class GameUpdateExecutor
{
    public static async Task<object> ExecuteAsync(
        GameUpdateService updates,
        ManagedInstance instance,
        GameUpdateRequest request,
        CancellationToken ct)
    {
        switch (request.Operation)
        {
            case GameUpdateOperation.Check:
                // Awaited, unlike StartUpdate, so Describe runs only after the check has finished.
                await updates.CheckAsync(instance, ct);
                break;
            case GameUpdateOperation.Update:
                updates.StartUpdate(instance, request.Force, request.Now);
                break;
            case GameUpdateOperation.Cancel:
                // A false result becomes an InvalidOperationException, which IsExpected classes as
                // an expected failure rather than a bug.
                if (updates.Cancel(instance.Id) is false)
                {
                    throw new InvalidOperationException(
                        "There is no update to call off, or it has already stopped the server.");
                }

                break;
        }

        // An operation none of the cases match skips the switch and still gets the current view.
        return Describe(updates, instance);
    }

    /// <summary>Whether an exception is one an update is expected to fail with, rather than a bug.</summary>
    public static bool IsExpected(Exception ex) => ex is InvalidOperationException;

    public static object Describe(GameUpdateService updates, ManagedInstance instance)
    {
        // When this is non-null it becomes the refusal as well, and RefusalToUpdate is not
        // consulted.
        string? unsupported = GameUpdateService.Unsupported(instance);
        GameUpdateStatus? status = updates.StatusOf(instance.Id);
        GameUpdateJob? job = updates.JobOf(instance.Id);

        // warningMinutes is the largest warning lead only for a running server that can write
        // chat. For example, WarnMinutes {1, 5, 15} gives 15, and a stopped server gives 0.
        // backupFirst also needs a world directory.
        return new
        {
            supported = unsupported is null,
            unsupported,
            installedBuild = instance.Updates?.InstalledBuild,
            latestBuild = status?.Check?.Latest,
            updateAvailable = status?.Check?.UpdateAvailable ?? false,
            checkedAt = status?.CheckedAt,
            error = status?.Error,
            refusal = unsupported is null ? updates.RefusalToUpdate(instance) : unsupported,
            warningMinutes = instance.State == GameServerState.Running
                && instance.Capabilities.HasFlag(GameCapabilities.ChatWrite) && updates.WarnMinutes.Count > 0
                    ? updates.WarnMinutes.Max()
                    : 0,
            live = instance.State.IsLive(),
            backupFirst = updates.BackupFirst && instance.WorldDirectory is not null,
            job = job is null ? null : new
            {
                running = job.IsRunning,
                phase = job.Phase,
                canCancel = job.CanCancel,
                fromBuild = job.FromBuild,
                toBuild = job.ToBuild,
                stopsAt = job.StopsAt,
                startedAt = job.StartedAt,
                finishedAt = job.FinishedAt,
                outcome = job.Outcome,
                error = job.Error,
                backupId = job.BackupId,
                progress = ApiEndpoints.ProgressView(job.Progress),
            },
        };
    }
}
