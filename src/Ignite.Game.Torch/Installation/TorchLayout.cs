namespace Ignite.Game.Torch.Installation;

/// <summary>
/// What an install directory holds, in the terms Torch lives in, and what it
/// still lacks.
/// </summary>
public sealed record TorchLayout
{
    private const string BridgeJsonDependency = "System.Text.Json.dll";

    /// <summary>Files whose presence marks a directory as holding the dedicated server's binaries.</summary>
    private static readonly string[] Markers = ["VRage.Library.dll", "steamclient64.dll"];

    /// <summary>The install directory that was looked at.</summary>
    public required string Root { get; init; }

    /// <summary>Torch proper - its own executable, and so the wrapper that runs the server.</summary>
    public bool HasTorchExe { get; init; }

    /// <summary>Where the wrapped server's binaries are known to be, or <c>null</c> where they are not.</summary>
    public string? GameBinaries { get; init; }

    /// <summary>Where a complete server was found that Torch will not look at, or <c>null</c>.</summary>
    public string? StrandedGame { get; init; }

    /// <summary>Whether there is a <c>Content</c> directory with anything in it.</summary>
    public bool HasContent { get; init; }

    /// <summary>Whether the Ignite bridge plugin is installed, without which Ignite can only watch from outside the server.</summary>
    public bool HasBridgePlugin { get; init; }

    /// <summary>Things that have to be fixed before Torch will start.</summary>
    public IReadOnlyList<string> Blockers { get; init; } = [];

    /// <summary>Things that will start, but wrongly.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Whether <see cref="TorchInstaller.InstallGameAsync"/> is the right answer: Torch is present, there is no server here nor one stranded elsewhere, and no misplaced directory stands in the way.</summary>
    public bool CanInstallGame { get; init; }

    /// <summary>Whether there is a game to run at all.</summary>
    public bool HasGame => GameBinaries is not null;

    /// <summary>Reads what an install directory holds, without starting anything.</summary>
    /// <param name="root">The directory that would be handed to Torch's <c>-path</c>.</param>
    public static TorchLayout Inspect(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            // Root is required, so a blank path still yields a layout with Root set to "" and a
            // single blocker.
            return new TorchLayout { Root = "", Blockers = ["No install path is set."] };
        }

        if (!Directory.Exists(root))
        {
            return new TorchLayout { Root = root, Blockers = [$"There is no directory at {root}."] };
        }

        var blockers = new List<string>();
        var warnings = new List<string>();

        var torchExe = File.Exists(Path.Combine(root, "Torch.Server.exe"));

        // A missing Torch.Server.exe does not stop the inspection, so the other findings are still
        // reported. It does rule out CanInstallGame and the "no binaries yet" blocker.
        if (!torchExe)
        {
            blockers.Add($"No Torch.Server.exe in {root}. This wants the directory Torch itself was extracted into, not the Space Engineers dedicated server.");
        }

        // The server's binaries are looked for in DedicatedServer64 beside
        // Torch, which may be a junction onto game/DedicatedServer64.
        var junction = Path.Combine(root, "DedicatedServer64");
        var holder = Path.Combine(root, "game", "DedicatedServer64");

        // A plain directory where the junction belongs, while the holder
        // exists without a server in it.
        var relocated = Directory.Exists(holder) && !Holds(holder) && Directory.Exists(junction) && !IsLink(junction);

        if (relocated)
        {
            blockers.Add($"Torch wants {junction} to be a junction onto {holder}, but there is a real directory there, so it leaves it alone and then loads nothing from the empty target. Move {junction} aside and start again - Torch creates the junction when the path is free.");
        }

        // A relocated layout yields no binaries even when the plain DedicatedServer64 holds a full
        // server, because Torch loads from the empty holder. Otherwise the directory beside Torch
        // wins over game/DedicatedServer64 when both hold one.
        var binaries = relocated
            ? null
            : Holds(junction)
                ? junction
                : Holds(holder)
                    ? holder
                    : null;

        // A server steamcmd put into its own library rather than the install.
        var strandedGame = Stranded(root).FirstOrDefault(found => !SamePath(found, binaries));

