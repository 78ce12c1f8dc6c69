using System.Runtime.InteropServices;

namespace SpaceEngineers2StandIn;

/// <summary>
/// Stands in for Keen's SpaceEngineers2.exe, the Space Engineers 2 game (Steam app 1133870), which cannot be
/// had here. It takes the command line Ignite's Se2GameInstance passes (<c>-name</c> and <c>-name:value</c>).
/// With <c>-localDedicatedServer</c> it loads a world (<c>-start:</c>, <c>-startContent:</c> or
/// <c>-startLast</c>) from the saves under <c>-appData:</c>, hosts it and saves it again on its way out; with
/// <c>-localDedicatedClient</c> it is the test client that joins such a server. Either way it writes its log to
/// <c>&lt;appData&gt;/Temp/Logs</c> in the game's line format, the world-loaded line among them, and runs until
/// it is stopped (Ctrl+C, SIGTERM, or killed). The <c>-plugins:</c> it is given are named but not loaded.
/// </summary>
internal static class Program
{
    /// <summary>Where a client finds the server: the game hard-codes it.</summary>
    private const string ServerAddress = "127.0.0.1:27015";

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
        log.Write("Info", $"Space Engineers 2 (stand-in) started as process {Environment.ProcessId}.");
        log.Write("Info", "Command line: " + string.Join(' ', args));
        log.Write("Info", "App data: " + appData);
        if (options.GetValueOrDefault("plugins") is { } plugins)
            log.Write("Warning", $"Not loading plugin {plugins} (instance {options.GetValueOrDefault("igniteInstance")}): the stand-in loads no plugins.");

        using var stop = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            stop.Cancel();
        }

        if (server)
            return await HostAsync(options, Path.Combine(appData, "Saves"), log, stop.Token);
        if (options.ContainsKey("localDedicatedClient"))
            return await JoinAsync(log, stop.Token);

        log.Write("Error", "Neither -localDedicatedServer nor -localDedicatedClient was given; the stand-in runs only those.");
        return 2;
    }

    private static async Task<int> HostAsync(
        Dictionary<string, string?> options, string saves, GameLog log, CancellationToken stop)
    {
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
        if (await Until(LoadTime, stop))
        {
            log.Write("Info", $"World loaded: '{world.Name}'. Hosting a local dedicated server on {ServerAddress}.");
            var autosave = !options.ContainsKey("noAutosave");
            while (await Until(AutosaveInterval, stop))
            {
                if (!autosave) continue;
                world.Save();
                log.Write("Info", $"Autosaved '{world.Name}'.");
            }
        }

        log.Write("Info", "Shutting down.");
        world.Save();
        log.Write("Info", $"Saved '{world.Name}'. Exiting.");
        return 0;
    }

    private static async Task<int> JoinAsync(GameLog log, CancellationToken stop)
    {
        log.Write("Info", $"Joining the local dedicated server at {ServerAddress}.");
        await Until(Timeout.InfiniteTimeSpan, stop);
        log.Write("Info", "Leaving the server. Exiting.");
        return 0;
    }

    /// <summary>Waits out <paramref name="time"/>; false when stopped first.</summary>
    private static async Task<bool> Until(TimeSpan time, CancellationToken stop)
    {
        await Task.Delay(time, stop).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        return !stop.IsCancellationRequested;
    }
}
