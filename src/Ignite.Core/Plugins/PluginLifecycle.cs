/*
 * Immutable records hold plugin loading results: rejections with reasons, a plan pairing ordered
 * discovered plugins with rejections, and loaded instances.
 */
using Ignite.Plugins;

namespace Ignite.Core.Plugins;

public sealed record PluginRejection(string PluginId, string Reason);

public sealed record PluginPlan(IReadOnlyList<DiscoveredPlugin> Ordered, IReadOnlyList<PluginRejection> Rejected);

public sealed record LoadedPlugin(PluginManifest Manifest, IgnitePlugin Instance, object? LoadContext, string Directory);
