using System.Net;
using System.Net.Sockets;
using Ignite.Commands;
using Ignite.Configuration;
using Ignite.Core;
using Ignite.Core.Backups;
using Ignite.Core.Commands;
using Ignite.Core.Configuration;
using Ignite.Core.Events;
using Ignite.Core.Instances;
using Ignite.Core.Plugins;
using Ignite.Core.Updates;
using Ignite.Events;
using Ignite.Game;
using Ignite.Game.Rust;
using Ignite.Game.SE2;
using Ignite.Game.Sim;
using Ignite.Node.Agent;
using Ignite.Node.Commands;
using Ignite.Node.Configuration;
using Ignite.Node.Hosting;
using Ignite.Node.Plugins;
using Ignite.Node.Telemetry;
using Ignite.Node.Updates;
using Ignite.Node.Web;
using Serilog;

// "ignite service ..." manages the Windows service itself; it has to be
// handled before anything else.
if (args.Length > 0 && args[0].Equals("service", StringComparison.OrdinalIgnoreCase))
{
    // args[0] is "service"; the rest is parsed like a normal command line.
    var service = NodeCommandLine.Parse(args[1..]);
    // Made absolute against the current directory now, so the path handed on does not depend on a
    // later working directory.
    var serviceDir = Path.GetFullPath(service.DataDirectory ?? Directory.GetCurrentDirectory());

    // Installing the service goes through the same first-start configuration a
    // foreground node would, so the configuration exists before the service
    // runs. It only happens on install.
    if (args.Length > 1 && args[1].Equals("install", StringComparison.OrdinalIgnoreCase))
    {
        var serviceNode = new IgniteNodePaths(serviceDir);
        serviceNode.EnsureCreated();
        var serviceConfig = new YamlConfigStore(serviceNode.ConfigDirectory);
        var serviceNodeConfig = await serviceConfig.LoadAsync<NodeConfig>("node");
        var serviceFirstRun = await NodeBootstrap.EnsureConfiguredAsync(serviceNodeConfig, serviceConfig, service);
        if (serviceFirstRun is not null)
        {
            IgniteBanner.Print(serviceNodeConfig, serviceNode, serviceFirstRun);
        }
    }

    return NodeService.Run(args[1..], serviceDir);
}

var cli = NodeCommandLine.Parse(args);
if (cli.ShowHelp)
{
    NodeCommandLine.PrintHelp();
    return 0;
}

// The node writes its configuration and logs under its own data directory, so
// the location has to be known before either exists.
var paths = new IgniteNodePaths(cli.DataDirectory ?? Directory.GetCurrentDirectory());
paths.EnsureCreated();

var store = new YamlConfigStore(paths.ConfigDirectory);
var nodeConfig = await store.LoadAsync<NodeConfig>("node");

// Logging is built from the node config, so the config has to load before anything logs.
Log.Logger = NodeLogging.Build(nodeConfig, paths);
WebApplicationBuilder builder;

