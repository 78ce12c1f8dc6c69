namespace Ignite.Plugins;

/// <summary>
///     A node plugin's <c>ignite.plugin.json</c>: who it is and which assembly to load.
/// </summary>
public sealed record PluginManifest
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }

    /// <summary>
    ///     The plugin's assembly, relative to its folder.
    /// </summary>
    public required string EntryAssembly { get; init; }
}

/// <summary>
///     The base of a node plugin. The host creates it, hands it its context, and disposes it when the
///     plugin is unloaded.
/// </summary>
public abstract class IgnitePlugin : IAsyncDisposable
{
    /// <summary>
    ///     Called once, when the plugin is loaded for an instance.
    /// </summary>
    public abstract Task InitializeAsync( IIgnitePluginContext context );

    /// <summary>
    /// Nothing to release by default. Override this when the plugin holds resources.
    /// </summary>
    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
