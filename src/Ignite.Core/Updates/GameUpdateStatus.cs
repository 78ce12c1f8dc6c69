using Ignite.Game;

namespace Ignite.Core.Updates;

/// <summary>What the last check of a server's game build found.</summary>
/// <param name="Check">The installed and latest builds, or <see langword="null"/> when the check failed.</param>
/// <param name="Error">Why the check failed, or <see langword="null"/>.</param>
public sealed record GameUpdateStatus(GameUpdateCheck? Check, DateTimeOffset? CheckedAt, string? Error);
