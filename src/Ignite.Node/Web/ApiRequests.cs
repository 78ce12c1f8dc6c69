/*
 * Immutable records holding the fields of incoming requests: commands, chat, login, password
 * change, instance creation, plugin toggling and path validation, with optional members defaulting
 * to null or false.
 */
namespace Ignite.Node.Web;

public sealed record CommandRequest(string Command, string? InstanceId = null);
public sealed record ReasonRequest(string Reason);
public sealed record ChatRequest(string Message);

public sealed record LoginRequest(string Name, string Password);
public sealed record ChangePasswordRequest(string Current, string New);

public sealed record CreateInstanceRequest(string Name, string AdapterId, string? InstallPath = null,
    bool FreshInstall = false);

public sealed record GamePluginEnabledRequest(bool Enabled);

public sealed record ValidateRequest(string Path);
