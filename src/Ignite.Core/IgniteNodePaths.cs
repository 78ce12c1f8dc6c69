namespace Ignite.Core;

/// <summary>The folders the node keeps under its data directory.</summary>
public sealed class IgniteNodePaths(string root)
{
    /// <summary>
    /// A relative root is resolved against the current directory once, at construction.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>node.yaml and one file per instance under <c>instances/</c>.</summary>
    public string ConfigDirectory => Path.Combine(Root, "config");

    /// <summary>Node plugins, one folder each.</summary>
    public string PluginsDirectory => Path.Combine(Root, "plugins");

    /// <summary>Plugins installed or removed while the node runs, applied at its next start.</summary>
    public string StagedPluginsDirectory => Path.Combine(Root, "plugins", ".staged");

    /// <summary>Each instance's own data (backups, plugin data).</summary>
    public string InstancesDirectory => Path.Combine(Root, "instances");

    /// <summary>Game servers the node installs itself.</summary>
    public string GameServicesDirectory => Path.Combine(Root, "games");

    public string DataPathFor(string instanceId) => Path.Combine(InstancesDirectory, instanceId);

    public string BackupsPathFor(string instanceId) => Path.Combine(DataPathFor(instanceId), "backups");

    /// <summary>Where a fresh install of a game for a new instance goes.</summary>
    public string FreshInstallPathFor(string adapterId, string name) =>
        Path.Combine(GameServicesDirectory, adapterId, string.Concat(name.Split(Path.GetInvalidFileNameChars())));

    public void EnsureCreated()
    {
        // The staged-plugin and games folders are not made here.
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(PluginsDirectory);
        Directory.CreateDirectory(InstancesDirectory);
    }
}
