namespace Ignite.Core.Supervision;

/// <summary>One line a supervised process wrote; <paramref name="Stream"/> is "stdout" or "stderr".</summary>
public sealed record ProcessOutputLine(string Text, string Stream, DateTimeOffset Timestamp);
