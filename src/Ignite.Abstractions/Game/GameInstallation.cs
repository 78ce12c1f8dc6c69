namespace Ignite.Game;

/// <summary>A discovered (or user-entered) game installation and where it came from.</summary>
public sealed record GameInstallation(string Path, string? Version, string Source);
