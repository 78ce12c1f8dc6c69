using Ignite.Core;
using Ignite.Core.Instances;
using Ignite.Game;

namespace Ignite.Node.Web;

/// <summary>
/// Answers the creation form's question: where a server's files are and whether they are usable,
/// before the server record exists. It is static so the endpoint stays shallow; the node has already
/// settled that the caller may add a server and that its name is free.
/// </summary>
public static class InstallPreparation
{
    /// <summary>
    /// Both paths return refusals as values instead of throwing, so the form can show the reason
    /// alongside the resolved path.
    /// </summary>
    public static async Task<PreparedInstall> PrepareAsync(
        IGameAdapter adapter, string name, string? installPath, bool freshInstall,
        IgniteNodePaths paths, IEnumerable<string> pathsInUse, CancellationToken ct)
    {
        if (freshInstall is false)
        {
            // Nothing was resolved yet, so the refusal carries an empty path.
            if (string.IsNullOrWhiteSpace(installPath))
                return PreparedInstall.Refused("", "Give the path of an existing install, or ask for a fresh one.");

            // Absolute before the adapter sees it.
            string existing = Path.GetFullPath(installPath);
            // A relative path resolves against the process's current directory.
            InstallationValidation validation = await adapter.ValidateInstallationAsync(existing, ct);

            // An adopted install comes with no out-of-the-box settings.
            return validation.IsValid
                ? new(existing, validation, new Dictionary<string, string>(), null)
                : PreparedInstall.Refused(existing, "That install is not usable.", validation);
        }

        // Under the node's own data folder, by the adapter's id and the server's name.
        string fullTarget = paths.FreshInstallPathFor(adapter.Id, name);
        FreshInstall? fresh = adapter.FreshInstall;
        if (fresh is null)
        {
            return PreparedInstall.Refused(fullTarget,
                $"{adapter.DisplayName} cannot install itself. Point it at an existing install.");
        }
        if (string.IsNullOrWhiteSpace(installPath) is false)
        {
            return PreparedInstall.Refused(fullTarget,
                $"A fresh install goes in {fullTarget}, which the node chooses; send no install path with it.");
        }
        // Both sides go through GetFullPath and compare case-insensitively, so a relative or
        // differently cased spelling of the same folder still collides.
        if (pathsInUse.Any(p => string.Equals(Path.GetFullPath(p), fullTarget, StringComparison.OrdinalIgnoreCase)))
        {
            return PreparedInstall.Refused(fullTarget,
                $"Another server already installs into {fullTarget}. Give this one a different name.");
        }
        // An existing empty folder is accepted; only one with entries is refused.
        if (Directory.Exists(fullTarget) && Directory.EnumerateFileSystemEntries(fullTarget).Any())
        {
            return PreparedInstall.Refused(fullTarget,
                $"{fullTarget} already has files in it, perhaps from a server removed earlier. Give this one a different name, move that folder away, or add it as an existing install.");
        }

        // Made here rather than waiting for the game's own install, so there is always somewhere
        // to put the files.
        Directory.CreateDirectory(fullTarget);
        // Marked valid without asking the adapter, since no game files exist yet to validate.
        return new(fullTarget, new() { IsValid = true }, fresh.Settings, null);
    }
}

/// <param name="InstallPath">
/// Where this resolved to, as the server's absolute path: the existing install the operator
/// pointed it at, or under the node's data folder where the adapter installs for itself.
/// </param>
/// <param name="Settings">What the adapter would set out of the box; empty where it adopts the directory as it arrives.</param>
/// <param name="Refusal">Why the server cannot be created, or null where it can.</param>
public sealed record PreparedInstall(
    string InstallPath,
    InstallationValidation Validation,
    IReadOnlyDictionary<string, string> Settings,
    string? Refusal = null)
{
    public bool IsUsable => Refusal is null;

    /// <summary>
    /// A refusal with no adapter validation gets an invalid one and empty settings.
    /// </summary>
    internal static PreparedInstall Refused(string installPath, string reason, InstallationValidation? validation = null) =>
        new(installPath, validation ?? InstallationValidation.Invalid(), new Dictionary<string, string>(), reason);
}
