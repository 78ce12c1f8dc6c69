namespace Ignite.Core.Supervision;

/// <summary>
/// How a supervised process ended. <paramref name="WasRequested"/> is true when the supervisor was
/// stopping it; <paramref name="ExitCode"/> is -1 when it cannot be known (an adopted process on Linux).
/// </summary>
public sealed record ProcessExitInfo(int ExitCode, bool WasRequested);
