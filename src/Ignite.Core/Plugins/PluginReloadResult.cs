namespace Ignite.Core.Plugins;

/// <summary>
/// Outcome of a plugin reload.
/// </summary>
/// <param name="Unloaded">
/// Plugin ids that were unloaded during the reload.
/// </param>
/// <param name="Loaded">
/// Manifests of the plugins now loaded.
/// </param>
/// <param name="Rejected">
/// Plugin candidates that were skipped during this reload, each with a structured reason.
/// </param>
public sealed record PluginReloadResult(
    IReadOnlyList<string> Unloaded,
    IReadOnlyList<Ignite.Plugins.PluginManifest> Loaded,
    IReadOnlyList<PluginRejection> Rejected);
