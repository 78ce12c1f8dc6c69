/*
 * Drives a CommandDispatcher against a real CommandRegistry through the Run helper, which sends
 * each line from the console as "tester" and collects every reply in _replies. The nested classes
 * are command modules: registering one turns its [Command] methods into commands under the class's
 * group, with permission and availability rules, optionally bound to an owner and instance. The
 * tests check name, alias and case matching, argument splitting, refusals, per-instance routing
 * and unregistering.
 */
using Ignite.Commands;
using Ignite.Core.Commands;
using Ignite.Core.Events;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Core.Tests;

public class CommandDispatcherTests
{
    /// <summary>
    /// An empty permission set, so any command with a Permission is refused unless a test passes
    /// its own set.
    /// </summary>
    private static readonly IReadOnlySet<string> Nobody = new HashSet<string>();

    private readonly CommandRegistry _registry = new();
    private readonly CommandDispatcher _dispatcher;
    private readonly List<string> _replies = [];

    public CommandDispatcherTests() =>
        _dispatcher = new CommandDispatcher(_registry, new EventBus(NullLogger<EventBus>.Instance), NullLogger<CommandDispatcher>.Instance, instances: null);

    [Fact]
    public async Task A_module_command_runs_by_name_or_alias_and_replies()
    {
        // Four, one per [Command] method in ZoneCommands, counting the void Look that no test
        // runs.
        Assert.Equal(4, _registry.RegisterModule(new ZoneCommands(), "core"));

        CommandResult byName = await Run("zone greet Steve");
        // Upper case still matches the group and the alias, and the quoted name arrives as the
        // single argument Ann Lee.
        CommandResult byAlias = await Run("ZONE HI \"Ann Lee\"");

        Assert.Equal(new CommandResult(true, "greeted"), byName);
        Assert.True(byAlias.Success);
        Assert.Equal(["Hello, Steve.", "Hello, Ann Lee."], _replies);
    }

    [Fact]
    public async Task Permission_unknown_names_and_availability_are_refused()
    {
        var zone = new ZoneCommands { Closed = "The zone is closed." };
        _registry.RegisterModule(zone, "core");

        CommandResult denied = await Run("zone wipe");
        // Holding just the named permission is enough, and the string Wipe returns becomes the
        // message.
        CommandResult allowed = await Run("zone wipe", new HashSet<string> { "instance.delete" });
        CommandResult unknown = await Run("zon");
        // WhyClosed returns the non-null Closed text, which becomes the refusal reason; once it
        // returns null the command runs.
        CommandResult closed = await Run("zone enter");
        zone.Closed = null;
        CommandResult open = await Run("zone enter");

        Assert.Contains("requires instance.delete", denied.Message);
        Assert.Equal("wiped", allowed.Message);
        Assert.StartsWith("Unknown command 'zon'. Did you mean 'zone ", unknown.Message);
        Assert.Contains("The zone is closed.", closed.Message);
        Assert.Equal(new CommandResult(true, "entered"), open);
    }

    [Fact]
    public async Task Commands_bound_to_instances_answer_per_instance_until_unregistered()
    {
        _registry.RegisterModule(new WhereCommands(), "warden", "alpha");
        _registry.RegisterModule(new WhereCommands(), "warden", "beta");

        CommandResult onBeta = await Run("where", instanceId: "beta");
        // The command is bound to both alpha and beta and no instance is named, so the dispatcher
        // refuses rather than choosing one.
        CommandResult unaddressed = await Run("where");
        Assert.Equal(1, _registry.UnregisterOwner("warden", "alpha"));
        // Only beta's binding is left, so an unaddressed call now resolves to it.
        CommandResult afterwards = await Run("where");

        Assert.Equal("on beta", onBeta.Message);
        Assert.Contains("more than one server", unaddressed.Message);
        Assert.Equal("on beta", afterwards.Message);
        // FindAll matches the name regardless of case and sees only the remaining binding.
        Assert.Single(_registry.FindAll("WHERE"));
    }

    [Fact]
    public void An_availability_naming_no_method_is_refused_at_registration() =>
        Assert.Throws<InvalidOperationException>(() => _registry.RegisterModule(new BrokenCommands(), "core"));

    private Task<CommandResult> Run(string line, IReadOnlySet<string>? permissions = null, string? instanceId = null) =>
        _dispatcher.ExecuteAsync(line, CommandSource.Console, "tester", permissions ?? Nobody, instanceId, (message, _) =>
        {
            _replies.Add(message);
            return Task.CompletedTask;
        });

    [CommandGroup("zone")]
    private sealed class ZoneCommands
    {
        public string? Closed { get; set; }

        [Command("greet", Aliases = ["hi"])]
        public async Task<CommandResult> GreetAsync(ICommandContext ctx, string name)
        {
            await ctx.ReplyAsync($"Hello, {name}.");
            return CommandResult.Ok("greeted");
        }

        [Command("wipe", Permission = "instance.delete")]
        public string Wipe() => "wiped";

        /// <summary>
        /// Availability names a method on the module: null means available, and any text is the
        /// reason it is not.
        /// </summary>
        [Command("enter", Availability = nameof(WhyClosed))]
        public string Enter() => "entered";

        [Command("look")]
        public void Look() { }

        private string? WhyClosed() => Closed;
    }

    private sealed class WhereCommands
    {
        [Command("where")]
        public string Where(ICommandContext ctx) => $"on {ctx.InstanceId}";
    }

    private sealed class BrokenCommands
    {
        [Command("go", Availability = "Nowhere")]
        public void Go() { }
    }
}
