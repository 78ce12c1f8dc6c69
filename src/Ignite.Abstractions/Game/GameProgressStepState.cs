namespace Ignite.Game;

/// <summary>
///     What a progress step is doing right now.
/// </summary>
public enum GameProgressStepState
{
    /// <summary>
    /// Zero-valued, so a default step state reads as Pending.
    /// </summary>
    Pending,
    Current,
    Done
}
