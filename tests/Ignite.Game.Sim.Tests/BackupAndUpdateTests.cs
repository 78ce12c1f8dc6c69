/*
 * Exercises BackupService and GameUpdateService on sim servers made by SimServers. Both services
 * go through an InstanceManager from TestNode, whose WorldHolds they share. Backups and restores
 * run as jobs: Finished waits up to fifteen seconds for a job's Completion, asserts it has no
 * Error and returns its BackupInfo. Files captures a world folder as relative path to text, so a
 * restored world can be compared file by file with the one that was backed up.
 */
using Ignite.Core.Backups;
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Updates;
using Ignite.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Sim.Tests;

/// <summary>Backups and game updates of sim servers, through the services the node's commands use.</summary>
public sealed class BackupAndUpdateTests : IDisposable
{
    /// <summary>
    /// Owns the temporary node folder; Dispose deletes it.
    /// </summary>
    private readonly SimServers _servers = new();
    private readonly InstanceManager _manager;

    public BackupAndUpdateTests() => _manager = TestNode.Manager(_servers.Paths, new SimGameAdapter());

    public void Dispose() => _servers.Dispose();

    [Fact]
    public async Task ABackupOfARunningServerIsRestoredOverItsStoppedWorld()
    {
        var backups = Backups();
        var instance = await _manager.AddAsync(_servers.Define("keeper"), autoStart: false, CancellationToken.None);
        await instance.StartServerAsync(CancellationToken.None);
        await TestNode.Until(() => instance.State == GameServerState.Running, "ready");

        // A backup may be taken while the server runs. Its file count matches the world and it has
        // no note.
        var taken = await Finished(backups.StartBackup(instance, BackupReasons.Manual));
        var before = Files(instance.WorldDirectory!);
        Assert.Contains("world.json", before.Keys);
        Assert.Equal((before.Count, null), (taken.Files, taken.Note));
        // Restoring over a running server is refused with a message that contains 'Stop it'.
        Assert.Contains("Stop it", Assert.Throws<InvalidOperationException>(() => backups.StartRestore(instance, taken.Id)).Message);

        await instance.StopServerAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
        // This file was added after the backup, so it must be gone after the restore: the restore
        // replaces the world rather than merging into it.
        File.WriteAllText(Path.Combine(instance.WorldDirectory!, "stray.txt"), "not in the backup");
        var restore = backups.StartRestore(instance, taken.Id);
        // The restore first backs up the world it replaces, and its Result is that new backup.
        var replaced = await Finished(restore);

        Assert.Equal(before, Files(instance.WorldDirectory!));
        Assert.Equal(taken.Id, restore.SourceId);
        // List returns the newest first, so the automatic before-restore backup comes ahead of the
        // manual one.
        Assert.Equal([BackupReasons.BeforeRestore, BackupReasons.Manual], backups.List(instance.Id).Select(b => b.Reason));
        Assert.Equal(replaced.Id, backups.List(instance.Id)[0].Id);
    }

    [Fact]
    public async Task OnlyUnaskedBackupsArePrunedAndOnlyListedOnesNamed()
    {
        // Keep is 1, so pruning should leave a single before-restore backup.
        var backups = Backups(keep: 1);
        var instance = await _manager.AddAsync(_servers.Define("pruned"), autoStart: false, CancellationToken.None);
        Directory.CreateDirectory(instance.WorldDirectory!);
        File.WriteAllText(Path.Combine(instance.WorldDirectory!, "world.json"), "{}");

        var first = await Finished(backups.StartBackup(instance, BackupReasons.Manual));
        await Finished(backups.StartBackup(instance, BackupReasons.Manual));
        // Two restores make two before-restore backups. Only the second is kept, while both manual
        // backups remain.
        await Finished(backups.StartRestore(instance, first.Id));
        var kept = await Finished(backups.StartRestore(instance, first.Id));

        var list = backups.List(instance.Id);
        Assert.Equal([kept.Id], list.Where(b => b.Reason == BackupReasons.BeforeRestore).Select(b => b.Id));
        Assert.Equal(2, list.Count(b => b.Reason == BackupReasons.Manual));
        // Delete refuses the id '..' with ArgumentException.
        Assert.Throws<ArgumentException>(() => backups.Delete(instance, ".."));
    }

    [Fact]
    public async Task ABackupIsRefusedWhileAnotherJobHoldsTheWorld()
    {
        var instance = await _manager.AddAsync(_servers.Define("busy"), autoStart: false, CancellationToken.None);
        Directory.CreateDirectory(instance.WorldDirectory!);
        var backups = Backups();
        // Takes the world hold as another job would, under the name 'busy' and the activity
        // 'updating'. The using releases it at the end of the test.
        using var hold = _manager.WorldHolds.Take(instance.Id, "busy", "updating");

        var refused = Assert.Throws<InvalidOperationException>(() => backups.StartBackup(instance, BackupReasons.Manual));

        // The refusal message is built from the name and activity of the hold.
        Assert.Equal("'busy' is updating. Try again when that has finished.", refused.Message);
        // A refused backup leaves no job behind for the instance.
        Assert.Null(backups.JobOf(instance.Id));
    }

    [Fact]
    public async Task AnUpdateOfTheSimIsRefusedWithItsReason()
    {
        var instance = await _manager.AddAsync(_servers.Define("frozen"), autoStart: false, CancellationToken.None);
        var updates = new GameUpdateService(_manager, Backups(), new EventBus(NullLogger<EventBus>.Instance),
            NullLogger<GameUpdateService>.Instance);

        // Unsupported gives the refusal reason as a nullable string. StartUpdate and CheckAsync
        // must both throw with exactly that text.
        var reason = GameUpdateService.Unsupported(instance);
        var refused = Assert.Throws<InvalidOperationException>(() => updates.StartUpdate(instance, force: false, now: true));
        var checkRefused = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckAsync(instance, CancellationToken.None));

        Assert.Equal("'frozen' has no game updates the node can install: its game offers none, or the node did not install it.", reason);
        Assert.Equal([reason!, reason!], [refused.Message, checkRefused.Message]);
        Assert.Null(updates.JobOf(instance.Id));
    }

    /// <summary>
    /// Keep defaults to 0 here; only the pruning test sets it to 1.
    /// </summary>
    private BackupService Backups(int keep = 0) =>
        new(_servers.Paths, _manager.WorldHolds, NullLogger<BackupService>.Instance) { Keep = keep };

    /// <summary>Waits for the job and returns its backup, failing on its error.</summary>
    private static async Task<BackupInfo> Finished(BackupJob job)
    {
        await job.Completion.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Null(job.Error);
        return job.Result!;
    }

    /// <summary>
    /// Maps each file under the folder, searched recursively, to its text, keyed by its path
    /// relative to the folder. Two results are equal only if the same files hold the same text.
    /// </summary>
    private static Dictionary<string, string> Files(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(folder, f), File.ReadAllText);
}
