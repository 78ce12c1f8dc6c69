using System.Collections.Concurrent;
using System.Text.Json;
using Ignite.Core.Instances;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Backups;

/// <summary>
/// Copies servers' worlds into the node's backups and puts them back. Each backup is a folder under
/// <see cref="IgniteNodePaths.BackupsPathFor"/>: the world's files in <c>world/</c> and its record in <c>backup.json</c>,
/// written last, so a copy that never finished is listed as <see cref="BackupReasons.Unreadable"/>.
/// </summary>
/// <remarks>
/// A job holds the server's world (<see cref="WorldHolds"/>) while it runs, so a backup, a restore and an update
/// never overlap. A restore backs the current world up first. Only the backups taken without being asked for are
/// pruned to <see cref="Keep"/>: manual and pre-update ones stay until deleted.
/// </remarks>
public sealed class BackupService(IgniteNodePaths paths, WorldHolds holds, ILogger<BackupService> logger)
{
    private const string RecordFile = "backup.json";
    private const string WorldFolder = "world";

    /// <summary>
    /// Manual and pre-update backups are kept until they are deleted. Unreadable ones are kept too,
    /// because their real reason is unknown.
    /// </summary>
    private static readonly string[] NeverPruned = [BackupReasons.Manual, BackupReasons.BeforeUpdate, BackupReasons.Unreadable];

    /// <summary>
    /// One entry per instance: the running job, or the last one finished. Ids are compared without
    /// regard to case.
    /// </summary>
    private readonly ConcurrentDictionary<string, BackupJob> _jobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many of a server's prunable backups to keep; 0 keeps them all.</summary>
    public int Keep { get; init; }

