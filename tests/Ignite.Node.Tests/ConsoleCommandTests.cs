/*
 * Wires a node by hand and drives it with console lines. The chain runs from the event bus and
 * command registry through InstanceManager with the sim adapter to PanelAgent and CoreCommands.
 * The first test takes one sim server through its life: create, start, wait for a player, chat,
 * kick, back up, stop, restore and remove, then quit, which trips the application lifetime. The
 * second installs HelloPlugin as a node plugin enabled for one server. It then checks that
 * disposing the service provider that owns the InstanceManager takes the plugin's command back out
 * of the registry.
 */
using System.Text.RegularExpressions;
using Ignite.Commands;
using Ignite.Core;
using Ignite.Core.Backups;
using Ignite.Core.Commands;
using Ignite.Core.Configuration;
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Plugins;
using Ignite.Core.Updates;
using Ignite.Game;
using Ignite.Game.Sim;
using Ignite.Node.Agent;
using Ignite.Node.Commands;
using Ignite.Node.Configuration;
using Ignite.Plugins;
using Ignite.Security;
using Ignite.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Node.Tests;

/// <summary>The console's commands, typed as the owner, through the node's own registration of CoreCommands and a sim server.</summary>
public sealed class ConsoleCommandTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named root under the temp path for each test, which Dispose deletes with
    /// everything in it.
    /// </summary>
    private readonly IgniteNodePaths _paths = new(Path.Combine(Path.GetTempPath(), "ignite-node-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => Directory.Delete(_paths.Root, true);

    [Fact]
    public async Task ASimServerIsCreatedRunBackedUpRestoredAndRemovedFromTheConsole()
    {
        _paths.EnsureCreated();
        var events = new EventBus(NullLogger<EventBus>.Instance);
        var registry = new CommandRegistry();
        var store = new YamlConfigStore(_paths.ConfigDirectory);
        var loader = new PluginLoader(_paths, events, registry, new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance);
        var instances = new InstanceManager([new SimGameAdapter()], store, events, loader, _paths, NullLoggerFactory.Instance);
        var dispatcher = new CommandDispatcher(registry, events, NullLogger<CommandDispatcher>.Instance, instances);
        var backups = new BackupService(_paths, instances.WorldHolds, NullLogger<BackupService>.Instance);
        var updates = new GameUpdateService(instances, backups, events, NullLogger<GameUpdateService>.Instance);
        var config = new NodeConfig();
        var agent = new PanelAgent(config, instances, _paths, dispatcher, store, backups, updates, NullLogger<PanelAgent>.Instance);
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        // Registered under the core owner; CoreCommands is handed the lifetime that the final quit
        // is checked against.
        registry.RegisterModule(new CoreCommands(instances, registry, _paths, config, agent, backups, updates, lifetime), "core");

        async Task<string> Run(string line)
        {
            // Every line runs as the console with the owner's permissions, and a failed command
            // fails the test with the line and its message.
            var result = await dispatcher.ExecuteAsync(line, CommandSource.Console, "console", Role.Owner.Permissions);
            Assert.True(result.Success, line + ": " + result.Message);
            return result.Message!;
        }

        Assert.Contains("create <name> sim fresh", await Run("adapters"));
        Assert.StartsWith("Created 'test'", await Run("create test sim fresh"));
        Assert.Contains("exec <instance> <command...>", await Run("help"));
        // Found by the name it was created with; the settings that follow are applied before it
        // starts.
        var server = instances.Resolve("test")!;
        // Quick to load and to be joined, on a port of its own.
        await instances.UpdateSettingsAsync(server.Id, new Dictionary<string, string>
        {
            [SimSettings.Port] = TestNode.FreePort().ToString(), [SimSettings.LoadSeconds] = "0", [SimSettings.JoinInterval] = "1",
        }, CancellationToken.None);

        await Run("start test");
        // Waits until a poll reports at least one player, giving up after the timeout of 20.
        await TestNode.Until(async () => (await server.PollAsync(CancellationToken.None))?.PlayerCount > 0, "a player", 20);
        Assert.Contains("1 running", await Run("status"));
        Assert.Contains("Server ready", await Run("logs test"));
        Assert.Contains("Saved world", await Run("exec test save"));
        Assert.Equal("Said on 'test': hello", await Run("@test say hello"));
        // The name to kick is read from the last snapshot, so the test does not depend on what the
        // sim calls its player.
        var player = server.LastSnapshot!.Players[0].Name;
        Assert.Equal($"Kicked {player} from 'test'.", await Run($"@test kick {player} too loud"));

        // Takes the id between "as " and the next colon in the backup reply, so "... as b1: ..."
        // gives b1.
        var backup = Regex.Match(await Run("backup test"), "as (\\S+):").Groups[1].Value;
        Assert.Contains(backup, await Run("backups test"));
        Assert.Equal("'test' is Stopped.", await Run("stop test"));
        Assert.Contains("Stopped    -        0 players", await Run("status"));
        // The restore runs with the server stopped and names the same backup id.
        Assert.StartsWith($"Restored 'test' from {backup}.", await Run($"restore test {backup}"));
        await Run("remove test");
        Assert.Empty(instances.Instances);
        // quit signals ApplicationStopping on the lifetime handed to CoreCommands.
        await Run("quit");
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task TheNodesShutdownUnloadsThePluginsOfItsServers()
    {
        _paths.EnsureCreated();
        // The plugin's entry assembly is this test assembly, copied into plugins/hello beside a
        // manifest that names it.
        var entry = typeof(HelloPlugin).Assembly.Location;
        var folder = Directory.CreateDirectory(Path.Combine(_paths.PluginsDirectory, "hello")).FullName;
        File.Copy(entry, Path.Combine(folder, Path.GetFileName(entry)));
        File.WriteAllText(Path.Combine(folder, "ignite.plugin.json"),
            $$"""{ "id": "hello", "name": "hello", "version": "1.0.0", "entryAssembly": "{{Path.GetFileName(entry)}}" }""");
        var events = new EventBus(NullLogger<EventBus>.Instance);
        var registry = new CommandRegistry();
        var loader = new PluginLoader(_paths, events, registry, new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance);
        // A singleton as the node's start registers it: the host disposes it when the node shuts down.
        var host = new ServiceCollection().AddSingleton(_ => new InstanceManager(
            [new SimGameAdapter()], new YamlConfigStore(_paths.ConfigDirectory), events, loader, _paths, NullLoggerFactory.Instance)).BuildServiceProvider();
        // Adding the server with hello enabled loads the plugin without starting the server, so
        // its one command is in the registry at once.
        await host.GetRequiredService<InstanceManager>().AddAsync(new GameInstanceDefinition
        {
            Id = "hello1", Name = "hello", AdapterId = "sim", InstallPath = _paths.Root, DataPath = _paths.DataPathFor("hello1"),
            EnabledPlugins = ["hello"],
        }, autoStart: false, CancellationToken.None);
        Assert.Single(registry.All);

        // Disposing the provider disposes the InstanceManager singleton it built, and with it the
        // server's plugin.
        await host.DisposeAsync();

        Assert.Empty(registry.All);
    }
}

/// <summary>The node plugin the shutdown test installs from this assembly: it registers one command.</summary>
public sealed class HelloPlugin : IgnitePlugin
{
    /// <summary>
    /// Registers the one command, hello, whose handler answers hello; this is the command the
    /// shutdown test counts.
    /// </summary>
    public override Task InitializeAsync(IIgnitePluginContext context)
    {
        context.Commands.Register(new CommandDescriptor { Name = "hello", Owner = "anyone", Handler = _ => Task.FromResult(CommandResult.Ok("hello")) });
        return Task.CompletedTask;
    }
}
