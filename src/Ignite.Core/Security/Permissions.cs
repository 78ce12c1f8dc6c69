namespace Ignite.Security;

/// <summary>Checks a set of grants against what a command or request needs.</summary>
public static class Permissions
{
    /// <summary>Whether <paramref name="held"/> allows <paramref name="required"/>. Nothing required means allowed.</summary>
    public static bool Satisfies(this IReadOnlySet<string> held, string? required) =>
        string.IsNullOrEmpty(required) || held.Contains(required);
}

/// <summary>A named set of permissions a user or token acts with.</summary>
public sealed record Role(string Name, IReadOnlySet<string> Permissions)
{
    /// <summary>Everything the node offers.</summary>
    public static Role Owner { get; } = new("owner", Set(
        "backups.create", "backups.restore", "backups.view",
        "factions.manage", "factions.view",
        "instance.config.edit", "instance.config.view", "instance.console", "instance.create", "instance.delete",
        "instance.logs", "instance.restart", "instance.start", "instance.stop", "instance.update", "instance.view",
        "node.settings",
        "players.ban", "players.kick", "players.promote", "players.view",
        "plugins.manage", "plugins.view"));

    /// <summary>Looks, changes nothing.</summary>
    public static Role Viewer { get; } = new("viewer", Set(
        "backups.view", "factions.view", "instance.config.view", "instance.logs", "instance.view", "players.view",
        "plugins.view"));

    /// <summary>
    /// Case-insensitive, so Satisfies finds "Instance.Start" in a role that holds "instance.start",
    /// since Contains uses the set's own comparer. Repeated names collapse into one.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] permissions) =>
        new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase);
}
