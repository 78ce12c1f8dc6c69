namespace Ignite.Game;

/// <summary>
///     Update checks and application for one instance.
/// </summary>
public interface IGameUpdates
{
    /// <summary>
    ///     The build currently installed, or <c>null</c> when it is not known.
    /// </summary>
    string? InstalledBuild { get; }

    /// <summary>
    /// Checking and applying are separate calls, so a check can be shown before the update runs.
    /// </summary>
    Task<GameUpdateCheck> CheckAsync( CancellationToken ct = default );

    /// <summary>
    ///     Runs the update. <paramref name="progress" /> and
    ///     <paramref name="say" /> carry the update's progress and output.
    /// </summary>
    Task UpdateAsync(
        Action<GameProgress> progress,
        Action<string> say,
        CancellationToken ct = default );
}