        // Only the first stranded server that is not the one in use counts. SamePath compares the
        // paths as text, so a junction is not resolved to its target. With no binaries, SamePath
        // is false for every candidate, so any stranded server is reported.
        if (strandedGame is not null && binaries is null)
        {
            blockers.Add($"A complete dedicated server is sitting at {strandedGame}, where Torch does not look. steamcmd refuses force_install_dir when the target contains steamcmd itself, so Torch's own update downloaded the game into steamcmd's library instead of the install directory. Move it to {junction} rather than fetching it a second time.");
        }
        else if (strandedGame is not null)
        {
            warnings.Add($"There is a second dedicated server at {strandedGame} that Torch does not use. Torch's update check writes there, which means it has been doing nothing for this server.");
        }

        // This excludes the stranded and relocated cases so that each layout gets one blocker
        // explaining why there is no server. It is the same condition as CanInstallGame.
        if (binaries is null && strandedGame is null && torchExe && !relocated)
        {
            blockers.Add("No dedicated server binaries here yet. Ignite fetches them on start unless \"Install the dedicated server\" is turned off - turn it back on, or place the game here yourself. (Torch's own fetch is no use: current steamcmd versions put that download in the wrong directory.)");
        }

        var content = Path.Combine(root, "Content");
        var hasContent = Directory.Exists(content) && Directory.EnumerateFileSystemEntries(content).Any();

        // An empty Content directory counts as missing.
        if (binaries is not null && !hasContent)
        {
            blockers.Add($"No game content in {content}. The dedicated server resolves content as DedicatedServer64\\..\\Content, so it belongs beside the binaries directory and not inside it.");
        }

        // The bridge relies on the game's own copy of System.Text.Json.
        if (binaries is not null && !File.Exists(Path.Combine(binaries, BridgeJsonDependency)))
        {
            warnings.Add($"{binaries} has no System.Text.Json.dll. The bridge plugin expects the game to supply it rather than carrying its own copy, so the plugin will not load against these binaries - they predate the game update that added it. Update the dedicated server.");
        }

        var bridge = File.Exists(Path.Combine(root, "Plugins", "IgniteBridge", "Ignite.TorchBridge.dll"));

        if (!bridge)
        {
            warnings.Add($"The Ignite bridge plugin is not installed yet, so until it is this server can be started and stopped but little else: no players, no chat, no commands. Ignite installs the one it ships with on the next start.");
        }

        // Blockers and Warnings are the lists built above, handed over as they are.
        return new TorchLayout
        {
            Root = root,
            HasTorchExe = torchExe,
            GameBinaries = binaries,
            StrandedGame = strandedGame,
            HasContent = hasContent,
            HasBridgePlugin = bridge,
            Blockers = blockers,
            Warnings = warnings,
            CanInstallGame = torchExe && binaries is null && strandedGame is null && !relocated,
        };
    }

    /// <summary>Whether <paramref name="directory"/> holds the dedicated server's binaries.</summary>
    private static bool Holds(string directory)
    {
        // Both markers must be present. A directory with only one of them is treated as holding no
        // server.
        return Directory.Exists(directory) && Markers.All(marker => File.Exists(Path.Combine(directory, marker)));
    }

    /// <summary>
    /// Every complete dedicated server that steamcmd installed into its own
    /// library inside the install directory, rather than into the install
    /// directory itself.
    /// </summary>
    private static IEnumerable<string> Stranded(string root)
    {
        // The order sets which server FirstOrDefault reports when both steamcmd libraries hold
        // one: root/steamcmd comes before root/steam/steamcmd.
        string[] layers = [Path.Combine(root, "steamcmd"), Path.Combine(root, "steam", "steamcmd")];
        foreach (var layer in layers)
        {
            var candidate = Path.Combine(layer, "steamapps", "common", "SpaceEngineersDedicatedServer", "DedicatedServer64");

            if (Holds(candidate))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="directory"/> is a reparse point - a junction
    /// or a link - rather than a plain directory.
    /// </summary>
    private static bool IsLink(string directory)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            // Either test marks a link. A directory whose attributes cannot be read counts as
            // plain, so it can still make the layout look relocated.
            return info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are absorbed here; anything else propagates out of
            // Inspect.
            return false;
        }
    }

    /// <summary>Whether two directories are the same one: both are made full and lose any trailing separator first.</summary>
    private static bool SamePath(string left, string? right)
    {
        // Case is ignored, so paths that differ only in letter case count as the same directory.
        return right is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
    }
}
