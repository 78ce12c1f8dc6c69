/*
 * Immutable game output line with time and level; Source defaults to stdout.
 */
namespace Ignite.Game;

public sealed record GameLogLine(
    DateTimeOffset Timestamp,
    GameLogLevel Level,
    string Message,
    string Source = "stdout");
