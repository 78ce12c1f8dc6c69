namespace Ignite.Core.Backups;

/// <summary>A backup or restore under way (or the last one finished), with its progress.</summary>
public sealed class BackupJob
{
    /// <summary>
    /// Only the service creates jobs.
    /// </summary>
    internal BackupJob(BackupJobKind kind, string? sourceId)
    {
        Kind = kind;
        SourceId = sourceId;
    }

    public BackupJobKind Kind { get; }

    /// <summary>The backup a restore puts back; <see langword="null"/> for a backup.</summary>
    public string? SourceId { get; }

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; internal set; }
    /// <summary>
    /// FinishedAt is set last, whether the job succeeded or failed.
    /// </summary>
    public bool IsRunning => FinishedAt is null;

    /// <summary>What the job is doing, or last did.</summary>
    public string Phase { get; internal set; } = "starting";

    /// <summary>
    /// Begin resets these counts for each phase. A restore counts its pre-restore backup first,
    /// then starts again at zero for the restore itself.
    /// </summary>
    public int FilesDone { get; private set; }
    public int FilesTotal { get; private set; }
    public long BytesDone { get; private set; }
    public long BytesTotal { get; private set; }

    /// <summary>Why the job failed, or <see langword="null"/>.</summary>
    public string? Error { get; internal set; }

    /// <summary>The backup taken: for a restore, the one of the world it replaced.</summary>
    public BackupInfo? Result { get; internal set; }

    /// <summary>Completes when the job has finished, failed or not; it never faults.</summary>
    public Task Completion { get; internal set; } = Task.CompletedTask;

    /// <summary>The backup folder being written, which is not listed until its record is.</summary>
    internal string? Writing { get; set; }

    internal void Begin(string phase, int files, long bytes)
    {
        Phase = phase;
        (FilesDone, FilesTotal, BytesDone, BytesTotal) = (0, files, 0, bytes);
    }

    /// <summary>
    /// Called once for each copied file, with that file's size.
    /// </summary>
    internal void Copied(long bytes)
    {
        FilesDone++;
        BytesDone += bytes;
    }
}
