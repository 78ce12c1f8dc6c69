using System.Reflection;
using System.Runtime.InteropServices;
using Keen.Game2.Client.RuntimeSystems.Analytics.SessionComponents;
using Keen.Game2.Client.UI.HUD.Toolbar.ToolbarState;
using Keen.Game2.Game.Networking;
using Keen.VRage.Core.Engine;
using Keen.VRage.Core.Worlds;
using Keen.VRage.Library.Diagnostics;

namespace SpaceEngineers2StandIn;

/// <summary>
/// Stands in for Keen's SpaceEngineers2.exe, the Space Engineers 2 game (Steam app 1133870), which cannot be
/// had here. It takes the command line Ignite's Se2GameInstance passes (<c>-name</c> and <c>-name:value</c>).
/// With <c>-localDedicatedServer</c> it loads a world (<c>-start:</c>, <c>-startContent:</c> or
/// <c>-startLast</c>) from the saves under <c>-appData:</c>, hosts it on 127.0.0.1:27015 and saves it again on
/// its way out; with <c>-localDedicatedClient</c> it is the test client that joins such a server, gets the
/// world's snapshot, says in chat each line added to <c>&lt;appData&gt;/chat.txt</c> and, on leaving, reports
/// its (empty) toolbar. Either way it first loads the
/// <c>-plugins:</c> assembly into itself and starts its plugins (Keen/Engine.cs), writes its log to
/// <c>&lt;appData&gt;/Temp/Logs</c> in the game's line format, the world-loaded line among them, and runs until
/// it is stopped (Ctrl+C, SIGTERM, a plugin's quit, or killed).
/// </summary>
internal static class Program
{
    private static readonly TimeSpan LoadTime = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromMinutes(5);

    public static async Task<int> Main(string[] args)
    {
        var options = args.Where(a => a.StartsWith('-'))
            .Select(a => a[1..].Split(':', 2))
            .GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().ElementAtOrDefault(1), StringComparer.OrdinalIgnoreCase);
        var server = options.ContainsKey("localDedicatedServer");
        var appData = options.GetValueOrDefault("appData") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            server ? "SpaceEngineers2.DedicatedServer" : "SpaceEngineers2");

        using var log = new GameLog(Path.Combine(appData, "Temp", "Logs"));
        Log.File = log;
        log.Write("Info", $"Space Engineers 2 (stand-in) started as process {Environment.ProcessId}.");
        log.Write("Info", "Command line: " + string.Join(' ', args));
        log.Write("Info", "App data: " + appData);
        if (options.GetValueOrDefault("plugins") is { } plugins)
            LoadPlugins(plugins, log);

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        static void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            GameEngine.Quit();
        }

        if (server)
            return await HostAsync(options, Path.Combine(appData, "Saves"), log, GameEngine.Stopping);
        if (options.ContainsKey("localDedicatedClient"))
            return await JoinAsync(log, Path.Combine(appData, "chat.txt"), GameEngine.Stopping);

        log.Write("Error", "Neither -localDedicatedServer nor -localDedicatedClient was given; the stand-in runs only those.");
        return 2;
    }

    /// <summary>Loads the assembly into the game's own context and starts each plugin in it; a bad one is logged and left out.</summary>
    private static void LoadPlugins(string path, GameLog log)
    {
        try
        {
            var types = Assembly.LoadFrom(path).GetExportedTypes()
                .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsAssignableTo(typeof(IPlugin)))
                .ToList();
            foreach (var type in types)
                ((IPlugin)Activator.CreateInstance(type)!).Init();
            log.Write("Info", $"Loaded plugin {path}: {string.Join(", ", types.Select(t => t.FullName))}.");
        }
        catch (Exception e)
        {
            log.Write("Error", $"Could not load plugin {path}: {e.Message}");
        }
    }

    private static async Task<int> HostAsync(
        Dictionary<string, string?> options, string saves, GameLog log, CancellationToken stop)
    {
        SaveHelper.SavesFolder = saves;
        World? world;
        if (options.GetValueOrDefault("start") is { } name)
        {
            world = World.Open(saves, name);
            if (world is null)
            {
                log.Write("Error", $"There is no save named '{name}' in {saves}.");
                return 1;
            }
        }
        else if (options.GetValueOrDefault("startContent") is { } content)
        {
            world = World.Create(saves, content);
        }
        else
        {
            world = World.Newest(saves);
            if (world is null)
            {
                log.Write("Info", "There is no save yet; starting a new world from the default scenario.");
                world = World.Create(saves, "Default");
            }
        }

        log.Write("Info", $"Loading world '{world.Name}' from {world.Folder}.");
        var hosting = Task.CompletedTask;
        if (await Until(LoadTime, stop))
        {
            var session = new WorldSession(world);
            log.Write("Info", $"World loaded: '{world.Name}'. Hosting a local dedicated server on {MockNetworkComponent.ServerEndPoint}.");
            GameEngine.Loaded(session);
            hosting = Task.WhenAll(MockNetworkComponent.HostAsync(session, stop), session.SimulateAsync(stop));
            var autosave = !options.ContainsKey("noAutosave");
            while (await Until(AutosaveInterval, stop))
            {
                if (!autosave) continue;
                world.Save();
                log.Write("Info", $"Autosaved '{world.Name}'.");
            }
        }

        log.Write("Info", "Shutting down.");
        await hosting;
        world.Save();
        log.Write("Info", $"Saved '{world.Name}'. Exiting.");
        return 0;
    }

    private static async Task<int> JoinAsync(GameLog log, string chat, CancellationToken stop)
    {
        log.Write("Info", $"Joining the local dedicated server at {MockNetworkComponent.ServerEndPoint}.");
        var joined = false;
        try
        {
            await MockNetworkComponent.JoinAsync(chat, stop);
            joined = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            log.Write("Error", $"Could not join the server: {e.Message}");
        }

        if (joined)
        {
            log.Write("Info", "Leaving the session.");
            new BuildingAnalyticsSessionComponent(new PlayerToolbarStateSessionComponent()).OnSessionLeft();
        }
        // Out of a session the game sits on its menu until it is closed.
        await Until(Timeout.InfiniteTimeSpan, stop);
        log.Write("Info", "Exiting.");
        return 0;
    }

    /// <summary>Waits out <paramref name="time"/>; false when stopped first.</summary>
    private static async Task<bool> Until(TimeSpan time, CancellationToken stop)
    {
        await Task.Delay(time, stop).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        return !stop.IsCancellationRequested;
    }
}
