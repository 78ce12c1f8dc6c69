/*
 * Keeps the node's servers as ManagedInstance objects in one list, each built from its stored
 * definition by its game adapter, with its enabled node plugins loaded. Definitions live in the
 * config store under names like "instances/<id>"; they are read at start, written when a server is
 * added or its settings change, and deleted when it is removed. Whenever a game object has been
 * created but the step after it fails (plugin load, port check or save), that game is disposed
 * before the error rises, so nothing half-built stays around. Port clashes are refused only
 * between servers that are up at the same time.
 */
using Ignite.Configuration;
using Ignite.Core.Plugins;
using Ignite.Events;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Instances;

/// <summary>
/// The servers this node runs. Each one's definition is kept as <c>config/instances/&lt;id&gt;.yaml</c>; they are
/// loaded at start, and the ones marked to start with the node are started.
/// </summary>
public sealed class InstanceManager : IAsyncDisposable
{
    /// <summary>
    /// Both the folder scanned under the config directory and the prefix of every store name, so a
    /// server with id "alpha" is stored as "instances/alpha".
    /// </summary>
    private const string Folder = "instances";

    private readonly IConfigStore _store;
    private readonly IEventBus _events;
    private readonly PluginLoader _plugins;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<InstanceManager> _logger;
    private readonly string _definitions;
    /// <summary>
    /// Guards only _instances; every read takes a copy through Instances, so no caller holds the
    /// lock while working on a server.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<ManagedInstance> _instances = [];

    public InstanceManager(
        IEnumerable<IGameAdapter> adapters,
        IConfigStore store,
        IEventBus events,
        PluginLoader plugins,
        IgniteNodePaths paths,
        ILoggerFactory loggerFactory)
    {
        Adapters = adapters.ToList();
        _store = store;
        _events = events;
        _plugins = plugins;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<InstanceManager>();
        _definitions = Path.Combine(paths.ConfigDirectory, Folder);
    }

    public IEnumerable<IGameAdapter> Adapters { get; }

    /// <summary>Which servers are busy with a backup, restore or update.</summary>
    public WorldHolds WorldHolds { get; } = new();

    /// <summary>
    /// Each instance gets this value when it is created, so it has to be set in the initializer,
    /// before LoadAllAsync or AddAsync runs.
    /// </summary>
    public InstanceRetention Retention { get; init; } = InstanceRetention.Default;

    public IReadOnlyList<ManagedInstance> Instances
    {
        get { lock (_gate) return _instances.ToList(); }
    }

    public IGameAdapter? GetAdapter(string id) =>
        Adapters.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Works on a copy of the list, so it may run while another thread adds or removes a server.
    /// </summary>
    public ManagedInstance? Get(string id) =>
        Instances.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>A server by its id or its name.</summary>
    public ManagedInstance? Resolve(string needle) =>
        Get(needle) ?? Instances.FirstOrDefault(i => string.Equals(i.Definition.Name, needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>Loads every stored server; the ones marked to start with the node are started in the background.</summary>
    public async Task LoadAllAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_definitions))
            return;

        // Sorted, so servers load, and auto-start, in the same order on every start.
        foreach (var file in Directory.EnumerateFiles(_definitions, "*.yaml").Order())
        {
            var name = Folder + "/" + Path.GetFileNameWithoutExtension(file);
            try
            {
                // LoadAsync gives a new InstanceFile with no Instance when the file is empty or
                // has no "instance" key; that is turned into an error here, so it is logged and
                // skipped like any other bad file rather than ending the load.
                var definition = (await _store.LoadAsync<InstanceFile>(name, ct)).Instance
                    ?? throw new InvalidDataException("It holds no instance.");
                var instance = await CreateAsync(definition, ct);
                lock (_gate) _instances.Add(instance);

                // Not awaited, so a slow start does not hold up loading the rest;
                // StartInBackgroundAsync logs its own failures.
                if (definition.AutoStart)
                    _ = StartInBackgroundAsync(instance, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Could not load the server stored in {File}.", file);
            }
        }

        _logger.LogInformation("Loaded {Count} instance(s).", Instances.Count);
    }

