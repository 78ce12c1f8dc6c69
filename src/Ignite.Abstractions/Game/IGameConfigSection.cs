namespace Ignite.Game;

/// <summary>
///     A settings area outside the main server config - for example
///     plugin configs.
/// </summary>
public interface IGameConfigSection
{
    string Id { get; }
    string Title { get; }
    string? Description { get; }

    Task<GameSettingsView> ReadAsync( CancellationToken ct = default );

    /// <summary>
    /// Every value is passed as a string, so the section must parse numbers and booleans itself.
    /// </summary>
    Task SaveAsync( IReadOnlyDictionary<string, string> values, CancellationToken ct = default );
}
