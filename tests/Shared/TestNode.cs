using System.Net;
using System.Net.Sockets;
using Ignite.Core;
using Ignite.Core.Commands;
using Ignite.Core.Configuration;
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Plugins;
using Ignite.Game;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Tests;

/// <summary>What the test projects share: a free loopback port, waiting for a condition, and an instance manager as the node makes one.</summary>
internal static class TestNode
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Waited in vain for " + what + ".");
            await Task.Delay(50);
        }
    }

    public static Task Until(Func<bool> condition, string what, int seconds = 15) =>
        Until(() => Task.FromResult(condition()), what, seconds);

    /// <summary>An instance manager as the node makes one, over the data folder of <paramref name="paths"/>.</summary>
    public static InstanceManager Manager(IgniteNodePaths paths, params IGameAdapter[] adapters)
    {
        var events = new EventBus(NullLogger<EventBus>.Instance);
        var loader = new PluginLoader(paths, events, new CommandRegistry(), new NoServices(), NullLoggerFactory.Instance);
        return new InstanceManager(adapters, new YamlConfigStore(paths.ConfigDirectory), events, loader, paths, NullLoggerFactory.Instance);
    }

    private sealed class NoServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
