using System.Net;
using System.Net.Sockets;
using Ignite.Core;
using Ignite.Core.Commands;
using Ignite.Core.Configuration;
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Plugins;
using Ignite.Game;
using Ignite.Game.Sim;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Sim.Tests;

/// <summary>A node data folder in the temp directory, with sim servers defined in it on free ports.</summary>
public sealed class SimServers : IDisposable
{
    public SimServers() => Paths.EnsureCreated();

    public IgniteNodePaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "ignite-sim-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => Directory.Delete(Paths.Root, true);

    public GameInstanceDefinition Define(string name, params (string Key, string Value)[] settings)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var values = new Dictionary<string, string>
        {
            [SimSettings.Port] = FreePort().ToString(),
            [SimSettings.LoadSeconds] = "0",
            [SimSettings.JoinInterval] = "1",
            [SimSettings.ChatInterval] = "1",
            [SimSettings.Seed] = "7",
        };
        foreach (var (key, value) in settings)
            values[key] = value;

        return new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = "sim",
            InstallPath = Directory.CreateDirectory(Path.Combine(Paths.Root, "games", name)).FullName,
            DataPath = Paths.DataPathFor(id),
            AdapterSettings = values,
        };
    }

    /// <summary>An instance manager as the node makes one, over this data folder.</summary>
    public InstanceManager Manager()
    {
        var events = new EventBus(NullLogger<EventBus>.Instance);
        var loader = new PluginLoader(Paths, events, new CommandRegistry(), new ServiceProvider(), NullLoggerFactory.Instance);
        return new InstanceManager([new SimGameAdapter()], new YamlConfigStore(Paths.ConfigDirectory), events, loader, Paths,
            NullLoggerFactory.Instance);
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Waited in vain for " + what + ".");
            await Task.Delay(50);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class ServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