try
{
    // When the updater hands back an exit code, the node is done here and
    // returns that code so a supervisor sees how it finished.
    if (await NodeUpdater.RunAsync(nodeConfig, cli, args) is { } updateExitCode)
    {
        return updateExitCode;
    }

    // After the update check: a node that updates starts again, and the new
    // version's first start must be the one that shows the one-time token.
    var firstRun = await NodeBootstrap.EnsureConfiguredAsync(nodeConfig, store, cli);

    // Check the web address can be bound before the host is built, so a port
    // that is taken or refused is reported by the handler below.
    if (nodeConfig.Web.Enabled)
    {
        ProveBindable(nodeConfig.Web.BindAddress, nodeConfig.Web.Port);
    }

    IgniteBanner.Print(nodeConfig, paths, firstRun);

    builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = AppContext.BaseDirectory,
        WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
    });

    builder.Host.UseSerilog();

    // On Windows the node can run under the service control manager.
    if (OperatingSystem.IsWindows())
    {
        builder.Host.UseWindowsService(o => o.ServiceName = cli.ServiceName ?? NodeService.DefaultName);
    }

    // Give instances time to save and stop before the host gives up on shutdown.
    builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(90));

    if (nodeConfig.Web.Enabled)
    {
        // BindAddress goes into the URL as written; ProveBindable maps it separately.
        builder.WebHost.UseUrls([$"http://{nodeConfig.Web.BindAddress}:{nodeConfig.Web.Port}"]);
    }
    else
    {
        // With the web UI off, listen only on loopback and let port 0 pick a
        // free port.
        builder.WebHost.UseUrls(["http://127.0.0.1:0"]);
    }

    builder.Services.AddSingleton(paths);
    builder.Services.AddSingleton(nodeConfig);
    builder.Services.AddSingleton<EventBus>();
    // Forwarded to the concrete registration so the interface and the class resolve to one shared
    // instance.
    builder.Services.AddSingleton<IEventBus>(sp => sp.GetRequiredService<EventBus>());
    builder.Services.AddSingleton<CommandRegistry>();
    // The same holds for the command registry, which is filled through the concrete type below.
    builder.Services.AddSingleton<ICommandRegistry>(sp => sp.GetRequiredService<CommandRegistry>());
    builder.Services.AddSingleton<CommandDispatcher>();
    builder.Services.AddSingleton<PluginLoader>();

    // The game backends.
    TryAddGame<Se2GameAdapter>("se2");
    // The Torch and SE1 adapters register on Windows only.
    if (OperatingSystem.IsWindows())
    {
        TryAddGame<Ignite.Game.Torch.TorchGameAdapter>("torch");
    }
    if (OperatingSystem.IsWindows())
    {
        TryAddGame<Ignite.Game.SE1.Se1GameAdapter>("se1");
    }
    TryAddGame<RustGameAdapter>("rust");
    TryAddGame<SimGameAdapter>("sim");
    builder.Services.AddSingleton<InstanceManager>();
    builder.Services.AddSingleton(sp => new BackupService(
        paths,
        sp.GetRequiredService<InstanceManager>().WorldHolds,
        sp.GetRequiredService<ILogger<BackupService>>())
    {
        // A negative value in config is a mistake, not a request for no copies.
        Keep = Math.Max(0, nodeConfig.Backups.Keep),
    });
    builder.Services.AddSingleton(sp => new HubPluginInstaller(
        paths, nodeConfig.HubPlugins, sp.GetRequiredService<ILogger<HubPluginInstaller>>()));
    var gameUpdates = nodeConfig.GameUpdates;
    builder.Services.AddSingleton(sp => new GameUpdateService(
        sp.GetRequiredService<InstanceManager>(),
        sp.GetRequiredService<BackupService>(),
        sp.GetRequiredService<IEventBus>(),
        sp.GetRequiredService<ILogger<GameUpdateService>>())
    {
        WarnMinutes = gameUpdates.WarnMinutes.Where(m => m > 0).ToList(),
        BackupFirst = gameUpdates.BackupFirst,
        StopGrace = TimeSpan.FromSeconds(Math.Clamp(gameUpdates.StopGraceSeconds, 10, 600)),
    });
    builder.Services.AddHostedService(sp => new GameUpdateChecker(
        sp.GetRequiredService<GameUpdateService>(),
        sp.GetRequiredService<ILogger<GameUpdateChecker>>(),
        // A non-positive interval is passed as zero; anything else is floored
        // at fifteen minutes.
        gameUpdates.CheckMinutes <= 0 ? TimeSpan.Zero : TimeSpan.FromMinutes(Math.Max(15, gameUpdates.CheckMinutes)),
        gameUpdates.Automatic));

    builder.Services.AddSingleton<PanelAgent>();
    // The hosted service is that same singleton, so code resolving PanelAgent reaches the running
    // agent.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<PanelAgent>());
    builder.Services.AddSingleton<PanelPairing>();
    builder.Services.AddSingleton<IConfigStore>(store);
    builder.Services.AddSingleton<SessionStore>();
    builder.Services.AddSingleton<NodeAuthenticator>();

    // CORS is registered only when origins are listed. UseCors below is gated the same way, so it
    // never runs without a policy.
    if (nodeConfig.Web.CorsOrigins.Count > 0)
    {
        builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
            policy.WithOrigins(nodeConfig.Web.CorsOrigins.ToArray())
                .AllowAnyHeader()
                .AllowAnyMethod()));
    }
    builder.Services.AddSingleton<CoreCommands>();
    builder.Services.AddHostedService<ConsoleInputService>();
    builder.Services.AddHostedService<TelemetryReporter>();

    var app = builder.Build();

    var registry = app.Services.GetRequiredService<CommandRegistry>();

    var core = app.Services.GetRequiredService<CoreCommands>();
    var builtIn = registry.RegisterModule(core, "core");
    Log.Information("Registered {Count} built-in commands.", builtIn);

    // Apply hub plugins staged for installation before instances are loaded.
    HubPluginInstaller.ApplyStaged(paths, app.Services.GetRequiredService<ILogger<HubPluginInstaller>>());

    var instances = app.Services.GetRequiredService<InstanceManager>();
    // Loaded before RunAsync, so instances exist before the web API serves requests.
    await instances.LoadAllAsync(app.Lifetime.ApplicationStopping);

    if (nodeConfig.Web.Enabled)
    {
        if (nodeConfig.Web.CorsOrigins.Count > 0)
        {
            app.UseCors();
        }

        // The web UI is served from the node itself, so /api and the page share
        // an origin.
        app.UseDefaultFiles();
        var staticFiles = new StaticFileOptions
        {
            // Each Ignite build must always get the dashboard it shipped with.
            // Browsers may otherwise reuse an older app.js from an earlier
            // version, leaving new requests pointed at routes that do not exist.
            OnPrepareResponse = context =>
                context.Context.Response.Headers.CacheControl = "no-cache",
        };
        app.UseStaticFiles(staticFiles);
        app.MapIgniteApi();
        // Reuses the no-cache options, so index.html, served for any unknown route, is not cached
        // either.
        app.MapFallbackToFile("index.html", staticFiles);
        Log.Information("Web UI listening on http://{Bind}:{Port}",
            nodeConfig.Web.BindAddress, nodeConfig.Web.Port);
    }
    else
    {
        Log.Information("Web UI is disabled in config.");
    }

    app.Lifetime.ApplicationStopping.Register(() =>
    {
        Log.Information("Shutdown requested; stopping instances.");
        // Blocks the stopping callback while instances get 60 seconds, inside the 90-second host
        // shutdown window.
        instances.StopAllAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
    });

    await app.RunAsync();
    return 0;
}
catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
{
    var port = nodeConfig.Web.Port;
    Log.Fatal(
        "The node could not listen on port {Port}: {Reason}.\n" +
        "  Start it on another port:  --port 8099\n" +
        "  Or turn the local web UI off entirely:  --no-web\n" +
        "{Hint}",
        port,
        ex.SocketErrorCode == SocketError.AccessDenied
            ? "the operating system refused it"
            : "something else is already listening",
        ex.SocketErrorCode == SocketError.AccessDenied && OperatingSystem.IsWindows()
            ? "  Nothing will show in netstat if Windows has reserved the port. Check with:\n" +
              "    netsh interface ipv4 show excludedportrange protocol=tcp"
            : "");
    return 1;
}
catch (Exception ex)
{
    Log.Fatal(ex, "The node failed to start.");
    return 1;
}
finally
{
    // Runs on every exit from the try, including the early update return, so buffered log lines
    // are written.
    await Log.CloseAndFlushAsync();
}

void TryAddGame<T>(string id) where T : class, IGameAdapter
{
    // The command line can limit which adapters register. Unset means all of them.
    if (cli.Adapters is { } enabled
        && !enabled.Contains(id, StringComparer.OrdinalIgnoreCase))
    {
        return;
    }
    builder.Services.AddSingleton<IGameAdapter, T>();
}

// Bind the address briefly and release it again, so a port that cannot be
// used fails here rather than partway through start-up.
static void ProveBindable(string bindAddress, int port)
{
    // An address that is not a recognised name or a literal falls back to
    // loopback.
    var address = bindAddress switch
    {
        "127.0.0.1" or "localhost" => IPAddress.Loopback,
        "::1" => IPAddress.IPv6Loopback,
        "0.0.0.0" or "*" => IPAddress.Any,
        _ => IPAddress.TryParse(bindAddress, out var literal)
            ? literal
            : IPAddress.Loopback,
    };
    // Stop runs even when Start throws, so the probe never keeps the port. The SocketException
    // still reaches the top-level handler.
    var listener = new TcpListener(address, port);
    try { listener.Start(); } finally { listener.Stop(); }
}
