using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Ignite.Commands;
using Ignite.Core.Commands;
using Ignite.Core.Events;
using Ignite.Core.Plugins;
using Ignite.Game;
using Ignite.Plugins;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Core.Tests;

/// <summary>
/// The node plugin loader, with this test assembly installed as a plugin: <see cref="GreeterPlugin"/> is the
/// only <see cref="IgnitePlugin"/> in it.
/// </summary>
public sealed class PluginLoaderTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance; Dispose deletes it with everything the loader wrote.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ignite-plugins-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task LoadsEnabledPluginsIntoTheirOwnContextAndUnloadsThemOnDispose()
    {
        var paths = new IgniteNodePaths(_root);
        // This test assembly's own file, copied into the greeter folder so the loader loads it
        // from there into a context of its own.
        var entry = Path.GetFileName(typeof(GreeterPlugin).Assembly.Location);
        Install(paths, "greeter", entry);
        File.Copy(typeof(GreeterPlugin).Assembly.Location, Path.Combine(paths.PluginsDirectory, "greeter", entry));
        // Names an entry assembly that is never copied. It must be rejected with a reason naming
        // the file, while greeter still loads.
        Install(paths, "broken", "Missing.dll");
        var registry = new CommandRegistry();
        var loader = new PluginLoader(
            paths, new EventBus(NullLogger<EventBus>.Instance), registry, new NoServices(), NullLoggerFactory.Instance);

        var plugins = await loader.LoadAsync(Instance("one"), GameCapabilities.None, ["greeter", "broken"]);

        Assert.Equal("greeter", Assert.Single(plugins.LoadedPlugins).Id);
        var rejected = Assert.Single(plugins.RejectedPlugins);
        Assert.Equal("broken", rejected.PluginId);
        Assert.Contains("Missing.dll", rejected.Reason);
        // Initialised: the command it registered is bound to it and to the instance.
        Assert.Equal(["greeter@one"], CommandsOf(registry));
        // Only a weak reference is kept; a strong one would itself keep the context from
        // unloading.
        var context = ContextOf("greeter@one");

        await plugins.DisposeAsync();

        Assert.Empty(CommandsOf(registry));
        // The context only goes away once nothing reaches it. Up to 20 collections give finalizers
        // and the unload time to finish.
        for (var i = 0; context.IsAlive && i < 20; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.False(context.IsAlive);
    }

    private static void Install(IgniteNodePaths paths, string id, string entryAssembly)
    {
        var folder = Directory.CreateDirectory(Path.Combine(paths.PluginsDirectory, id)).FullName;
        File.WriteAllText(
            Path.Combine(folder, "ignite.plugin.json"),
            $$"""{ "id": "{{id}}", "name": "{{id}}", "version": "1.0.0", "entryAssembly": "{{entryAssembly}}" }""");
    }

    // Kept out of the test's own frame, where a descriptor (and the plugin code its handler points at)
    // would stay reachable and keep the context from unloading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string[] CommandsOf(ICommandRegistry registry) =>
        registry.All.Select(d => $"{d.Owner}@{d.InstanceId}").ToArray();

    /// <summary>
    /// For the same reason as above: only the weak reference leaves this frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference ContextOf(string name) =>
        new(AssemblyLoadContext.All.Single(c => c.Name == name));

    private IGameInstance Instance(string id)
    {
        // DispatchProxy.Create needs a proxy type that is not sealed and has a public
        // parameterless constructor, hence GameInstanceStub's shape.
        var instance = DispatchProxy.Create<IGameInstance, GameInstanceStub>();
        ((GameInstanceStub)(object)instance).Definition = new GameInstanceDefinition
        {
            Id = id,
            Name = id,
            AdapterId = "sim",
            InstallPath = _root,
            DataPath = Path.Combine(_root, "instances", id),
        };
        return instance;
    }

    /// <summary>An instance that has only its definition; the loader reads nothing else.</summary>
    public class GameInstanceStub : DispatchProxy
    {
        public GameInstanceDefinition Definition { get; set; } = null!;

        /// <summary>
        /// Any member other than the Definition getter throws, so a loader that reads more of the
        /// instance fails the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == "get_Definition" ? Definition : throw new NotSupportedException(targetMethod?.Name);
    }

    private sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// Every service lookup gives null.
        /// </summary>
        public object? GetService(Type serviceType) => null;
    }
}

/// <summary>The node plugin the loader finds in this assembly: it registers one command when initialised.</summary>
public sealed class GreeterPlugin : IgnitePlugin
{
    public override Task InitializeAsync(IIgnitePluginContext context)
    {
        // Owner says "anyone", yet the test sees "greeter": the registry records the loading
        // plugin's id, not this value.
        context.Commands.Register(new CommandDescriptor
        {
            Name = "greet",
            Owner = "anyone",
            Handler = _ => Task.FromResult(CommandResult.Ok("hello")),
        });
        return Task.CompletedTask;
    }
}
