/*
 * Immutable records for plugins as the hub lists them, their detailed versions, and installed
 * plugins.
 */
namespace Ignite.Node.Plugins;

/// <summary>One plugin as the library lists it; its versions are in <see cref="HubPluginDetails"/>.</summary>
public sealed record HubPlugin(string Slug, string Name, string Summary, string Game);

public sealed record HubPluginVersion(
    string Version, string ReleaseNotes, long Size, string Sha256, string Kind, DateTimeOffset UploadedAt,
    string Download);

/// <summary>
/// Repeats the HubPlugin fields and adds the repository, an unlisted flag and the versions.
/// </summary>
public sealed record HubPluginDetails(
    string Slug, string Name, string Summary, string Game, string RepositoryUrl, bool Unlisted,
    IReadOnlyList<HubPluginVersion> Versions);

/// <summary>
/// Every field except Id and Name is nullable and may be absent.
/// </summary>
public sealed record InstalledPlugin(
    string Id, string Name, string? Version, string? HubSlug, string? HubVersion,
    string? Pending, string? PendingVersion);
