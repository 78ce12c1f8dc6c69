using Microsoft.Extensions.Logging;

namespace Ignite.Game;

/// <summary>
/// A game adapter: knows how to discover, validate and run one game's server.
/// </summary>
public interface IGameAdapter
{
    /// <summary>Stable identifier of the adapter.</summary>
    string Id { get; }

    /// <summary>Human-friendly game name.</summary>
    string DisplayName { get; }

    /// <summary>What this adapter knows how to control.</summary>
    GameCapabilities Capabilities { get; }

    /// <summary>Scans for installations and returns the candidates it finds.</summary>
    Task<IReadOnlyList<GameInstallation>> DiscoverInstallationsAsync(CancellationToken ct = default);

    /// <summary>Checks that the path is a valid/supported game installation.</summary>
    Task<InstallationValidation> ValidateInstallationAsync(string installPath, CancellationToken ct = default);

    /// <summary>Creates an <see cref="IGameInstance"/> for a configured instance of the game.</summary>
    IGameInstance CreateInstance(GameInstanceDefinition definition, ILoggerFactory loggerFactory);

    /// <summary>The settings the generic settings editor should present for this game.
    /// Default: none.</summary>
    IReadOnlyList<SettingDefinition> SettingsSchema => [];

    /// <summary>The adapter-specific settings overrides for a fresh dedicated LAN server, plus a
    /// user-facing description of what they change. Default (<c>null</c>): no game-specific tweak.</summary>
    FreshInstall? FreshInstall => null;
}

/// <summary>The result of <see cref="IGameAdapter.FreshInstall"/>: what to apply on top of the base settings
/// and a user-facing description of what it changes.</summary>
public sealed record FreshInstall(string Description, IReadOnlyDictionary<string, string> Settings);
