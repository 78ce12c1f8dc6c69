namespace Ignite.Game;

/// <summary>A plugin published on the catalogue.</summary>
public sealed record GamePluginListing(string Id, string Name, string Author, string Description, string LatestVersion, long? Downloads = null, string? InfoUrl = null);

/// <summary>A plugin installed in the loaded world.</summary>
public sealed record InstalledGamePlugin(string Id,
  string Name,
  string Version,
  bool Enabled,
  bool? Loaded,
  bool Managed = true,
  string? Note = null);