    /// <summary>Adds a server. With <paramref name="autoStart"/> it starts whenever the node does.</summary>
    public async Task<ManagedInstance> AddAsync(GameInstanceDefinition definition, bool autoStart, CancellationToken ct)
    {
        // Resolve also matches ids, so a new name equal to an existing server's id is refused too.
        if (Resolve(definition.Name) is not null)
            throw new InvalidOperationException($"An instance named '{definition.Name}' already exists.");

        // The flag can only be turned on here: with autoStart false and a definition already
        // marked true, the server still auto-starts.
        definition = definition with { AutoStart = autoStart || definition.AutoStart };
        var instance = await CreateAsync(definition, ct);
        try
        {
            // Saved before the server joins the list, so a failed save leaves no server that would
            // vanish at the next start.
            await _store.SaveAsync(new InstanceFile { Instance = definition }, Folder + "/" + definition.Id, ct);
        }
        catch
        {
            await instance.DisposeAsync();
            throw;
        }

        lock (_gate) _instances.Add(instance);
        _logger.LogInformation("Added {Name} ({Id}) on {Adapter}.", definition.Name, definition.Id, definition.AdapterId);
        return instance;
    }

    /// <summary>Stops the server and forgets it. Its files stay where they are.</summary>
    public async Task RemoveAsync(string id, CancellationToken ct)
    {
        var instance = Get(id) ?? throw new InvalidOperationException($"No instance '{id}'.");
        // A server that is still up gets 60 seconds to stop before it is forgotten.
        if (!instance.State.IsTerminal())
            await instance.StopAsync(TimeSpan.FromSeconds(60), ct);

        lock (_gate) _instances.Remove(instance);
        // The result is ignored, so a definition file that is already missing does not stop the
        // removal.
        _store.Delete(Folder + "/" + instance.Id);
        await instance.DisposeAsync();
        _logger.LogInformation("Removed {Name} ({Id}).", instance.Definition.Name, instance.Id);
    }

    /// <summary>
    /// Changes a stopped server's settings. Values are checked against the adapter's schema; an empty value
    /// puts the setting back to its default.
    /// </summary>
    public async Task UpdateSettingsAsync(string id, IReadOnlyDictionary<string, string> settings, CancellationToken ct)
    {
        var instance = Get(id) ?? throw new InvalidOperationException($"No instance '{id}'.");
        if (!instance.State.IsTerminal())
            throw new InvalidOperationException($"'{instance.Definition.Name}' is {instance.State}. Stop it before changing its settings.");

        var adapter = AdapterOf(instance.Definition);
        var schema = adapter.SettingsSchema.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        var current = instance.Definition.AdapterSettings;
        // A key the schema does not know is still accepted when the server already has it, so an
        // old leftover key can be changed or cleared; every problem is gathered before anything is
        // thrown.
        var errors = settings
            .Select(pair => schema.TryGetValue(pair.Key, out var setting)
                ? setting.Validate(pair.Value)
                : current.ContainsKey(pair.Key) ? null : $"'{pair.Key}' is not a setting of {adapter.DisplayName}.")
            .OfType<string>()
            .ToList();
        if (errors.Count > 0)
            throw new SettingsValidationException(errors);

        var merged = new Dictionary<string, string>(current);
        foreach (var (key, value) in settings)
        {
            // Only an empty string removes the key: {"maxPlayers": ""} drops maxPlayers from the
            // merged settings, so the game falls back to its default.
            if (string.IsNullOrEmpty(value))
                merged.Remove(key);
            else
                merged[key] = value;
        }

        var definition = instance.Definition with { AdapterSettings = merged };
        // A new game is built from the merged settings so that its ReservedPorts reflect them
        // before the port check.
        var game = adapter.CreateInstance(definition, _loggerFactory);
        try
        {
            RefusePortConflicts(game.ReservedPorts, instance);
            await _store.SaveAsync(new InstanceFile { Instance = definition }, Folder + "/" + definition.Id, ct);
        }
        catch
        {
            await game.DisposeAsync();
            throw;
        }

        // The running instance swaps in the new game, and the callback loads its enabled node
        // plugins against it.
        await instance.ReplaceAsync(game, replaced => _plugins.LoadAsync(replaced, adapter.Capabilities, definition.EnabledPlugins, ct));
    }

