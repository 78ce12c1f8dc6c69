using Ignite.Core.Backups;
using Ignite.Core.Instances;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// The body of a backup request: start a backup, start a restore or delete one, and tell the
/// expected failures apart by type.
/// </summary>
public static class BackupExecutor
{
    /// <summary>
    /// Returns the describe shape ({world, backupsEnabled, ..., backups}). Backups and restores
    /// are only started here; the job shows their progress.
    /// </summary>
    public static object Execute(BackupService backups, ManagedInstance instance, BackupRequest request)
    {
        // There is no default case, so an operation not listed here starts nothing and still
        // returns the describe shape.
        switch (request.Operation)
        {
            case BackupOperation.Backup: backups.StartBackup(instance, BackupReasons.Manual); break;
            // Require throws before the service is called, so a restore without an id never
            // reaches StartRestore.
            case BackupOperation.Restore: backups.StartRestore(instance, Require(request)); break;
            case BackupOperation.Delete: backups.Delete(instance, Require(request)); break;
        }
        return Describe(backups, instance);
    }

    /// <summary>
    /// The failures a backup request is expected to end with. ArgumentException includes the
    /// missing-id refusal from Require.
    /// </summary>
    public static bool IsExpected(Exception ex) =>
        ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException;

    /// <summary>
    /// Null and empty ids are refused. An id of only spaces passes on to the service.
    /// </summary>
    private static string Require(BackupRequest request) =>
        request.BackupId is { Length: > 0 } id ? id : throw new ArgumentException("Say which backup.");

    /// <summary>The object the Backups panel renders from — one shape, local and remote.</summary>
    public static object Describe(BackupService backups, ManagedInstance instance)
    {
        var world = instance.WorldDirectory;
        // Trimming the trailing separator first keeps the folder name: "/srv/world/" gives "world"
        // rather than an empty string.
        var worldName = world == null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(world));
        // backupsEnabled only says whether there is a world folder. Why a backup or restore would
        // be refused is reported separately below.
        var hasWorld = world != null;

        return new
        {
            world = worldName,

            // The reasons are computed here, not by callers, because who may restore what is a
            // property of the backup system, not of any one client.
            backupsEnabled = hasWorld,
            backupRefusal = backups.RefusalToBackUp(instance),
            restoreRefusal = backups.RefusalToRestore(instance),
            keep = backups.Keep,
            // The job, whether it was ours or one that was already running when we looked.
            job = backups.JobOf(instance.Id) is { } job ? DescribeJob(job) : null,

            backups = backups.List(instance.Id).Select(b => new
            {
                b.Id, b.World, b.CreatedAt, b.SizeBytes, b.Files, b.Reason, b.Note,
            }),
        };
    }

    private static object DescribeJob(BackupJob job) => new
    {
        kind = job.Kind == BackupJobKind.Restore ? "restore" : "backup",
        job.IsRunning,
        job.Phase,
        job.SourceId,
        job.StartedAt,
        job.FinishedAt,
        job.FilesDone,
        job.FilesTotal,
        job.BytesDone,
        job.BytesTotal,
        job.Error,
        resultId = job.Result?.Id,
    };
}
