namespace Ignite.Game;

/// <summary>Whether a folder holds an installation the adapter can run, and what is wrong with it.</summary>
public sealed record InstallationValidation
{
    public bool IsValid { get; init; }
    public string? Version { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Version stays null and Warnings empty. Passing no errors still gives an invalid result, just
    /// with nothing listed.
    /// </summary>
    public static InstallationValidation Invalid(params string[] errors) => new() { IsValid = false, Errors = errors };
}