    /// <summary>Stops every server that is up, all at once.</summary>
    public async Task StopAllAsync(TimeSpan grace, CancellationToken ct = default)
    {
        // All stops run at once; a failure, cancellation included, is logged so it does not keep
        // the other servers from stopping.
        await Task.WhenAll(Instances.Where(i => !i.State.IsTerminal()).Select(async instance =>
        {
            try
            {
                await instance.StopAsync(grace, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Stopping {Instance} failed.", instance.Definition.Name);
            }
        }));
    }

    /// <summary>Unloads every server's node plugins and lets go of its game, as the node shuts down.</summary>
    public async ValueTask DisposeAsync()
    {
        // Servers are disposed one after another, each unloading its plugins before the next
        // begins.
        foreach (var instance in Instances)
            await instance.DisposeAsync();
        lock (_gate) _instances.Clear();
    }

    private async Task<ManagedInstance> CreateAsync(GameInstanceDefinition definition, CancellationToken ct)
    {
        var adapter = AdapterOf(definition);
        var game = adapter.CreateInstance(definition, _loggerFactory);
        InstancePlugins plugins;
        try
        {
            plugins = await _plugins.LoadAsync(game, adapter.Capabilities, definition.EnabledPlugins, ct);
        }
        catch
        {
            await game.DisposeAsync();
            throw;
        }

        // The hook lets the instance refuse to launch while a server that is up holds one of its
        // ports.
        return new ManagedInstance(game, adapter, plugins, _events, Retention, _loggerFactory.CreateLogger<ManagedInstance>())
        {
            RefuseLaunch = launching => RefusePortConflicts(launching.ReservedPorts, launching),
        };
    }

    private IGameAdapter AdapterOf(GameInstanceDefinition definition) =>
        GetAdapter(definition.AdapterId)
        ?? throw new InvalidOperationException($"'{definition.Name}' runs on '{definition.AdapterId}', which this node does not have.");

    private async Task StartInBackgroundAsync(ManagedInstance instance, CancellationToken ct)
    {
        try
        {
            await instance.StartServerAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Starting {Instance} with the node failed.", instance.Definition.Name);
        }
    }

    /// <summary>Two servers may share a port as long as they are not up at once.</summary>
    private void RefusePortConflicts(IReadOnlyList<int> ports, ManagedInstance instance)
    {
        // The server itself and servers that are stopped are skipped. For example, ports [27015,
        // 27016] against a running server holding [27016] throw, naming port 27016 and that
        // server.
        foreach (var other in Instances.Where(i => i != instance && !i.State.IsTerminal()))
        {
            var taken = ports.Intersect(other.ReservedPorts).ToList();
            if (taken.Count > 0)
                throw new PortConflictException(
                    $"'{instance.Definition.Name}' would use port {string.Join(", ", taken)}, which '{other.Definition.Name}' uses.",
                    taken, other.Definition.Name);
        }
    }

    /// <summary>What an instance's file holds.</summary>
    private sealed class InstanceFile
    {
        /// <summary>
        /// Settable, and the class has a parameterless constructor, so LoadAsync can create it; the
        /// file keeps the definition under a top-level "instance" key.
        /// </summary>
        public GameInstanceDefinition? Instance { get; set; }
    }
}
