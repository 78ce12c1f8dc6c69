namespace Ignite.Core.Supervision;

/// <summary>How to launch a supervised process, and how to ask it to stop.</summary>
public sealed record ProcessLaunchSpec
{
    public required string FileName { get; init; }
    /// <summary>
    /// Each entry is passed to the process as one argument, so spaces need no quoting.
    /// </summary>
    public required IReadOnlyList<string> Arguments { get; init; }
    /// <summary>
    /// Also where AdoptOrStartAsync keeps its pid file.
    /// </summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>Variables set on top of the node's own environment.</summary>
    public required IReadOnlyDictionary<string, string> Environment { get; init; }

    /// <summary>Whether the process gets a console input; needed for <see cref="GracefulStopCommand"/>.</summary>
    public bool RedirectStandardInput { get; init; }

    /// <summary>The console line that asks the process to shut down, or <see langword="null"/> when it has none.</summary>
    public string? GracefulStopCommand { get; init; }
}
