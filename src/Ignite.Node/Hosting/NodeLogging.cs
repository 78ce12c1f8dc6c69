using Ignite.Core;
using Ignite.Node.Configuration;
using Serilog;
using Serilog.Events;

namespace Ignite.Node.Hosting;

/// <summary>
/// The node's log: the console and one file a day under <c>logs/</c> in the data directory, at the
/// configured level, keeping <see cref="LoggingConfig.RetainDays"/> days of files.
/// </summary>
public static class NodeLogging
{
    public static Serilog.ILogger Build(NodeConfig config, IgniteNodePaths paths)
    {
        // An unrecognised level name falls back to Information rather than stopping startup.
        // Enum.TryParse also accepts numeric text.
        var level = Enum.TryParse<LogEventLevel>(config.Logging.Level, ignoreCase: true, out var parsed)
            ? parsed
            : LogEventLevel.Information;

        // Serilog puts the date before the extension, giving one file per day. Retention is
        // clamped to at least one file, so a RetainDays of 0 or less still keeps today's file.
        return new LoggerConfiguration()
            .MinimumLevel.Is(level)
            // ASP.NET Core's own request chatter is only wanted when something goes wrong.
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(paths.Root, "logs", "ignite-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: Math.Max(1, config.Logging.RetainDays))
            .CreateLogger();
    }
}
