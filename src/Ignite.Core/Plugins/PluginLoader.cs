using System.Reflection;
using System.Text.Json;
using Ignite.Commands;
using Ignite.Events;
using Ignite.Game;
using Ignite.Plugins;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Plugins;

/// <summary>An installed node plugin: its manifest and the folder it was read from.</summary>
public sealed record DiscoveredPlugin(PluginManifest Manifest, string Directory);

/// <summary>
/// Finds the node plugins in <see cref="IgniteNodePaths.PluginsDirectory"/> and loads the ones an instance
/// enables, each into its own collectible load context.
/// </summary>
/// <remarks>
/// A plugin lives in <c>&lt;PluginsDirectory&gt;/&lt;folder&gt;/</c> with its <c>ignite.plugin.json</c> and
/// entry assembly, as the hub installer puts it there. A plugin that cannot be found, read, loaded or
/// initialised is refused with the reason, and the others load all the same.
/// </remarks>
public sealed class PluginLoader
{
    private const string ManifestName = "ignite.plugin.json";

    // Read as the hub installer reads it: a comment or a trailing comma in a hand-edited manifest is fine.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly IgniteNodePaths _paths;
    private readonly IEventBus _events;
    private readonly ICommandRegistry _commands;
    private readonly IServiceProvider _services;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public PluginLoader(
        IgniteNodePaths paths,
        IEventBus events,
        ICommandRegistry commands,
        IServiceProvider services,
        ILoggerFactory loggerFactory)
    {
        _paths = paths;
        _events = events;
        _commands = commands;
        _services = services;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<PluginLoader>();
    }

    /// <summary>
    /// Scans the plugins directory and plans the plugins in <paramref name="enabled"/>, in that order.
    /// The rest of <paramref name="enabled"/> is refused with the reason.
    /// </summary>
    /// <remarks>
    /// Dot-folders, such as the hub installer's <c>.staged</c>, and folders without a manifest are not
    /// plugins. A manifest that cannot be read, an entry assembly that is not there or an id that two
    /// folders declare refuses that id.
    /// </remarks>
    public PluginPlan Plan(IReadOnlyList<string> enabled)
    {
        // Ids compare case-insensitively, so 'Foo' and 'foo' in two folders collide, and an
        // enabled id matches in either case.
        var found = new Dictionary<string, DiscoveredPlugin>(StringComparer.OrdinalIgnoreCase);
        var problems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var folders = Directory.Exists(_paths.PluginsDirectory)
            ? Directory.EnumerateDirectories(_paths.PluginsDirectory)
            : [];
        foreach (var folder in folders)
        {
            var name = Path.GetFileName(folder);
            var file = Path.Combine(folder, ManifestName);
            if (name.StartsWith('.') || !File.Exists(file))
            {
                continue;
            }

            PluginManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(file), Json);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Keyed by folder name, since no id could be read; an enabled id equal to the
                // folder name gets this reason.
                problems[name] = $"Its {ManifestName} cannot be read: {ex.Message}";
                continue;
            }

