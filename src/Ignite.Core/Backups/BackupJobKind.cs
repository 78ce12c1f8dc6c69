/*
 * Lists the two kinds a backup job can be: backup or restore.
 */
namespace Ignite.Core.Backups;

public enum BackupJobKind
{
    Backup,
    Restore
}
