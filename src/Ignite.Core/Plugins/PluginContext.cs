using Ignite.Commands;
using Ignite.Configuration;
using Ignite.Core.Commands;
using Ignite.Core.Configuration;
using Ignite.Events;
using Ignite.Game;
using Ignite.Plugins;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Plugins;

/// <summary>
/// What one node plugin gets from the host for one instance. Its commands are bound to the plugin and the
/// instance, and its event subscriptions are dropped when it is unloaded.
/// </summary>
internal sealed class PluginContext : IIgnitePluginContext
{
    private readonly IServiceProvider _services;
    private readonly PluginEvents _events;
    /// <summary>
    /// Owned by this context: Cancel fires it and Close disposes it, so Cancel has to come before
    /// Close.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    public PluginContext(
        PluginManifest manifest,
        IGameInstance instance,
        GameCapabilities capabilities,
        IEventBus events,
        ICommandRegistry commands,
        IServiceProvider services,
        ILoggerFactory loggerFactory)
    {
        PluginId = manifest.Id;
        // The plugin id is its log category.
        Logger = loggerFactory.CreateLogger(manifest.Id);
        Instance = instance;
        Capabilities = capabilities;
        _events = new PluginEvents(events);
        // Every command registered through this is owned by the plugin and bound to this instance.
        Commands = new PluginCommands(commands, manifest.Id, instance.Definition.Id);
        // One folder per instance and plugin, <instance data>/plugins/<id>. It is created here so
        // the config store and the plugin can write into it straight away.
        DataDirectory = Path.Combine(instance.Definition.DataPath, "plugins", manifest.Id);
        Directory.CreateDirectory(DataDirectory);
        Config = new YamlConfigStore(DataDirectory);
        ShutdownToken = _shutdown.Token;
        _services = services;
    }

    public string PluginId { get; }
    public ILogger Logger { get; }
    public IGameInstance Instance { get; }
    public GameCapabilities Capabilities { get; }
    public IEventBus Events => _events;
    public ICommandRegistry Commands { get; }
    public IConfigStore Config { get; }
    public string DataDirectory { get; }
    public CancellationToken ShutdownToken { get; }

    /// <summary>
    /// Throws, naming the plugin, rather than returning null, so a plugin never has to check the
    /// result.
    /// </summary>
    public T GetService<T>() where T : class =>
        _services.GetService(typeof(T)) as T
        ?? throw new InvalidOperationException($"The node has no {typeof(T).Name} to give plugin '{PluginId}'.");

    /// <summary>Cancels <see cref="ShutdownToken"/>; the plugin's handlers of it run here.</summary>
    public void Cancel() => _shutdown.Cancel();

    /// <summary>Drops the plugin's event subscriptions and lets go of the token.</summary>
    public void Close()
    {
        _events.UnsubscribeAll();
        _shutdown.Dispose();
    }
}

/// <summary>
/// The command registry a plugin sees: every command it registers is owned by the plugin and bound to its
/// instance, and it can only remove its own.
/// </summary>
internal sealed class PluginCommands(ICommandRegistry inner, string pluginId, string instanceId) : ICommandRegistry
{
    public IReadOnlyList<CommandDescriptor> All => inner.All;

    /// <summary>
    /// The owner argument is not used: the module is always owned by this plugin and bound to this
    /// instance. Only the node's CommandRegistry can bind an instance, so any other registry
    /// throws.
    /// </summary>
    public int RegisterModule(object target, string owner) =>
        inner is CommandRegistry registry
            ? registry.RegisterModule(target, pluginId, instanceId)
            : throw new NotSupportedException("Only the node's own command registry binds a module to an instance.");

    public void Register(CommandDescriptor descriptor) =>
        inner.Register(descriptor with { Owner = pluginId, InstanceId = instanceId });

    /// <summary>
    /// Both overloads remove only this plugin's commands on this instance, whatever owner or
    /// instance is passed in.
    /// </summary>
    public int UnregisterOwner(string owner) => inner.UnregisterOwner(pluginId, instanceId);

    public int UnregisterOwner(string owner, string? instanceIdToRemove) => inner.UnregisterOwner(pluginId, instanceId);

    /// <summary>
    /// Lookups see every command on the node, not just this plugin's.
    /// </summary>
    public CommandDescriptor? Find(string name) => inner.Find(name);

    public IReadOnlyList<CommandDescriptor> FindAll(string name) => inner.FindAll(name);
}

/// <summary>The event bus a plugin sees: the node's, with its subscriptions remembered so unloading can drop them.</summary>
internal sealed class PluginEvents(IEventBus inner) : IEventBus
{
    private readonly Lock _gate = new();
    private readonly List<IDisposable> _subscriptions = [];

    public IDisposable Subscribe<TEvent>(Func<TEvent, CancellationToken, Task> handler, int priority = 0)
        where TEvent : IIgniteEvent =>
        Remember(inner.Subscribe(handler, priority));

    public IDisposable Subscribe<TEvent>(Action<TEvent> handler, int priority = 0)
        where TEvent : IIgniteEvent =>
        Remember(inner.Subscribe(handler, priority));

    public Task PublishAsync<TEvent>(TEvent evt, CancellationToken ct = default)
        where TEvent : IIgniteEvent =>
        inner.PublishAsync(evt, ct);

    /// <summary>
    /// Takes the same lock as Remember, so the list is not changed while it is being walked.
    /// </summary>
    public void UnsubscribeAll()
    {
        lock (_gate)
        {
            foreach (IDisposable subscription in _subscriptions)
            {
                subscription.Dispose();
            }

            _subscriptions.Clear();
        }
    }

    /// <summary>
    /// The handle is returned as it is, so a plugin can dispose a subscription early; it stays in
    /// the list until UnsubscribeAll.
    /// </summary>
    private IDisposable Remember(IDisposable subscription)
    {
        lock (_gate)
        {
            _subscriptions.Add(subscription);
        }

        return subscription;
    }
}
