/*
 * Runs the node's console commands: listing, creating and removing game instances, starting and
 * stopping them, reading logs, sending console text, chat, kicks and bans, taking and restoring
 * world backups, running game updates, and shutting the node down. Each public method carries a
 * Command attribute with its name, usage, permission and sometimes the name of a private
 * availability method. Those methods return null when at least one instance on the node qualifies
 * and a reason sentence when none does. Most commands turn their instance argument into a
 * ManagedInstance through Resolve and fail with the same message when nothing matches. Chat and
 * player commands take their server from the context's instance id instead. Backup and restore
 * share Finished to wait on the job they start.
 */
using System.Text;
using Ignite.Commands;
using Ignite.Core;
using Ignite.Core.Backups;
using Ignite.Core.Instances;
using Ignite.Core.Updates;
using Ignite.Game;
using Ignite.Node.Agent;
using Ignite.Node.Configuration;
using Microsoft.Extensions.Hosting;
using Ignite.Security;

namespace Ignite.Node.Commands;

/// <summary>
///     The commands this node's own host provides: instance lifecycle, backend-agnostic
///     server control and logs, and the node itself. Backend- and plugin-specific commands
///     are added by the things that supply those.
/// </summary>
public sealed class CoreCommands
{
    /// <summary>
    /// These services are set once in the constructor and never reassigned. Every command reads
    /// live state through them when it runs, so listings reflect the node at that moment.
    /// </summary>
    private readonly InstanceManager _instances;
    private readonly ICommandRegistry _registry;
    private readonly IgniteNodePaths _paths;
    private readonly NodeConfig _config;
    private readonly PanelAgent _agent;
    private readonly BackupService _backups;
    private readonly GameUpdateService _gameUpdates;
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>Creates the commands over the node's services.</summary>
    public CoreCommands(InstanceManager instances, ICommandRegistry registry, IgniteNodePaths paths,
        NodeConfig config, PanelAgent agent, BackupService backups, GameUpdateService gameUpdates,
        IHostApplicationLifetime lifetime)
    {
        _instances = instances;
        _registry = registry;
        _paths = paths;
        _config = config;
        _agent = agent;
        _backups = backups;
        _gameUpdates = gameUpdates;
        _lifetime = lifetime;
    }

    // =========================================================================
    // Help and status.
    // =========================================================================

    [Command("help", Description = "List available commands, or explain one.",
        Usage = "[command]")]
    public CommandResult Help(ICommandContext ctx, string[] command)
    {
        // The trailing words are joined with single spaces, so a multi-word plugin command name
        // such as 'essentials next' can be looked up as one name. With no words, name stays null
        // and the general listing below runs instead.
        var name = command.Length > 0 ? string.Join(' ', command) : null;

        if (name is not null)
        {
            // FindAll may return several registrations of the same name, for example one per
            // server that supplies it. Only the first is described in detail; the whole set feeds
            // just the Servers line.
            var matches = _registry.FindAll(name);
            if (matches.Count == 0)
            {
                return CommandResult.Fail($"No command named '{name}'.");
            }

            var first = matches[0];
            var sb = new StringBuilder();
            // TrimEnd drops the trailing space when Usage is empty or null, so a command without
            // arguments prints as just its name.
            sb.AppendLine($"{first.Name} {first.Usage}".TrimEnd());
            if (first.Description is not null)
            {
                sb.AppendLine($"  {first.Description}");
            }
            if (first.Aliases.Count > 0)
            {
                sb.AppendLine($"  Aliases   : {string.Join(", ", first.Aliases)}");
            }
            sb.AppendLine($"  Permission: {first.Permission ?? "(none)"}");
            // Unavailable is invoked at the moment help is asked, so the reason reflects the
            // instances the node has now. A null result means the command can run, and no line is
            // printed.
            if (first.Unavailable?.Invoke() is { } why)
            {
                sb.AppendLine($"  Unavailable: {why}");
            }
            // Only instance-bound registrations get a Servers line. Node-level commands have a
            // null InstanceId and skip it.
            if (first.InstanceId is not null)
            {
                sb.AppendLine($"  Servers   : {Servers(matches)}");
            }

            sb.Append($"  Provided by: {first.Owner}");
            return CommandResult.Ok(sb.ToString());
        }

        // Keeps only commands visible from the caller's server, satisfied by the caller's
        // permissions and currently available. It then groups registrations of one name
        // case-insensitively, so a plugin command present on several servers is listed once.
        var commands = Visible(ctx.InstanceId)
            .Where(c => ctx.Permissions.Satisfies(c.Permission))
            .Where(c => c.Unavailable?.Invoke() is null)
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (commands.Count == 0)
        {
            return CommandResult.Ok("You have no permitted commands.");
        }

        // The left column is as wide as the longest 'name usage' text, so descriptions line up.
        // For example, 'stop <instance> [grace]' is 23 characters, and every shorter left column
        // is padded to 23.
        var width = commands.Max(g => (g.Key + " " + g.First().Usage).TrimEnd().Length);

        var text = new StringBuilder();
        var anyPrefixed = false;
        foreach (var group in commands)
        {
            var c = group.First();
            var left = (c.Name + " " + c.Usage).TrimEnd();

            // Brackets listing servers are added only for instance-bound commands when the caller
            // has no server selected. With an @server prefix, Visible has already narrowed the
            // list to that server, so the brackets would add nothing.
            var where = c.InstanceId is null || ctx.InstanceId is not null
                ? ""
                : $"  [{Servers(group)}]";
            // Records whether any line got brackets, so the footer explaining the @server prefix
            // is printed only when some line needs it.
            anyPrefixed |= where.Length > 0;

            text.AppendLine($"  {left.PadRight(width)}  {c.Description}{where}");
        }

        if (anyPrefixed)
        {
            text.AppendLine();
            text.AppendLine("  Commands in [brackets] come from plugins on those servers. Start the line with");
            text.Append("  @server to say which, as in '@frontier essentials next'.");
        }

        // TrimEnd removes the newline left by the last AppendLine when no footer was written.
        return CommandResult.Ok(text.ToString().TrimEnd());
    }

