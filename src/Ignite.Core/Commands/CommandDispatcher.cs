using System;
using System.Linq;
using System.Threading.Tasks;
using Ignite.Commands;
using Ignite.Core.Instances;
using Ignite.Events;
using Ignite.Security;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Commands;

/// <summary>
/// Runs a command line that arrived from any source. The host console, a game player's
/// chat message and an in-game shell all end up here.
/// </summary>
/// <remarks>
/// <para>
/// Command names are matched longest-first, so "warp set" is preferred over "warp" when
/// both exist. Unknown commands get a "did you mean" before anything else runs.
/// </para>
/// <para>
/// A command may be addressed to a particular instance with a leading <c>@name</c>
/// (<c>@lobby tell Steve hi</c>). Where no <c>@</c> is given, <paramref name="instanceId"/>
/// is used, and a name that exists on more than one instance is refused rather than guessed.
/// </para>
/// </remarks>
public sealed class CommandDispatcher
{
    /// <remarks>
    /// Command names are space-joined, so this is how far the dispatcher will look for a
    /// match.
    /// </remarks>
    private const int MaxNameTokens = 4;

    private readonly ICommandRegistry _registry;
    private readonly IEventBus _events;
    private readonly ILogger<CommandDispatcher> _logger;
    private readonly InstanceManager? _instances;

    public CommandDispatcher(
        ICommandRegistry registry,
        IEventBus events,
        ILogger<CommandDispatcher> logger,
        InstanceManager? instances = null)
    {
        _registry = registry;
        _events = events;
        _logger = logger;
        _instances = instances;
    }

    public ICommandRegistry Registry => _registry;

    /// <summary>
    /// Runs one command line.
    /// </summary>
    /// <param name="commandLine">
    /// The text as typed, without a leading prefix. Quoting works: <c>say "hello world"</c>
    /// is two tokens.
    /// </param>
    /// <param name="source">Where it came from.</param>
    /// <param name="invoker">A user identity, not a display name.</param>
    /// <param name="permissions">The invoker's effective grants.</param>
    /// <param name="instanceId">
    /// The instance the caller is working with: the one their shell was opened against,
    /// or null where there is none.
    /// </param>
    /// <param name="reply">
    /// Where the command's output goes. Null from the host console, which prints instead.
    /// </param>
    public async Task<CommandResult> ExecuteAsync(
        string commandLine,
        CommandSource source,
        string invoker,
        System.Collections.Generic.IReadOnlySet<string> permissions,
        string? instanceId = null,
        Func<string, System.Threading.CancellationToken, Task>? reply = null,
        System.Threading.CancellationToken ct = default)
    {
        // Whitespace-only input never reaches the tokenizer.
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return CommandResult.Fail("Empty command.");
        }

        var tokens = Tokenize(commandLine);
        // Still possible after the check above. A line of only quotes, such as "", yields no
        // tokens.
        if (tokens.Count == 0)
        {
            return CommandResult.Fail("Empty command.");
        }

        // "@lobby tell Steve hi": address the command to a server instead of the one the
        // shell is open against.
        if (tokens[0].Length > 1 && tokens[0][0] == '@')
        {
            // A bare "@" is shorter than two characters, so it is not an address and is looked up
            // as a command name.
            var name = tokens[0][1..];
            var target = _instances?.Resolve(name);

            if (target is null)
            {
                return CommandResult.Fail($"No server matching '{name}'.");
            }

            instanceId = target.Id;
            // Later steps see only the command itself, and unknown-command messages name it, not
            // the address.
            tokens.RemoveAt(0);

            if (tokens.Count == 0)
            {
                return CommandResult.Fail($"Say what to run on '{target.Definition.Name}'.");
            }
        }

        // Passed by ref because Resolve fills in the instance when the command exists on exactly
        // one server. The context and the event then carry that instance.
        var (descriptor, rest, ambiguity) = Resolve(tokens, ref instanceId);

        if (ambiguity is not null)
        {
            return CommandResult.Fail(ambiguity);
        }

        if (descriptor is null)
        {
            var suggestion = SuggestClosest(tokens[0]);
            return CommandResult.Fail(suggestion is null
                ? $"Unknown command '{tokens[0]}'. Type 'help' for a list."
                : $"Unknown command '{tokens[0]}'. Did you mean '{suggestion}'?");
        }

        // Permission is checked before availability, so a denied caller never learns why a command
        // would be unavailable.
        if (!Permissions.Satisfies(permissions, descriptor.Permission))
        {
            _logger.LogWarning(
                "{Invoker} ({Source}) was denied '{Command}': missing permission {Permission}.",
                invoker, source, descriptor.Name, descriptor.Permission);

            return CommandResult.Fail($"You do not have permission to run '{descriptor.Name}' (requires {descriptor.Permission}).");
        }

        // Read live, per invocation, rather than when the command was declared.
        var unavailable = descriptor.Unavailable?.Invoke();
        if (unavailable is not null)
        {
            return CommandResult.Fail($"'{descriptor.Name}' is not available here. {unavailable}");
        }

        var context = new CommandContext(source, invoker, permissions, instanceId, rest, reply, ct);

        CommandResult result;
        try
        {
            result = await descriptor.Handler(context).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return CommandResult.Fail("Command cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command '{Command}' from {Invoker} failed.", descriptor.Name, invoker);
            // Commands bound by CommandBinder throw through reflection, so the inner exception
            // holds the handler's own message.
            result = CommandResult.Fail($"Command failed: {(ex.InnerException ?? ex).Message}");
        }

