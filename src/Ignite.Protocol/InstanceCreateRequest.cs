/*
 * Carries the name, adapter and optional install location for a new instance.
 */
namespace Ignite.Protocol;

public sealed record InstanceCreateRequest(
    string Name,
    string AdapterId,
    string? InstallPath = null,
    bool FreshInstall = false);