    /// <summary>The server's backups, newest first.</summary>
    public IReadOnlyList<BackupInfo> List(string instanceId)
    {
        var root = paths.BackupsPathFor(instanceId);
        if (!Directory.Exists(root))
            return [];

        // A running job's folder is hidden because its record is not written yet, and it would
        // otherwise list as Unreadable.
        var writing = JobOf(instanceId) is { IsRunning: true } job ? job.Writing : null;
        // Newest first. The id breaks ties, so backups taken in the same second keep a stable
        // order.
        return Directory.EnumerateDirectories(root)
            .Where(folder => Path.GetFileName(folder) != writing)
            .Select(Read)
            .OrderByDescending(b => b.CreatedAt)
            .ThenByDescending(b => b.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Why the world cannot be backed up now, or null when it can.
    /// </summary>
    public string? RefusalToBackUp(ManagedInstance instance)
    {
        var name = instance.Definition.Name;
        // A running server writes its world when it saves, which a backup asks it to do first.
        if (instance.WorldDirectory is not { } world || (!Directory.Exists(world) && !instance.State.IsLive()))
            return $"'{name}' has no world to back up yet.";
        // A job already holds the world: a backup, a restore or an update.
        if (holds.ActivityOf(instance.Id) is { } activity)
            return $"'{name}' is {activity}. Try again when that has finished.";
        // Servers between states are refused. Running, idle or stopped servers are not.
        if (instance.State is GameServerState.Preparing or GameServerState.Starting or GameServerState.Stopping)
            return $"'{name}' is {instance.State}. Back it up once it has started or stopped.";
        return null;
    }

    /// <summary>
    /// Why a backup cannot be put back now, or null when it can.
    /// </summary>
    public string? RefusalToRestore(ManagedInstance instance)
    {
        var name = instance.Definition.Name;
        // Unlike a backup, a restore does not need the world folder to exist, only its path.
        if (instance.WorldDirectory is null)
            return $"'{name}' has no world to restore.";
        if (holds.ActivityOf(instance.Id) is { } activity)
            return $"'{name}' is {activity}. Try again when that has finished.";
        // Only a server whose process is gone may have its world replaced.
        if (!instance.State.IsTerminal())
            return $"'{name}' is {instance.State}. Stop it before restoring a backup.";
        return null;
    }

    /// <summary>The server's running backup or restore, or the last one it finished.</summary>
    public BackupJob? JobOf(string instanceId) => _jobs.GetValueOrDefault(instanceId);

    /// <summary>Starts copying the server's world; a running server saves first.</summary>
    /// <exception cref="InvalidOperationException">The world cannot be backed up now.</exception>
    public BackupJob StartBackup(ManagedInstance instance, string reason)
    {
        if (RefusalToBackUp(instance) is { } refusal)
            throw new InvalidOperationException(refusal);

        // The hold is released by Start when the job finishes, whether it succeeds or fails.
        var hold = holds.Take(instance.Id, instance.Definition.Name, "backing up");
        return Start(instance, new BackupJob(BackupJobKind.Backup, null), hold, job => BackUpAsync(instance, reason, job));
    }

    /// <summary>Backs up a world its caller already holds (a game update, with the server stopped).</summary>
    internal BackupJob StartHeldBackup(ManagedInstance instance, string reason) =>
        Start(instance, new BackupJob(BackupJobKind.Backup, null), null, job => BackUpAsync(instance, reason, job));

    /// <summary>Starts putting a backup back over the stopped server's world, after backing that world up.</summary>
    /// <exception cref="ArgumentException">The server has no such backup.</exception>
    /// <exception cref="InvalidOperationException">The world cannot be restored now, or the backup is unreadable.</exception>
    public BackupJob StartRestore(ManagedInstance instance, string backupId)
    {
        if (RefusalToRestore(instance) is { } refusal)
            throw new InvalidOperationException(refusal);

        var backup = Find(instance, backupId);
        // This is checked before the hold is taken, so an unreadable backup never replaces the
        // current world.
        if (backup.Reason == BackupReasons.Unreadable)
            throw new InvalidOperationException($"Backup {backup.Id} has no readable record; it may be incomplete.");

        var hold = holds.Take(instance.Id, instance.Definition.Name, "restoring");
        return Start(instance, new BackupJob(BackupJobKind.Restore, backup.Id), hold, job => RestoreAsync(instance, backup, job));
    }

    /// <exception cref="ArgumentException">The server has no such backup.</exception>
    /// <exception cref="InvalidOperationException">A job has the server's world.</exception>
    public void Delete(ManagedInstance instance, string backupId)
    {
        // Deleting during a job could remove a folder that is being copied or restored.
        if (holds.ActivityOf(instance.Id) is { } activity)
            throw new InvalidOperationException($"'{instance.Definition.Name}' is {activity}. Try again when that has finished.");

        // Find returns only listed backups, so an id that is a path cannot reach outside the
        // backups folder.
        var backup = Find(instance, backupId);
        Directory.Delete(Path.Combine(paths.BackupsPathFor(instance.Id), backup.Id), recursive: true);
        logger.LogInformation("Deleted backup {Backup} of {Instance}.", backup.Id, instance.Definition.Name);
    }

    /// <summary>Runs the job in the background; its errors end up in <see cref="BackupJob.Error"/>.</summary>
    private BackupJob Start(ManagedInstance instance, BackupJob job, IDisposable? hold, Func<BackupJob, Task<BackupInfo?>> work)
    {
        // Registered first, so a listing meanwhile knows the folder it is writing.
        _jobs[instance.Id] = job;
        // Every exception is caught inside the task, so Completion never faults.
        job.Completion = Task.Run(async () =>
        {
            try
            {
                job.Result = await work(job);
                // Pruning runs after every successful job, restores included.
                Prune(instance);
            }
            catch (Exception ex)
            {
                job.Error = ex.Message;
                logger.LogError(ex, "{Kind} of {Instance} failed.", job.Kind, instance.Definition.Name);
            }
            finally
            {
                // The hold is released before FinishedAt is set, so a job that reads as finished
                // never still holds the world.
                hold?.Dispose();
                job.FinishedAt = DateTimeOffset.UtcNow;
            }
        });
        return job;
    }

    private async Task<BackupInfo?> BackUpAsync(ManagedInstance instance, string reason, BackupJob job)
    {
        string? note = null;
        // Only a live server can save. A stopped one is copied as it lies on disk.
        if (instance.State.IsLive())
        {
            job.Phase = "saving";
            try
            {
                await instance.SaveWorldAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed save does not stop the backup. The note records that the copy holds the
                // last save.
                note = $"The server could not save first ({ex.Message}); this is its last save.";
            }
        }

        // StartBackup refuses the job when there is no world directory.
        var world = instance.WorldDirectory!;
        var root = paths.BackupsPathFor(instance.Id);
        var createdAt = DateTimeOffset.UtcNow;
        // The id is the UTC time as yyyyMMdd-HHmmss. If that folder already exists, -2 is
        // appended, then -3, and so on.
        var id = createdAt.ToString("yyyyMMdd-HHmmss");
        for (var n = 2; Directory.Exists(Path.Combine(root, id)); n++)
            id = createdAt.ToString("yyyyMMdd-HHmmss") + "-" + n;

        var folder = Path.Combine(root, id);
        // Set before copying, so List hides the half-written folder.
        job.Writing = id;
        try
        {
            Copy(world, Path.Combine(folder, WorldFolder), job, "copying");
            // Size and file count come from the totals counted before copying.
            var backup = new BackupInfo(id, NameOf(world), createdAt, job.BytesTotal, job.FilesTotal, reason, note);
            // The record is written last. A folder without it lists as Unreadable.
            File.WriteAllText(Path.Combine(folder, RecordFile), JsonSerializer.Serialize(backup, JsonSerializerOptions.Web));
            job.Writing = null;
            logger.LogInformation("Backed up {Instance} as {Backup}: {Files} files ({Reason}).", instance.Definition.Name, id, backup.Files, reason);
            return backup;
        }
        catch
        {
            // A failed copy is removed, so it never lists as an Unreadable backup.
            job.Writing = null;
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            throw;
        }
    }

    private async Task<BackupInfo?> RestoreAsync(ManagedInstance instance, BackupInfo backup, BackupJob job)
    {
        var world = instance.WorldDirectory!;
        BackupInfo? replaced = null;
        // With no world on disk there is nothing to keep, and Result stays null.
        if (Directory.Exists(world))
        {
            // The current world is backed up as BeforeRestore before it is deleted. That backup
            // becomes the job's Result.
            replaced = await BackUpAsync(instance, BackupReasons.BeforeRestore, job);
            Directory.Delete(world, recursive: true);
        }

        // This Begin resets the counters, so progress from here counts only the restore.
        Copy(Path.Combine(paths.BackupsPathFor(instance.Id), backup.Id, WorldFolder), world, job, "restoring");
        logger.LogInformation("Restored {Instance} from {Backup}.", instance.Definition.Name, backup.Id);
        return replaced;
    }

    /// <summary>Copies a folder's tree, counting the files on the job as it goes.</summary>
    private static void Copy(string from, string to, BackupJob job, string phase)
    {
        var source = new DirectoryInfo(from);
        // Files are listed once, up front, so totals are known before copying. Files added
        // meanwhile are not copied.
        var files = source.GetFiles("*", SearchOption.AllDirectories);
        job.Begin(phase, files.Length, files.Sum(f => f.Length));

        Directory.CreateDirectory(to);
        // Folders are created first, empty ones included, so every file's parent exists.
        foreach (var directory in source.GetDirectories("*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory.FullName)));
        foreach (var file in files)
        {
            // CopyTo without overwrite throws if the file exists. The target here is a new or
            // freshly deleted folder.
            file.CopyTo(Path.Combine(to, Path.GetRelativePath(from, file.FullName)));
            job.Copied(file.Length);
        }
    }

    private void Prune(ManagedInstance instance)
    {
        // A Keep of 0 or less turns pruning off.
        if (Keep <= 0)
            return;

        // List is newest first, so Skip(Keep) spares the newest Keep prunable backups. With Keep 3
        // and five prunable backups, the two oldest are deleted.
        foreach (var old in List(instance.Id).Where(b => !NeverPruned.Contains(b.Reason)).Skip(Keep))
        {
            Directory.Delete(Path.Combine(paths.BackupsPathFor(instance.Id), old.Id), recursive: true);
            logger.LogInformation("Pruned backup {Backup} of {Instance}.", old.Id, instance.Definition.Name);
        }
    }

    /// <summary>A listed backup: an id that names anything else (a path, say) is not one.</summary>
    private BackupInfo Find(ManagedInstance instance, string backupId) =>
        List(instance.Id).FirstOrDefault(b => string.Equals(b.Id, backupId, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"'{instance.Definition.Name}' has no backup '{backupId}'.", nameof(backupId));

    /// <summary>A backup's record; a folder whose record cannot be read is listed with what its files show.</summary>
    private static BackupInfo Read(string folder)
    {
        // The folder name is the id, whatever the record says.
        var id = Path.GetFileName(folder);
        try
        {
            var record = JsonSerializer.Deserialize<BackupInfo>(File.ReadAllText(Path.Combine(folder, RecordFile)), JsonSerializerOptions.Web);
            if (record is not null)
                return record with { Id = id };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        // Size and file count come from walking the folder, and the date from the folder's
        // creation time.
        var files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
        return new BackupInfo(id, "unknown", Directory.GetCreationTimeUtc(folder), files.Sum(f => f.Length), files.Length,
            BackupReasons.Unreadable, "Its record could not be read; it may be incomplete.");
    }

    /// <summary>
    /// The trailing separator is trimmed first, so "saves/World/" gives "World" rather than an
    /// empty name.
    /// </summary>
    private static string NameOf(string world) => Path.GetFileName(Path.TrimEndingDirectorySeparator(world));
}
