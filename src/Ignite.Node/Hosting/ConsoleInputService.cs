using Ignite.Commands;
using Ignite.Core.Commands;
using Ignite.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Ignite.Node.Hosting;

// Reads node commands from the console using the same CommandDispatcher the WebUI and
// REST API use, authorised at the Owner role.
public sealed class ConsoleInputService : BackgroundService
{
    private readonly CommandDispatcher _dispatcher;
    private readonly ILogger<ConsoleInputService> _logger;

    public ConsoleInputService(CommandDispatcher dispatcher, ILogger<ConsoleInputService> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    // Nothing is read when stdin is redirected or the node runs as a service: there are no
    // commands to take.
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (Console.IsInputRedirected || NodeService.IsService)
        {
            _logger.LogInformation("Console input is redirected, so the interactive prompt is disabled. Use the web UI or the REST API.");
            return Task.CompletedTask;
        }

        // ReadLine blocks and cannot be cancelled, so it runs on its own thread and ExecuteAsync
        // returns at once to let host startup continue. As a background thread it does not hold
        // the process open at shutdown.
        var thread = new Thread(() => ReadLoop(stoppingToken))
        {
            IsBackground = true,
            Name = "Ignite Console",
        };
        thread.Start();
        return Task.CompletedTask;
    }

    private void ReadLoop(CancellationToken ct)
    {
        // Cancellation is only seen between lines, so a pending ReadLine keeps waiting until input
        // arrives or the process exits.
        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = Console.ReadLine();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Console input not available (redirected, detached, torn down during shutdown) — stop reading.
                break;
            }
            if (line is null)
            {
                return; // end of input (Ctrl+Z / closed stdin)
            }
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                // Blocking on the result is fine on this dedicated thread, and it means console
                // commands run one at a time, in order.
                var result = _dispatcher.ExecuteAsync(
                    line,
                    CommandSource.Console,
                    "console",
                    Role.Owner.Permissions,
                    null,
                    (message, _) =>
                    {
                        // Escaping keeps brackets in a message from being read as Spectre markup.
                        AnsiConsole.MarkupLine($"[grey]{message.EscapeMarkup()}[/]");
                        return Task.CompletedTask;
                    },
                    ct).GetAwaiter().GetResult();

                if (!string.IsNullOrWhiteSpace(result.Message))
                {
                    AnsiConsole.MarkupLine(result.Success ? result.Message.EscapeMarkup() :
                        $"[red]{result.Message.EscapeMarkup()}[/]");
                }
                else if (!result.Success)
                {
                    // A failure with no message still prints a visible line.
                    AnsiConsole.MarkupLine("[red]Command failed.[/]");
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown cancels the command, so the loop ends instead of logging an error.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Console command '{Line}' failed.", line);
            }
        }
    }
}
