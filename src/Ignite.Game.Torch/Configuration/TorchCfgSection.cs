using Ignite.Game.SpaceEngineers;
using System.Xml.Linq;

namespace Ignite.Game.Torch.Configuration;

/// <summary>
/// Torch's own settings, which live in Torch.cfg next to Torch.Server.exe.
///
/// This is a second file beside SpaceEngineers-Dedicated.cfg, and a second
/// file is exactly what a <see cref="IGameConfigSection"/> is for. Torch
/// reads it at the level of the root <c>TorchConfig</c> element, so the
/// reader uses <see cref="XmlConfig.Find"/> to look each value up.
///
/// The file is not written until someone saves, so every setting falls back
/// to Torch's own default rather than to a blank that would change behaviour.
/// </summary>
internal sealed class TorchCfgSection : IGameConfigSection
{
    /// <summary>
    /// The install path is fixed at construction; only the state is read fresh each time.
    /// </summary>
    string installPath;
    Func<GameServerState> state;

    public TorchCfgSection(string installPath, Func<GameServerState> state)
    {
        this.installPath = installPath;
        this.state = state;
    }

    string ConfigPath => Path.Combine(installPath, "Torch.cfg");

    public string Id => "torch";

    public string Title => "Torch";

    public string Description =>
        "Torch's own settings, from Torch.cfg. Ignite manages the instance, autostart, crash restarts and plugins itself, so those are not here.";

    public Task<GameSettingsView> ReadAsync(CancellationToken ct = default)
    {
        // With no Torch.cfg every setting reads as its default; with a file and no root, the same
        // happens.
        XElement? root = File.Exists(ConfigPath) ? XmlConfig.Load(ConfigPath).Root : null;

        var values = Schema.ToDictionary(
            s => s.Key,
            s =>
            {
                var found = root == null ? null : XmlConfig.Find(root, s.Key)?.Value;
                // A value present in the file wins, even when it is empty; otherwise the default
                // applies, then "" where there is none.
                return found ?? s.Default ?? "";
            });

        return Task.FromResult(new GameSettingsView(
            Schema, values, XmlConfig.Unavailable(state()), ConfigPath, 0));
    }

    public Task SaveAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        // Writing is refused unless the server is stopped, crashed or faulted, because the running
        // server would write its own copy back.
        string? refusal = XmlConfig.Unavailable(state());
        if (refusal != null) throw new InvalidOperationException(refusal);

        // Every schema key has no slash, so create lets a first save add each one under
        // TorchConfig. The values are not checked against the schema here.
        XmlConfig.Write(ConfigPath, "TorchConfig", values, create: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The fallback becomes the setting's default, which the reader shows when Torch.cfg lacks the
    /// key.
    /// </summary>
    static SettingDefinition Bool(string key, string label, string description, string fallback, string group, bool advanced = false) =>
        new()
        {
            Key = key, Label = label, Kind = SettingKind.Boolean, Description = description,
            Default = fallback, Group = group, Advanced = advanced
        };

    /// <summary>
    /// Only the settings that mean something within an instance Ignite owns.
    /// <c>InstancePath</c>, <c>AutostartCountdown</c> and <c>LogLevel</c> are
    /// left out on purpose - the three torch.* settings and the server log
    /// level cover them rather than a second control for the same thing.
    /// </summary>
    static readonly IReadOnlyList<SettingDefinition> Schema =
    [
        Bool("GetTorchUpdates", "Update Torch",
            "Check for a new version of Torch on every start.", "true", "Server"),
        Bool("GetPluginUpdates", "Update plugins",
            "Check for new versions of installed plugins on every start.", "true", "Server"),
        new()
        {
            Key = "TickTimeout", Label = "Watchdog timeout",
            Kind = SettingKind.Integer, Default = "60", Minimum = 0, Group = "Server",
            Description = "Seconds the game may stop ticking before Torch's watchdog restarts it - through Ignite, under a node. 0 turns the watchdog off."
        },
        Bool("EnableAnalytics", "Usage reporting",
            "Send Torch's anonymous usage reports to torchapi.com.", "true", "Server"),

        Bool("RestartOnGameUpdate", "Restart on game update",
            "Restart the server when a game update is detected. The restart goes through Ignite.", "false", "Updates"),
        new()
        {
            Key = "GameUpdateRestartDelayMins", Label = "Game update restart delay",
            Kind = SettingKind.Integer, Default = "5", Minimum = 0, Group = "Updates",
            Description = "Minutes to wait after a game update is detected before restarting."
        },

        new()
        {
            Key = "ChatName", Label = "Chat name", Kind = SettingKind.Text, Default = "Server",
            Group = "In-game", Description = "The name messages from the server appear under in chat."
        },
        new()
        {
            Key = "ChatColor", Label = "Chat colour", Kind = SettingKind.Choice, Default = "Red",
            Group = "In-game", Description = "The colour of messages from the server.",
            Choices =
            [
                new SettingChoice("Red", "Red", null), new SettingChoice("Blue", "Blue", null),
                new SettingChoice("White", "White", null), new SettingChoice("Green", "Green", null)
            ]
        },
        Bool("EnableWhitelist", "Whitelist",
            "Only let whitelisted players join. The list itself is edited in game with !whitelist.add.",
            "false", "In-game"),
        Bool("DisconnectOnRestart", "Disconnect on restart",
            "Send players to the main menu when the server restarts, so their game does not keep rejoining it.",
            "false", "In-game"),
        Bool("LocalPlugins", "Load every plugin on disk",
            "Load every plugin in the Plugins folder, ignoring which are enabled. Turns off the Torch Plugins tab's enable and disable.",
            "false", "In-game", advanced: true),
        Bool("BypassIsReloadableFlag", "Force plugins reloadable",
            "Treat every plugin as reloadable whatever it declares.", "false", "In-game", advanced: true)
    ];
}

public static class TorchConfigSections
{
    /// <summary>
    /// The sections a Torch server contributes - Torch.cfg and the dedicated
    /// server's configuration in the Torch instance.
    /// </summary>
    public static IReadOnlyList<IGameConfigSection> For(string installPath, Func<GameServerState> state) =>
    [
        new TorchCfgSection(installPath, state),
        new DedicatedConfigSection(() => Worlds.TorchWorlds.For(installPath).InstancePath, state)
    ];
}
