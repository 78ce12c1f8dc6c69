namespace Ignite.Game;

/// <summary>
///     Server-plugin administration of one instance.
/// </summary>
public interface IGamePluginManager
{
    /// <summary>
    ///     The game's name for this surface ("Plugins", "Mods", ...), in
    ///     its terms.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// search is nullable, so browsing works without a search term.
    /// </summary>
    Task<IReadOnlyList<GamePluginListing>> BrowseAsync( string? search, CancellationToken ct = default );

    Task<IReadOnlyList<InstalledGamePlugin>> ListInstalledAsync( CancellationToken ct = default );

    /// <summary>
    ///     Installs one plugin.
    /// </summary>
    Task<InstalledGamePlugin> InstallAsync( string pluginId, CancellationToken ct = default );

    /// <summary>
    ///     Removes one installed plugin.
    /// </summary>
    Task RemoveAsync( string pluginId, CancellationToken ct = default );

    /// <summary>
    /// Server-wide switch kept apart from install and remove, so a plugin can stay installed but
    /// disabled.
    /// </summary>
    Task SetEnabledAsync( string pluginId, bool enabled, CancellationToken ct = default );

    /// <summary>
    ///     Typed configuration of one plugin.
    /// </summary>
    Task<GameSettingsView> GetConfigAsync( string pluginId, CancellationToken ct = default );

    /// <summary>
    /// Every value is passed as a string, as with IGameConfigSection.SaveAsync.
    /// </summary>
    Task SaveConfigAsync(
        string pluginId,
        IReadOnlyDictionary<string, string> values,
        CancellationToken ct = default );
}