    /// <summary>
    /// A registration is visible when it belongs to the node, when the caller has no server
    /// selected, or when its instance id equals the selected one ignoring case. Without a prefix
    /// every server's plugin commands show; with one, only that server's and the node's.
    /// </summary>
    private IEnumerable<CommandDescriptor> Visible(string? instanceId) =>
        _registry.All.Where(c =>
            c.InstanceId is null
            || instanceId is null
            || string.Equals(c.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each registration becomes a label. That is the instance's configured name if the manager
    /// still knows the id, the raw id if it does not, and 'the node' for node-level ones. Labels
    /// are sorted case-insensitively and comma-joined, giving for example 'alpha, Frontier'.
    /// </summary>
    private string Servers(IEnumerable<CommandDescriptor> registrations) =>
        string.Join(", ", registrations
            .Select(c => c.InstanceId is { } id ? _instances.Get(id)?.Definition.Name ?? id : "the node")
            .Order(StringComparer.OrdinalIgnoreCase));

    [Command("status", Description = "Show a summary of this node and its instances.",
        Permission = "instance.view")]
    public CommandResult Status()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Node      : {_config.NodeName} ({_config.NodeId})");
        sb.AppendLine($"Panel     : {DescribePanel()}");
        // The running count uses IsLive on each instance's state, not an equality test against one
        // state value.
        sb.AppendLine(
            $"Instances : {_instances.Instances.Count} total, {_instances.Instances.Count(i => i.State.IsLive())} running");

        // With no instances the summary ends after the three header lines, without the blank line
        // and the table.
        if (_instances.Instances.Count == 0)
        {
            return CommandResult.Ok(sb.ToString().TrimEnd());
        }
        sb.AppendLine();

        // The ordinal sort is case-sensitive, so names starting with uppercase letters come before
        // those starting with lowercase ones.
        foreach (var instance in _instances.Instances.OrderBy(i => i.Definition.Name, StringComparer.Ordinal))
        {
            // LastSnapshot may be null. The row then shows '-' for simulation speed and memory and
            // 0 players rather than failing.
            var last = instance.LastSnapshot;
            sb.AppendLine(
                $"  {instance.Definition.Name,-24} {instance.State,-10} {FormatSim(last?.SimulationSpeed),-8} {last?.PlayerCount ?? 0} players  {FormatBytes(last?.MemoryBytes)}");
        }

        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// When the panel is disabled the agent is not consulted at all. Otherwise the text is the
    /// agent's state, then the tenant and plan if a tenant name is known, then any rejection reason
    /// after a dash.
    /// </summary>
    private string DescribePanel()
    {
        if (!_config.Panel.Enabled)
        {
            return "standalone (no panel)";
        }
        var mode = $"{_agent.State}";
        var tenant = _agent.TenantName is null
            ? ""
            : $" (tenant '{_agent.TenantName}', {_agent.Entitlements?.Tier} plan)";
        return mode + tenant + (_agent.RejectionReason is null ? "" : $" - {_agent.RejectionReason}");
    }

    [Command("list", Description = "List managed instances.", Aliases = ["ls"],
        Permission = "instance.view")]
    public CommandResult List()
    {
        if (_instances.Instances.Count == 0)
        {
            return CommandResult.Ok("No instances are configured. Use 'create' to add one.");
        }

        var sb = new StringBuilder();
        foreach (var instance in _instances.Instances.OrderBy(x => x.Definition.Name, StringComparer.Ordinal))
        {
            // The adapter id is padded to six characters, the same width the adapters command uses
            // for its id column.
            sb.AppendLine($"{instance.Id}  {instance.Definition.Name,-24} {instance.Definition.AdapterId,-6} {instance.State}");
        }
        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    // =========================================================================
    // Instance lifecycle.
    // =========================================================================

    [Command("create", Description =
            "Create a managed instance. Give 'fresh' instead of a path to have the node install the server.",
        Usage = "<name> <adapter> <installPath|fresh>", Permission = "instance.create",
        Availability = nameof(AlreadySetUp))]
    public async Task<CommandResult> CreateAsync(ICommandContext ctx, string name, string adapter, string installPath)
    {
        // Leading dashes are stripped before the case-insensitive comparison, so 'fresh',
        // '--fresh' and '-FRESH' all ask for a fresh install. Any other text is treated as an
        // install path.
        var freshInstall = installPath.TrimStart('-').Equals("fresh", StringComparison.OrdinalIgnoreCase);
        var backend = _instances.GetAdapter(adapter);
        if (backend is null)
        {
            return CommandResult.Fail(
                $"No adapter '{adapter}'. Available: {string.Join(", ", _instances.Adapters.Select(a => a.Id))}.");
        }

        // Names must be unique ignoring case, because replies such as 'start {name}' tell the user
        // to address the instance by its name.
        if (_instances.Instances.Any(i => string.Equals(i.Definition.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return CommandResult.Fail($"An instance named '{name}' already exists.");
        }

        // For a fresh install the path passed is null. The install paths of all existing instances
        // are passed along as well. The result supplies warnings, errors, the usable flag, the
        // final install path and the adapter settings used below.
        var prepared = await Ignite.Node.Web.InstallPreparation.PrepareAsync(backend, name,
            freshInstall ? null : installPath, freshInstall, _paths,
            _instances.Instances.Select(i => i.Definition.InstallPath), ctx.CancellationToken);

        // Warnings go out as separate replies before the outcome, so the user sees them even when
        // preparation then refuses.
        foreach (var warning in prepared.Validation.Warnings)
        {
            await ctx.ReplyAsync($"Note: {warning}");
        }
        if (!prepared.IsUsable)
        {
            // Each validation error is appended on its own indented line after the refusal text.
            return CommandResult.Fail(
                $"{prepared.Refusal}{string.Concat(prepared.Validation.Errors.Select(e => $"{Environment.NewLine}  - {e}"))}");
        }

        // Takes the first 12 hex digits of a new GUID in 'N' format, which has 32 hex digits and
        // no dashes. The same id also chooses the data folder through DataPathFor.
        var id = Guid.NewGuid().ToString("N")[..12];
        var definition = new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = backend.Id,
            InstallPath = prepared.InstallPath,
            DataPath = _paths.DataPathFor(id),
            AdapterSettings = prepared.Settings,
        };

        // Registration happens only after every check above has passed, so a failed lookup,
        // duplicate name or refused preparation returns before anything is added.
        await _instances.AddAsync(definition, autoStart: true, ctx.CancellationToken);

        // The install-location note appears only when a fresh install was asked for and the
        // adapter actually offers one.
        if (freshInstall && backend.FreshInstall is { } fresh)
        {
            await ctx.ReplyAsync($"It will be installed in {prepared.InstallPath}. {fresh.Description}");
        }

        var version = prepared.Validation.Version;
        return CommandResult.Ok(
            $"Created '{name}' ({id}) on {backend.DisplayName}" +
            $"{(version is null ? "" : " " + version)}. Start it with: start {name}");
    }

    [Command("remove", Description = "Stop and deregister an instance. Leaves its data on disk.",
        Usage = "<instance>", Permission = "instance.delete")]
    public async Task<CommandResult> RemoveAsync(ICommandContext ctx, string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // Name and data path are read before removal, so the reply can still quote them after the
        // instance is gone.
        var name = target.Definition.Name;
        var dataPath = target.Definition.DataPath;
        await _instances.RemoveAsync(target.Id, ctx.CancellationToken);

        return CommandResult.Ok($"Removed '{name}'. Its data is still at {dataPath} if you want it back.");
    }

    [Command("adapters", Description = "List available game backends and what they support.",
        Permission = "instance.view", Availability = nameof(AlreadySetUp))]
    public CommandResult Adapters()
    {
        var sb = new StringBuilder();
        foreach (var adapter in _instances.Adapters)
        {
            sb.AppendLine($"{adapter.Id,-6} {adapter.DisplayName}");
            sb.AppendLine($"       {adapter.Capabilities}");
            // The hint appears only for adapters with a FreshInstall, the same condition create
            // checks before printing its install note.
            if (adapter.FreshInstall is not null)
            {
                sb.AppendLine($"       Can install itself: create <name> {adapter.Id} fresh");
            }
        }
        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    [Command("discover", Description = "Find installed game servers on this machine.", Usage = "<adapter>",
        Permission = "instance.create", Availability = nameof(AlreadySetUp))]
    public async Task<CommandResult> DiscoverAsync(ICommandContext ctx, string adapter)
    {
        var backend = _instances.GetAdapter(adapter);
        if (backend is null)
        {
            return CommandResult.Fail($"No adapter '{adapter}'.");
        }

        // Discovery is left to the adapter. Each hit prints its path, then its source and, when
        // known, its version in brackets.
        var found = await backend.DiscoverInstallationsAsync(ctx.CancellationToken);
        if (found.Count == 0)
        {
            return CommandResult.Ok($"No {backend.DisplayName} installations found. Pass the path to 'create' directly.");
        }

        var sb = new StringBuilder();
        foreach (var installation in found)
        {
            sb.AppendLine($"{installation.Path}  [{installation.Source}{(installation.Version is null ? "" : " " + installation.Version)}]");
        }
        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    [Command("start", Description = "Start an instance.", Usage = "<instance>",
        Permission = "instance.start")]
    public async Task<CommandResult> StartAsync(ICommandContext ctx, string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // The reply is sent before the possibly slow start so the user sees progress. The final
        // message reports State as read after StartServerAsync returns.
        await ctx.ReplyAsync($"Starting '{target.Definition.Name}'...");
        await target.StartServerAsync(ctx.CancellationToken);
        return CommandResult.Ok($"'{target.Definition.Name}' is {target.State}.");
    }

    [Command("stop", Description = "Stop an instance's game server.",
        Usage = "<instance> [grace]", Permission = "instance.stop")]
    public async Task<CommandResult> StopAsync(ICommandContext ctx, string instance, TimeSpan? grace = null)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // Without a grace argument the server gets 60 seconds. Shutdown, restart, stop-all and
        // quit use the same default. The rounded seconds appear in the reply, e.g. '(up to 60s)'.
        var timeout = grace ?? TimeSpan.FromSeconds(60);
        await ctx.ReplyAsync($"Stopping '{target.Definition.Name}' (up to {timeout.TotalSeconds:0}s)...");
        await target.StopServerAsync(timeout, ctx.CancellationToken);
        return CommandResult.Ok($"'{target.Definition.Name}' is {target.State}.");
    }

    [Command("shutdown", Description =
            "Shut down an instance's host process, not just its game server.",
        Usage = "<instance> [grace]", Permission = "instance.stop", Availability = nameof(NoHostProcess))]
    public async Task<CommandResult> ShutdownAsync(ICommandContext ctx, string instance, TimeSpan? grace = null)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        var timeout = grace ?? TimeSpan.FromSeconds(60);
        await ctx.ReplyAsync($"Shutting down '{target.Definition.Name}' (up to {timeout.TotalSeconds:0}s)...");
        // Unlike stop, this calls StopAsync on the instance rather than StopServerAsync; the
        // command's description ties this call to the host process.
        await target.StopAsync(timeout, ctx.CancellationToken);
        return CommandResult.Ok($"'{target.Definition.Name}' is {target.State}.");
    }

    [Command("kill", Description =
            "Kill an instance's host process immediately, without saving.",
        Usage = "<instance>", Permission = "instance.stop", Availability = nameof(NoHostProcess))]
    public async Task<CommandResult> KillAsync(ICommandContext ctx, string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // Reuses StopAsync with a zero grace period, so no time is allowed for a save. The command
        // asks for no confirmation.
        await target.StopAsync(TimeSpan.Zero, ctx.CancellationToken);
        return CommandResult.Ok($"'{target.Definition.Name}' is {target.State}.");
    }

    [Command("restart", Description = "Restart an instance.", Usage = "<instance> [grace]",
        Permission = "instance.restart")]
    public async Task<CommandResult> RestartAsync(ICommandContext ctx, string instance, TimeSpan? grace = null)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        await ctx.ReplyAsync($"Restarting '{target.Definition.Name}'...");
        await target.RestartServerAsync(grace ?? TimeSpan.FromSeconds(60), ctx.CancellationToken);
        return CommandResult.Ok($"'{target.Definition.Name}' is {target.State}.");
    }

    // =========================================================================
    // Logs, console, clients.
    // =========================================================================

    [Command("client", Description = "Launch a game client connected to an instance.",
        Usage = "<instance>", Permission = "instance.console", Availability = nameof(NoTestClient))]
    public async Task<CommandResult> ClientAsync(ICommandContext ctx, string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // Only backend-unsupported, invalid-operation and file-not-found exceptions become
        // failures carrying their message. Any other exception propagates to the caller.
        try
        {
            var client = await target.LaunchTestClientAsync(ctx.CancellationToken);
            var sb = new StringBuilder();
            sb.AppendLine($"Launched a client (PID {client.ProcessId}) against {client.Endpoint}.");
            foreach (var note in client.Notes)
            {
                sb.AppendLine($"  - {note}");
            }
            return CommandResult.Ok(sb.ToString().TrimEnd());
        }
        catch (NotSupportedByBackendException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    [Command("logs", Description = "Show recent log lines for an instance.",
        Usage = "<instance> [count]", Permission = "instance.logs")]
    public CommandResult Logs(string instance, int count = 30)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // The count is clamped to the range 1 to 500, so 0 or a negative asks for one line and
        // 10000 asks for 500.
        var lines = target.LogTail(Math.Clamp(count, 1, 500));
        if (lines.Count == 0)
        {
            return CommandResult.Ok("No log lines have been captured yet.");
        }

        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            // Only the time of day is printed for each line; the date part of Timestamp is
            // dropped.
            sb.AppendLine($"{line.Timestamp:HH:mm:ss} [{line.Level}] {line.Message}");
        }
        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    [Command("exec", Description = "Send a console command to an instance.",
        Usage = "<instance> <command...>", Permission = "instance.console", Availability = nameof(NoConsole))]
    public async Task<CommandResult> ExecAsync(ICommandContext ctx, string instance, string[] command)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        // This is checked after resolving, so an unknown instance is reported before a missing
        // command.
        if (command.Length == 0)
        {
            return CommandResult.Fail("No command was supplied.");
        }

        try
        {
            // The words are rejoined with single spaces into one console line. Output that is
            // null, empty or only whitespace is replaced by '(no output)'.
            var output = await target.ExecuteConsoleCommandAsync(string.Join(' ', command), ctx.CancellationToken);
            return CommandResult.Ok(string.IsNullOrWhiteSpace(output) ? "(no output)" : output);
        }
        catch (NotSupportedByBackendException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    // =========================================================================
    // What the panel can do from its UI.
    // =========================================================================

    [Command("say", Description = "Say something in a server's chat, as the server.",
        Usage = "<message...>", Permission = "instance.console", Availability = nameof(NoChat))]
    public async Task<CommandResult> SayAsync(ICommandContext ctx, string[] message)
    {
        // The server comes from the context, not from an argument. Without an @server prefix the
        // command fails with an example of the prefix.
        var target = Target(ctx);
        if (target is null)
        {
            return CommandResult.Fail("Say which server, as in '@frontier say hello'.");
        }

        // Words are joined and trimmed, so an empty or all-space message is refused before the
        // backend is called.
        var text = string.Join(' ', message).Trim();
        if (text.Length == 0)
        {
            return CommandResult.Fail("Say what?");
        }

        try
        {
            await target.SendChatAsync(text, ctx.CancellationToken);
            return CommandResult.Ok($"Said on '{target.Definition.Name}': {text}");
        }
        catch (NotSupportedByBackendException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    [Command("kick", Description = "Kick a player from a server.", Usage = "<player> [reason...]",
        Permission = "players.kick", Availability = nameof(NoKick))]
    public async Task<CommandResult> KickAsync(ICommandContext ctx, string player, string[] reason)
    {
        var target = Target(ctx);
        if (target is null)
        {
            return CommandResult.Fail("Kick on which server, as in '@frontier kick Bob'.");
        }

        // FindPlayer never fails. Text matching no listed player is used as both id and name, so
        // the kick goes to the backend with whatever was typed.
        var (id, name) = FindPlayer(target, player);

        try
        {
            await target.KickPlayerAsync(id, Reason(reason), ctx.CancellationToken);
            return CommandResult.Ok($"Kicked {name} from '{target.Definition.Name}'.");
        }
        catch (NotSupportedByBackendException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    [Command("ban", Description =
            "Ban a player from a server, by name if they are on or by id if not.",
        Usage = "<player> [reason...]", Permission = "players.ban", Availability = nameof(NoBan))]
    public async Task<CommandResult> BanAsync(ICommandContext ctx, string player, string[] reason)
    {
        var target = Target(ctx);
        if (target is null)
        {
            return CommandResult.Fail("Ban on which server, as in '@frontier ban Bob'.");
        }

        var (id, name) = FindPlayer(target, player);

        try
        {
            await target.BanPlayerAsync(id, Reason(reason), ctx.CancellationToken);
            return CommandResult.Ok($"Banned {name} from '{target.Definition.Name}'.");
        }
        catch (NotSupportedByBackendException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    /// <summary>
    ///     The server a "@target" prefixed console line was sent to. Player commands carry no
    ///     Target argument, so this is the only way they learn which one.
    /// </summary>
    private Ignite.Core.Instances.ManagedInstance? Target(ICommandContext ctx) =>
        ctx.InstanceId is { } id ? _instances.Get(id) : null;

    /// <summary>
    ///     The player a server says it is on, from its last snapshot, matched by platform id
    ///     first and by name second.
    ///
    ///     An id that is not of anyone here is passed through, so a ban of a player who is offline
    ///     can be typed by hand.
    /// </summary>
    private static (string Id, string Name) FindPlayer(ManagedInstance target, string player)
    {
        // Without a snapshot the player list is empty, so every lookup falls through to the typed
        // text.
        var players = target.LastSnapshot?.Players ?? Array.Empty<PlayerInfo>();
        // Platform ids are tried across all players before any name is, so a typed value equal to
        // one player's id and another's name picks the id match. Both comparisons ignore case.
        var found = players.FirstOrDefault(p => string.Equals(p.PlatformId, player, StringComparison.OrdinalIgnoreCase))
                    ?? players.FirstOrDefault(p => string.Equals(p.Name, player, StringComparison.OrdinalIgnoreCase));

        return found is null ? (player, player) : (found.PlatformId, found.Name);
    }

    /// <summary>
    /// No reason words give null rather than an empty string.
    /// </summary>
    private static string? Reason(string[] words) => words.Length == 0 ? null : string.Join(' ', words);

    [Command("plugins", Description = "Show loaded and rejected plugins for an instance.",
        Usage = "<instance>", Permission = "plugins.view")]
    public CommandResult Plugins(string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        var sb = new StringBuilder();
        var loaded = target.Plugins.LoadedPlugins;
        var rejected = target.Plugins.RejectedPlugins;

        // The loaded section is always printed with its count, even at zero. The rejected section
        // appears only when something was rejected.
        sb.AppendLine($"Loaded ({loaded.Count}):");
        foreach (var plugin in loaded)
        {
            sb.AppendLine($"  {plugin.Id} v{plugin.Version} - {plugin.Name}");
        }

        if (rejected.Count > 0)
        {
            sb.AppendLine($"Not loaded ({rejected.Count}):");
            foreach (var rejection in rejected)
            {
                sb.AppendLine($"  {rejection.PluginId}: {rejection.Reason}");
            }
        }

        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    // =========================================================================
    // World backups.
    // =========================================================================

    [Command("backups", Description = "List an instance's world backups.", Usage = "<instance>",
        Permission = "backups.view")]
    public CommandResult Backups(string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        var list = _backups.List(target.Id);
        if (list.Count == 0)
        {
            // With no backups, a reason from the service why this instance cannot be backed up
            // takes the place of the hint to run 'backup', when there is one.
            return CommandResult.Ok(
                _backups.RefusalToBackUp(target) ?? $"No backups yet. 'backup {target.Definition.Name}' takes one.");
        }

        var sb = new StringBuilder();
        foreach (var backup in list)
        {
            // Only pre-restore and pre-update backups get a label; manual backups and other
            // reasons print nothing.
            var reason = backup.Reason switch
            {
                BackupReasons.BeforeRestore => "  (before a restore)",
                BackupReasons.BeforeUpdate => "  (before an update)",
                _ => ""
            };

            // CreatedAt is shown in local time to the minute. The world name is padded to 20
            // characters and the size is right-aligned in 10.
            sb.AppendLine(
                $"  {backup.Id}  {backup.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}  {backup.World,-20} {FormatBytes(backup.SizeBytes),10}{reason}");
            if (backup.Note is not null)
            {
                sb.AppendLine($"      {backup.Note}");
            }
        }

        // A Keep of zero or less is shown as keeping all backups.
        sb.Append($"Keeping the newest {(_backups.Keep > 0 ? _backups.Keep.ToString() : "all")}.");
        return CommandResult.Ok(sb.ToString());
    }

    [Command("backup", Description = "Back up an instance's world now. A running server saves first where it can.",
        Usage = "<instance>", Permission = "backups.create")]
    public async Task<CommandResult> BackupAsync(ICommandContext ctx, string instance)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        BackupJob job;
        try
        {
            // The job is started here and awaited through Finished. An InvalidOperationException
            // while starting is the only failure turned into a message at this point.
            job = _backups.StartBackup(target, BackupReasons.Manual);
        }
        catch (InvalidOperationException ex)
        {
            return CommandResult.Fail(ex.Message);
        }

        // When the finished job has no Result the reply is a bare 'Backed up.'. Otherwise it names
        // the backup id, file count, size and any note.
        return await Finished(ctx, target, job,
            done => done.Result is not { } result
                ? "Backed up."
                : $"Backed up '{target.Definition.Name}' as {result.Id}: " +
                  $"{result.Files} files, {FormatBytes(result.SizeBytes)}." +
                  (result.Note is null ? "" : " " + result.Note));
    }

    [Command("restore", Description =
            "Put a backup back over a stopped instance's world. The world as it is is backed up first.",
        Usage = "<instance> <backup>", Permission = "backups.restore")]
    public async Task<CommandResult> RestoreAsync(ICommandContext ctx, string instance, string backup)
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        BackupJob job;
        try
        {
            // Argument and invalid-operation exceptions from starting the restore both become
            // failures with their message.
            job = _backups.StartRestore(target, backup);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return CommandResult.Fail(ex.Message);
        }

        // A Result here is the backup of the world the restore overwrote, so its id is quoted in
        // case the user wants that world back.
        return await Finished(ctx, target, job,
            done => $"Restored '{target.Definition.Name}' from {backup}." +
                    (done.Result is null ? "" : $" The world it replaced is kept as {done.Result.Id}."));
    }

    [Command("update",
        Description =
            "Update an instance's game server: warn players, stop, back up, update, start. 'check' only asks " +
            "which build is current; 'now' skips the warning; 'force' updates even when current, as a repair; " +
            "'cancel' calls off one still warning.",
        Usage = "<instance> [check|now|force|cancel]", Permission = "instance.update")]
    public async Task<CommandResult> UpdateAsync(ICommandContext ctx, string instance, string mode = "")
    {
        var target = Resolve(instance);
        if (target is null)
        {
            return CommandResult.Fail($"No instance matching '{instance}'.");
        }

        var name = target.Definition.Name;

        try
        {
            // The mode is trimmed and lowercased before matching, so 'Check' selects the check
            // branch. An omitted mode is the empty string and starts an update.
            switch (mode.Trim().ToLowerInvariant())
            {
                case "check":
                {
                    var status = await _gameUpdates.CheckAsync(target, ctx.CancellationToken);
                    // A status without a Check means the lookup failed. Its Error is reported, or
                    // a generic text when there is none.
                    if (status.Check is not { } check)
                    {
                        return CommandResult.Fail(status.Error ?? "The check failed.");
                    }

                    // When an update is available, a null installed build prints as 'unknown' next
                    // to the latest one.
                    return CommandResult.Ok(check.UpdateAvailable
                        ? $"'{name}' has build {check.Installed ?? "unknown"}; {check.Latest} is out. " +
                          $"'update {name}' installs it."
                        : $"'{name}' is on the current build, {check.Latest}.");
                }

                case "cancel":
                    // Cancel reports whether a pending update was called off. False produces the
                    // failure text.
                    return _gameUpdates.Cancel(target.Id)
                        ? CommandResult.Ok($"Called off the update of '{name}'.")
                        : CommandResult.Fail("There is no update to call off, or it has already stopped the server.");

                case "" or "now" or "force":
                {
                    var now = mode.Equals("now", StringComparison.OrdinalIgnoreCase);
                    var force = mode.Equals("force", StringComparison.OrdinalIgnoreCase);

                    // Started, rather than awaited here: it can stop a running server and take a while.
                    _gameUpdates.StartUpdate(target, force, now);

                    // The warning period is mentioned only when the server is Running, 'now' was
                    // not given, the instance can write chat and at least one warning minute is
                    // configured. State is read after StartUpdate has been called. With warnings
                    // at 10, 5 and 1 minutes the reply quotes 10, the largest.
                    var warning = target.State == Ignite.Game.GameServerState.Running && !now &&
                                  target.Capabilities.HasFlag(GameCapabilities.ChatWrite);
                    var warned = _gameUpdates.WarnMinutes;

                    return CommandResult.Ok(warning && warned.Count > 0
                        ? $"Updating '{name}'. Players are warned for {warned.Max()} minutes before it " +
                          $"stops; 'update {name} cancel' calls it off until then. Progress is in its console."
                        : $"Updating '{name}'. Progress is in its console.");
                }

                // An unknown mode is rejected only after the instance lookup, so a bad instance
                // name is reported first.
                default:
                    return CommandResult.Fail($"'{mode}' is not one of check, now, force or cancel.");
            }
        }
        catch (InvalidOperationException ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }

    /// <summary>
    ///     Waits for a backup or restore to finish. Cancelling the wait does not cancel the work.
    /// </summary>
    private static async Task<CommandResult> Finished(ICommandContext ctx,
        Ignite.Core.Instances.ManagedInstance target, BackupJob job, Func<BackupJob, string> success)
    {
        try
        {
            // WaitAsync throws OperationCanceledException when the command's token fires. That
            // ends only this wait, so the reply directs the user to the backups listing.
            await job.Completion.WaitAsync(ctx.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            return CommandResult.Ok(
                $"Still going. 'backups {target.Definition.Name}' shows it once it has finished.");
        }

        // After completion, a non-null Error wins over any Result. Only a job without an error
        // reaches the success formatter.
        return job.Error is { } error ? CommandResult.Fail(error) : CommandResult.Ok(success(job));
    }

    [Command("commands", Description = "List every registered command, including plugin ones.",
        Permission = "instance.view")]
    public CommandResult Commands()
    {
        var sb = new StringBuilder();
        // Groups first by owner, then by name ignoring case within each owner, both sorted
        // ordinally. Unlike help, this listing filters nothing by visibility, permission or
        // availability.
        foreach (var byOwner in _registry.All.GroupBy(c => c.Owner).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.AppendLine($"[{byOwner.Key}]");
            foreach (var group in byOwner
                         .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var c = group.First();
                // Unlike help, brackets are added for every instance-bound name, whatever server
                // the caller has selected.
                var where = c.InstanceId is null ? "" : "  [" + Servers(group) + "]";
                sb.AppendLine($"  {(c.Name + " " + c.Usage).TrimEnd()}{where}");
            }
        }
        return CommandResult.Ok(sb.ToString().TrimEnd());
    }

    // =========================================================================
    // Bulk and node operations.
    // =========================================================================

    [Command("stop-all", Description = "Stop every running instance.", Permission = "instance.stop")]
    public async Task<CommandResult> StopAllAsync(ICommandContext ctx, TimeSpan? grace = null)
    {
        await _instances.StopAllAsync(grace ?? TimeSpan.FromSeconds(60), ctx.CancellationToken);
        return CommandResult.Ok("All instances stopped.");
    }

    [Command("quit", Description = "Stop all instances and shut down the node.",
        Aliases = ["exit"], Permission = "node.settings")]
    public async Task<CommandResult> QuitAsync(ICommandContext ctx)
    {
        await ctx.ReplyAsync("Stopping instances and shutting down...");
        // CancellationToken.None stops cancelling the command from cutting the stop short.
        // StopApplication runs only once StopAllAsync has returned without throwing.
        await _instances.StopAllAsync(TimeSpan.FromSeconds(60), CancellationToken.None);
        _lifetime.StopApplication();
        return CommandResult.Ok("Goodbye.");
    }

    // =========================================================================
    // Availability
    // =========================================================================

    private string? AlreadySetUp()
    {
        // Returns null, meaning available, only while the node has no instances. Once any exist,
        // create, adapters and discover are withdrawn, and the reason names the instance count and
        // backends, e.g. '2 instance(s) on ...'.
        if (_instances.Instances.Count == 0)
        {
            return null;
        }

        // Uses the adapter's display name, or the stored adapter id when no adapter with that id
        // is loaded. Duplicate names are removed ignoring case.
        var kinds = _instances.Instances
            .Select(i => _instances.GetAdapter(i.Definition.AdapterId)?.DisplayName ?? i.Definition.AdapterId)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return $"This node is already set up ({_instances.Instances.Count} instance(s) on {string.Join(", ", kinds)}). " +
               "Add another from the web UI's New button.";
    }

    /// <summary>
    /// Availability is decided for the whole node: one instance with the capability makes the
    /// command available. The command method still catches the backend-unsupported exception for
    /// other instances.
    /// </summary>
    private string? NoConsole() =>
        _instances.Instances.Any(i => i.Capabilities.HasFlag(GameCapabilities.ConsoleCommands))
            ? null
            : "No instance on this node accepts console commands.";

    /// <summary>
    /// Decided by HasServerLifecycle on each instance rather than by a capability flag. This gates
    /// shutdown and kill.
    /// </summary>
    private string? NoHostProcess() =>
        _instances.Instances.Any(i => i.HasServerLifecycle)
            ? null
            : "No instance on this node runs its game server inside a separate host process; use 'stop'.";

    private string? NoChat() =>
        NoneCan(GameCapabilities.ChatWrite, "can send chat");

    private string? NoKick() =>
        NoneCan(GameCapabilities.Kick, "can kick players");

    private string? NoBan() =>
        NoneCan(GameCapabilities.Ban, "can ban players");

    /// <summary>
    /// Shared by chat, kick and ban. The what text finishes the sentence, e.g. 'No instance on this
    /// node can kick players.'
    /// </summary>
    private string? NoneCan(GameCapabilities capability, string what) =>
        _instances.Instances.Any(i => i.Capabilities.HasFlag(capability))
            ? null
            : $"No instance on this node {what}.";

    private string? NoTestClient() =>
        _instances.Instances.Any(i => i.Capabilities.HasFlag(GameCapabilities.TestClient))
            ? null
            : "No instance on this node can launch a game client.";

    // =========================================================================
    // Helpers
    // =========================================================================

    private ManagedInstance? Resolve(string needle)
    {
        // Every command resolves its instance argument here, so all of them look instances up
        // through the manager the same way.
        return _instances.Resolve(needle);
    }

    private static string FormatSim(double? sim)
    {
        // Null prints '-'. Otherwise at most one decimal is shown, so 87.5 gives '87.5%' and 87.04
        // gives '87%'.
        return sim is not { } value ? "-" : $"{value:0.#}%";
    }

    private static string FormatBytes(long? bytes)
    {
        if (bytes is not { } value)
        {
            return "-";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double n = value;
        var u = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB. So 1536 gives '1.5KB',
        // 1048576 gives '1MB', and larger values stay in TB however big.
        while (n >= 1024 && u < units.Length - 1)
        {
            n /= 1024;
            u++;
        }

        // One optional decimal, so 1000 bytes print as '1000B' because the loop never divided.
        return $"{n:0.#}{units[u]}";
    }
}