        // Console commands with no instance publish nothing. Failed commands are still published,
        // with Succeeded false.
        if (instanceId is not null)
        {
            await _events.PublishAsync(new CommandExecutedEvent
            {
                InstanceId = instanceId,
                CommandName = descriptor.Name,
                Invoker = invoker,
                Succeeded = result.Success,
            }, ct).ConfigureAwait(false);
        }

        return result;
    }

    /// <remarks>
    /// Returns the tokens left after the command name as a new list.
    /// </remarks>
    private (CommandDescriptor? Descriptor, System.Collections.Generic.List<string> Remaining, string? Ambiguity) Resolve(
        System.Collections.Generic.List<string> tokens,
        ref string? instanceId)
    {
        // Longest match first: "warp set spawn" should beat "warp".
        for (int len = Math.Min(MaxNameTokens, tokens.Count); len >= 1; len--)
        {
            // With tokens "warp set spawn", this tries "warp set spawn", then "warp set", then
            // "warp".
            var name = string.Join(' ', tokens.Take(len));
            // Every registration under this name, from every instance.
            var found = _registry.FindAll(name);
            // The first length with any registration decides. An ambiguity or a missing instance
            // there is reported without trying shorter names.
            if (found.Count == 0)
            {
                continue;
            }

            var rest = tokens.Skip(len).ToList();

            // A server-level registration answers everywhere, and is what a feature with no idea
            // which server it runs on registers. It takes precedence over the caller's instance.
            var global = found.FirstOrDefault(d => d.InstanceId is null);
            if (global is not null)
            {
                return (global, rest, null);
            }

            var target = instanceId;
            if (target is not null)
            {
                // Instance ids are compared case-insensitively.
                var here = found.FirstOrDefault(d => string.Equals(d.InstanceId, target, StringComparison.OrdinalIgnoreCase));
                if (here is null)
                {
                    return (
                        null,
                        rest,
                        $"'{found[0].Name}' comes from a plugin that is not loaded on {ServerName(target)}. " +
                        $"It is on {Servers(found)}.");
                }

                return (here, rest, null);
            }

            if (found.Count == 1)
            {
                // Nobody named a server, and only one has the command, so that server becomes the
                // target.
                instanceId = found[0].InstanceId;
                return (found[0], rest, null);
            }

            // Nobody said which server was meant, and refusing is better than guessing.
            return (
                null,
                rest,
                $"'{found[0].Name}' is on more than one server: {Servers(found)}. Say which, as in " +
                $"'@{ServerName(found[0].InstanceId!)} {string.Join(' ', tokens)}'.");
        }

        // Nothing matched at any length, and the caller builds the unknown-command message.
        return (null, [], null);
    }

    private string ServerName(string instanceId) =>
        _instances?.Get(instanceId)?.Definition.Name ?? instanceId;

    /// <summary>
    /// Sorted so the listed servers read the same regardless of registration order.
    /// </summary>
    private string Servers(System.Collections.Generic.IEnumerable<CommandDescriptor> found) =>
        string.Join(", ", found.Select(d => ServerName(d.InstanceId!)).Order(StringComparer.OrdinalIgnoreCase));

    /// <remarks>
    /// Deliberately crude: anything sharing a prefix or root word is a good guess.
    /// </remarks>
    private string? SuggestClosest(string attempt) =>
        _registry.All
            .Select(d => d.Name)
            .FirstOrDefault(n => n.StartsWith(attempt, StringComparison.OrdinalIgnoreCase)
                || attempt.StartsWith(n.Split(' ')[0], StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits a command line into arguments, honoring double quotes and backslash escapes.
    /// </summary>
    public static System.Collections.Generic.List<string> Tokenize(string line)
    {
        var tokens = new System.Collections.Generic.List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];

            // Only a quote or a backslash can be escaped. Any other backslash is kept, so C:\dir
            // stays as typed.
            if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\'))
            {
                current.Append(line[++i]);
                continue;
            }

            if (c == '"')
            {
                // Quotes toggle without ending a token, so a"b c"d is the single token "ab cd". An
                // unclosed quote runs to the end of the line.
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                // Runs of whitespace collapse, and empty quotes add no empty token.
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }
}

/// <summary>Delivers output to whoever ran the command, or to the console if nobody did.</summary>
/// <remarks>
/// Carries the instance the command was addressed to, so a plugin registering a command for
/// every instance it loads can tell which server it is standing on.
/// </remarks>
internal sealed class CommandContext(
    CommandSource source,
    string invoker,
    System.Collections.Generic.IReadOnlySet<string> permissions,
    string? instanceId,
    System.Collections.Generic.IReadOnlyList<string> arguments,
    Func<string, System.Threading.CancellationToken, Task>? reply,
    System.Threading.CancellationToken ct) : ICommandContext
{
    public CommandSource Source { get; } = source;
    public string Invoker { get; } = invoker;
    public System.Collections.Generic.IReadOnlySet<string> Permissions { get; } = permissions;
    public string? InstanceId { get; } = instanceId;
    public System.Collections.Generic.IReadOnlyList<string> Arguments { get; } = arguments;
    public System.Threading.CancellationToken CancellationToken { get; } = ct;

    public Task ReplyAsync(string message, System.Threading.CancellationToken cancellationToken = default) =>
        reply?.Invoke(message, cancellationToken) ?? Task.CompletedTask;
}
