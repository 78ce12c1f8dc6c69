using Ignite.Game;
using Ignite.Plugins;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Plugins;

/// <summary>
/// The node plugins loaded for one instance, and the ones refused with their reasons. Reloading or
/// disposing unloads them, the last loaded first.
/// </summary>
public sealed class InstancePlugins : IAsyncDisposable
{
    private readonly PluginLoader _loader;
    private readonly IGameInstance _instance;
    private readonly GameCapabilities _capabilities;
    private readonly ILogger _logger;
    /// <summary>
    /// Kept in load order; unloading walks it backwards, so a plugin loaded after another is
    /// stopped before it.
    /// </summary>
    private List<(LoadedPlugin Plugin, PluginContext Context)> _running = [];

    internal InstancePlugins(PluginLoader loader, IGameInstance instance, GameCapabilities capabilities, ILogger logger)
    {
        _loader = loader;
        _instance = instance;
        _capabilities = capabilities;
        _logger = logger;
    }

    public IReadOnlyList<PluginManifest> LoadedPlugins { get; private set; } = [];

    public IReadOnlyList<PluginRejection> RejectedPlugins { get; private set; } = [];

    /// <summary>Unloads every plugin and loads the ones <paramref name="enabled"/> again.</summary>
    public async Task<PluginReloadResult> ReloadAsync(IReadOnlyList<string> enabled, CancellationToken ct = default)
    {
        // Taken before unloading, which empties LoadedPlugins.
        var unloaded = LoadedPlugins.Select(m => m.Id).ToList();
        await UnloadAllAsync();
        await LoadAsync(enabled, ct);
        return new PluginReloadResult(unloaded, LoadedPlugins, RejectedPlugins);
    }

    /// <summary>
    /// Cancels each plugin's shutdown token, disposes it, drops its commands for this instance and its event
    /// subscriptions, and unloads its context.
    /// </summary>
    public async ValueTask DisposeAsync() => await UnloadAllAsync();

    internal async Task LoadAsync(IReadOnlyList<string> enabled, CancellationToken ct)
    {
        var plan = _loader.Plan(enabled);
        var rejected = plan.Rejected.ToList();
        foreach (var refused in plan.Rejected)
        {
            _logger.LogWarning(
                "Plugin '{Id}' is not loaded for {Instance}: {Reason}", refused.PluginId, _instance.Definition.Name, refused.Reason);
        }

        foreach (var discovered in plan.Ordered)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                _running.Add(await _loader.StartAsync(discovered, _instance, _capabilities));
                // Rebuilt after each start, so if cancellation stops the loop part way,
                // LoadedPlugins still matches exactly what is running and will be unloaded.
                LoadedPlugins = _running.Select(r => r.Plugin.Manifest).ToList();
            }
            catch (PluginLoadException ex)
            {
                rejected.Add(new PluginRejection(ex.PluginId, ex.Message));
                _logger.LogWarning(
                    ex.InnerException, "Plugin '{Id}' is not loaded for {Instance}: {Reason}", ex.PluginId, _instance.Definition.Name, ex.Message);
            }
        }

        // Refusals from the plan come first, then the plugins that failed to start, each in the
        // order they were met.
        RejectedPlugins = rejected;
    }

    private async Task UnloadAllAsync()
    {
        // The list is swapped out before any stop is awaited, so an unload that starts while this
        // one is still awaiting finds nothing left to stop.
        var running = _running;
        _running = [];
        LoadedPlugins = [];
        for (var i = running.Count - 1; i >= 0; i--)
        {
            await _loader.StopAsync(running[i].Plugin, running[i].Context, _instance.Definition.Id);
        }
    }
}
