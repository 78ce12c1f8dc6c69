/*
 * Holds the settings for one configured game instance as immutable data. Its restart policy's
 * DelayFor turns an attempt number into an exponential backoff delay.
 */
namespace Ignite.Game;

public sealed record GameInstanceDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string AdapterId { get; init; }
    public required string InstallPath { get; init; }
    public required string DataPath { get; init; }
    public IReadOnlyList<string> ExtraArguments { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string,string>();
    public IReadOnlyDictionary<string, string> AdapterSettings { get; init; } = new Dictionary<string,string>();
    public RestartPolicy RestartPolicy { get; init; } = RestartPolicy.Default;
    public bool AutoStart { get; init; } = false;
    public IReadOnlyList<string> EnabledPlugins { get; init; } = Array.Empty<string>();
}

public sealed record RestartPolicy(
    bool Enabled = true,
    int MaxAttempts = 5,
    TimeSpan InitialDelay = default,
    double BackoffMultiplier = 2.0,
    TimeSpan MaxDelay = default,
    TimeSpan ResetAfter = default)
{
    public static RestartPolicy Default { get; } = new(
        Enabled: true,
        MaxAttempts: 5,
        InitialDelay: TimeSpan.FromSeconds(5),
        BackoffMultiplier: 2.0,
        MaxDelay: TimeSpan.FromMinutes(5),
        ResetAfter: TimeSpan.FromMinutes(10));

    public static RestartPolicy Never { get; } = new(Enabled: false);

    public TimeSpan DelayFor(int attempt)
    {
        // A zero TimeSpan counts as unset here, so a zero initial or max delay falls back to 5
        // seconds or 5 minutes.
        var initial = InitialDelay == default ? TimeSpan.FromSeconds(5) : InitialDelay;
        var max     = MaxDelay    == default ? TimeSpan.FromMinutes(5) : MaxDelay;
        // Attempts 1 and below get the initial delay. With Default, attempt 3 gives 5s × 2² = 20s.
        if (attempt <= 1) return initial;
        var scaled  = initial.Ticks * Math.Pow(BackoffMultiplier, attempt - 1);
        // Overflow or reaching the cap clamps to the max delay. With Default, attempt 8 gives
        // 640s, so it returns 5 minutes.
        if (double.IsInfinity(scaled) || scaled >= max.Ticks) return max;
        return TimeSpan.FromTicks((long)scaled);
    }
}
