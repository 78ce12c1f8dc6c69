using Ignite.Game;

namespace Ignite.Core.Updates;

/// <summary>A game update under way (or the last one finished): its phase, builds, progress and outcome.</summary>
/// <remarks>It can be called off until the server is stopped; from then on it runs to the end.</remarks>
public sealed class GameUpdateJob
{
    /// <summary>
    /// Makes TryCancel, Commit and Finish atomic against each other, so a cancel cannot slip in
    /// after the job has committed to stopping the server.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>One of <see cref="GameUpdatePhases"/>: what the job is doing, or last did.</summary>
    public string Phase { get; internal set; } = GameUpdatePhases.Checking;

    public bool CanCancel { get; private set; } = true;
    public string? FromBuild { get; internal set; }
    public string? ToBuild { get; internal set; }

    /// <summary>When the server is stopped, while players are being warned.</summary>
    public DateTimeOffset? StopsAt { get; internal set; }

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; private set; }
    /// <summary>
    /// The job is running until Finish sets FinishedAt. Nothing clears it again.
    /// </summary>
    public bool IsRunning => FinishedAt is null;

    /// <summary>How the job ended, in a sentence.</summary>
    public string? Outcome { get; private set; }

    public string? Error { get; private set; }

    /// <summary>The backup taken before the update.</summary>
    public string? BackupId { get; internal set; }

    /// <summary>The game's own progress while it updates.</summary>
    public GameProgress? Progress { get; internal set; }

    /// <summary>Cancelled when the job is called off.</summary>
    internal CancellationToken Cancelled => _cancel.Token;

    internal bool TryCancel()
    {
        lock (_gate)
        {
            // Once committed or finished, the call is refused and returns false. The token is
            // cancelled at most once.
            if (!CanCancel || !IsRunning)
                return false;
            CanCancel = false;
            _cancel.Cancel();
            return true;
        }
    }

    /// <summary>Passes the point from which the job can no longer be called off.</summary>
    /// <exception cref="OperationCanceledException">It was called off before.</exception>
    internal void Commit(string phase)
    {
        lock (_gate)
        {
            // If TryCancel won the race, this throws, and the job unwinds before the server is
            // touched.
            _cancel.Token.ThrowIfCancellationRequested();
            CanCancel = false;
            Phase = phase;
        }
    }

    internal void Finish(string outcome, string? error = null)
    {
        lock (_gate)
        {
            // Progress and StopsAt only describe a running job, so they are cleared along with it.
            CanCancel = false;
            (Outcome, Error, Progress, StopsAt) = (outcome, error, null, null);
            FinishedAt = DateTimeOffset.UtcNow;
        }
    }
}
