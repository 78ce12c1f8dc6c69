namespace Ignite.Core.Backups;

/// <summary>One backup of a server's world: what it holds, when and why it was taken.</summary>
/// <param name="Id">The backup's folder name, which commands name it by.</param>
/// <param name="World">The name of the world folder it copies.</param>
/// <param name="Reason">Why it was taken: one of <see cref="BackupReasons"/>.</param>
/// <param name="Note">What is worth knowing about the copy (that the server could not save first, say), or <see langword="null"/>.</param>
public sealed record BackupInfo(
    string Id,
    string World,
    DateTimeOffset CreatedAt,
    long SizeBytes,
    int Files,
    string Reason,
    string? Note);