            if (manifest is null)
            {
                // A manifest that is just JSON null deserialises to null; it is keyed by folder
                // name like an unreadable one.
                problems[name] = $"Its {ManifestName} is empty.";
            }
            else if (problems.ContainsKey(manifest.Id))
            {
                // The id is already refused, so a later folder declaring it changes nothing.
                continue;
            }
            else if (found.Remove(manifest.Id, out var other))
            {
                // Removed from found so neither copy loads, and any third folder with this id is
                // skipped by the check above.
                problems[manifest.Id] = $"Both {other.Directory} and {folder} hold a plugin with this id.";
            }
            else if (!File.Exists(Path.Combine(folder, manifest.EntryAssembly)))
            {
                problems[manifest.Id] = $"Its entry assembly, {manifest.EntryAssembly}, is not in {folder}.";
            }
            else
            {
                found[manifest.Id] = new DiscoveredPlugin(manifest, folder);
            }
        }

        var ordered = new List<DiscoveredPlugin>();
        var rejected = new List<PluginRejection>();
        foreach (var id in enabled)
        {
            // Problems are checked before found, so a refused id is never planned.
            if (problems.TryGetValue(id, out var problem))
            {
                rejected.Add(new PluginRejection(id, problem));
            }
            else if (!found.TryGetValue(id, out var plugin))
            {
                rejected.Add(new PluginRejection(id, $"No plugin '{id}' is installed in {_paths.PluginsDirectory}."));
            }
            else if (ordered.Contains(plugin))
            {
                // The same plugin enabled twice, in any case: the first keeps its place in the
                // order and the later ones are refused.
                rejected.Add(new PluginRejection(id, "It is enabled more than once."));
            }
            else
            {
                ordered.Add(plugin);
            }
        }

        return new PluginPlan(ordered, rejected);
    }

    /// <summary>
    /// Loads the plugins <paramref name="enabled"/> for one instance and initialises them. A plugin that
    /// fails is refused with the reason rather than thrown.
    /// </summary>
    public async Task<InstancePlugins> LoadAsync(
        IGameInstance instance,
        GameCapabilities capabilities,
        IReadOnlyList<string> enabled,
        CancellationToken ct = default)
    {
        var plugins = new InstancePlugins(this, instance, capabilities, _logger);
        // Only an exception from outside the per-plugin handling gets here, such as cancellation;
        // whatever had started is unloaded before it is rethrown, so the caller never holds a
        // half-loaded set.
        try
        {
            await plugins.LoadAsync(enabled, ct);
        }
        catch
        {
            await plugins.DisposeAsync();
            throw;
        }

        return plugins;
    }

    /// <summary>
    /// Loads one planned plugin into a context of its own, creates its <see cref="IgnitePlugin"/> and
    /// initialises it. Whatever it got is undone before a failure is thrown.
    /// </summary>
    /// <exception cref="PluginLoadException">The plugin could not be loaded or initialised.</exception>
    internal async Task<(LoadedPlugin Plugin, PluginContext Context)> StartAsync(
        DiscoveredPlugin discovered,
        IGameInstance instance,
        GameCapabilities capabilities)
    {
        var manifest = discovered.Manifest;
        var entry = Path.GetFullPath(Path.Combine(discovered.Directory, manifest.EntryAssembly));
        PluginLoadContext? loadContext = null;
        IgnitePlugin? plugin = null;
        PluginContext? context = null;
        try
        {
            // The name carries both ids, because each instance loads its own copy of the plugin.
            loadContext = new PluginLoadContext(entry, $"{manifest.Id}@{instance.Definition.Id}");
            // Loaded into the plugin's own context, so its dependencies resolve through
            // PluginLoadContext.Load.
            var type = PluginType(loadContext.LoadFromAssemblyPath(entry), manifest);
            // Needs a public parameterless constructor; if it has none, the plugin is refused as
            // one that could not be loaded.
            plugin = (IgnitePlugin)Activator.CreateInstance(type)!;
            context = new PluginContext(manifest, instance, capabilities, _events, _commands, _services, _loggerFactory);
            await plugin.InitializeAsync(context);
        }
        catch (Exception ex)
        {
            // Undoes whatever exists so far; plugin, context and loadContext may each still be
            // null.
            await StopAsync(manifest, plugin, context, loadContext, instance.Definition.Id);
            // A PluginLoadException, such as one from PluginType, goes out unchanged. Otherwise
            // whether the context had been made tells a load failure from an InitializeAsync
            // failure.
            throw ex as PluginLoadException ?? new PluginLoadException(
                manifest.Id,
                context is null ? $"It could not be loaded: {ex.Message}" : $"Its InitializeAsync failed: {ex.Message}",
                ex);
        }

        _logger.LogInformation(
            "Loaded plugin '{Id}' {Version} for {Instance}.", manifest.Id, manifest.Version, instance.Definition.Name);
        return (new LoadedPlugin(manifest, plugin, loadContext, discovered.Directory), context);
    }

    /// <summary>
    /// Cancels the plugin's <see cref="IIgnitePluginContext.ShutdownToken"/>, disposes it, drops its
    /// commands for the instance and its event subscriptions, and unloads its context.
    /// </summary>
    /// <remarks>
    /// The token is cancelled before the plugin is disposed, so a DisposeAsync that waits for work
    /// watching the token does not wait forever.
    /// </remarks>
    internal Task StopAsync(LoadedPlugin loaded, PluginContext context, string instanceId) =>
        StopAsync(loaded.Manifest, loaded.Instance, context, (PluginLoadContext)loaded.LoadContext!, instanceId);

    private async Task StopAsync(
        PluginManifest manifest,
        IgnitePlugin? plugin,
        PluginContext? context,
        PluginLoadContext? loadContext,
        string instanceId)
    {
        try
        {
            context?.Cancel();
            if (plugin is not null)
            {
                await plugin.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // A failure while shutting down is only logged, so the commands, subscriptions and
            // load context below are still released.
            _logger.LogWarning(ex, "Plugin '{Id}' failed while shutting down.", manifest.Id);
        }

        _commands.UnregisterOwner(manifest.Id, instanceId);
        context?.Close();
        // Unload only starts collection; the assemblies go once nothing holds their types any
        // more.
        loadContext?.Unload();
    }

    private static Type PluginType(Assembly assembly, PluginManifest manifest)
    {
        // This holds only because PluginLoadContext gives the plugin the host's IgnitePlugin type;
        // abstract classes do not count.
        var types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(IgnitePlugin)) && !t.IsAbstract).ToList();
        // Exactly one concrete class is required; none, or several (which are named), refuses the
        // plugin.
        return types.Count switch
        {
            1 => types[0],
            0 => throw new PluginLoadException(manifest.Id, $"{manifest.EntryAssembly} has no IgnitePlugin class."),
            _ => throw new PluginLoadException(
                manifest.Id,
                $"{manifest.EntryAssembly} has {types.Count} IgnitePlugin classes: {string.Join(", ", types.Select(t => t.FullName))}."),
        };
    }
}
