using Ignite.Bridge;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// Bridge to the game; each request carries its own timeout and cancellation token.
/// </summary>
public interface ISpaceEngineersBridge
{
    /// <summary>Whether the bridge is up.</summary>
    bool Connected { get; }

    /// <summary>
    /// Send a bridge request and await its answer.
    /// </summary>
    Task<BridgeCommandResult> AskAsync<T>(
        string type, T payload, TimeSpan timeout, CancellationToken ct = default);
}
