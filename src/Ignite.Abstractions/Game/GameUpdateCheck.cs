namespace Ignite.Game;

/// <summary>
/// The outcome of asking a game for its installed and latest versions.
/// </summary>
public sealed record GameUpdateCheck(string? Installed, string Latest)
{
    /// <summary>True when <see cref="Latest"/> is a different version than <see cref="Installed"/>.</summary>
    public bool UpdateAvailable => !string.Equals(Installed, Latest, StringComparison.Ordinal);
}
