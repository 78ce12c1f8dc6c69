namespace IgniteHubStandIn;

/// <summary>
/// Stands in for the Ignite hub service at <c>https://hub.example/api/v1</c>, which cannot be had here: the
/// node's own updates, the plugin library and the telemetry intake, on loopback. It serves what is in the
/// folder it is given (see <see cref="Hub"/>) and keeps the telemetry it is sent.
/// Start: <c>dotnet run --project stubs/hub -- --dir &lt;folder&gt; [--port 5080]</c>; then point node.yaml's
/// <c>updates.endpoint</c>, <c>hubPlugins.endpoint</c> and <c>telemetry.endpoint</c> at the address it prints.
/// </summary>
internal static class Program
{
    public static async Task Main(string[] args)
    {
        var folder = Environment.CurrentDirectory;
        var port = 5080;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--dir")
                folder = Path.GetFullPath(args[++i]);
            else if (args[i] == "--port")
                port = int.Parse(args[++i]);
        }

        var app = Hub.Create(folder, $"http://127.0.0.1:{port}");
        await app.StartAsync();
        Console.WriteLine($"Hub stand-in serving {folder}:");
        Console.WriteLine($"  updates.endpoint:    http://127.0.0.1:{port}/api/v1/node/latest");
        Console.WriteLine($"  hubPlugins.endpoint: http://127.0.0.1:{port}/api/v1");
        Console.WriteLine($"  telemetry.endpoint:  http://127.0.0.1:{port}/api/v1/telemetry");
        Console.WriteLine($"  received telemetry:  http://127.0.0.1:{port}/api/v1/telemetry (GET)");
        await app.WaitForShutdownAsync();
    }
}
