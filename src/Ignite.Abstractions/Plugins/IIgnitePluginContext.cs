using Ignite.Commands;
using Ignite.Configuration;
using Ignite.Events;
using Ignite.Game;
using Microsoft.Extensions.Logging;

namespace Ignite.Plugins;

/// <summary>
///     Everything a plugin gets from the host: typed services, a
///     logger scoped to the plugin, and its configuration and
///     data area.
/// </summary>
public interface IIgnitePluginContext
{
    /// <summary>
    /// Also the Owner of the plugin's commands and the default Availability section, so
    /// unregistering by it removes them all.
    /// </summary>
    string PluginId { get; }
    ILogger Logger { get; }
    IGameInstance Instance { get; }
    GameCapabilities Capabilities { get; }
    IEventBus Events { get; }
    ICommandRegistry Commands { get; }
    IConfigStore Config { get; }

    /// <summary>
    ///     The plugin's private data directory.
    /// </summary>
    string DataDirectory { get; }
    T GetService<T>() where T : class;
    /// <summary>
    /// Cancelled on shutdown; pass it to work the plugin starts.
    /// </summary>
    CancellationToken ShutdownToken { get; }
}
