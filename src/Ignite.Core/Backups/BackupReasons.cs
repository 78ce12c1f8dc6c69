/*
 * Gathers four lowercase string constants naming backup reasons, so every caller compares
 * identical text.
 */
namespace Ignite.Core.Backups;

public static class BackupReasons
{
    public const string Manual = "manual";
    public const string BeforeRestore = "before-restore";
    public const string BeforeUpdate = "before-update";
    public const string Unreadable = "unreadable";
}
