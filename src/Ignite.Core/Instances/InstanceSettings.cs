namespace Ignite.Core.Instances;

/// <summary>How much of an instance's live state is kept.</summary>
public sealed record InstanceRetention(
    int LogLines = 5000,
    int MetricSamples = 60 * 24 * 2,
    int ChatMessages = 1000)
{
    /// <summary>
    /// One shared default. The record is immutable, so every user sees the same limits.
    /// </summary>
    public static InstanceRetention Default { get; } = new();
}

/// <summary>Raised when a launch is refused because two instances would bind the same port.</summary>
public sealed class PortConflictException(string message, IReadOnlyList<int> ports, string heldBy)
    : InvalidOperationException(message)
{
    /// <summary>Every port that would be taken at once.</summary>
    public IReadOnlyList<int> Ports { get; } = ports;

    /// <summary>What is already bound.</summary>
    public string HeldBy { get; } = heldBy;
}

/// <summary>Raised when launch settings are refused, with every problem found.</summary>
public sealed class SettingsValidationException(IReadOnlyList<string> errors) : Exception(errors.First())
{
    /// <summary>
    /// The list must hold at least one entry; the first becomes the exception message.
    /// </summary>
    public IReadOnlyList<string> Errors { get; } = errors;
}
