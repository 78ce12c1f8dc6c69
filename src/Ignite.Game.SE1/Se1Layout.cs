namespace Ignite.Game.SE1;

/// The folder a dedicated server is installed into, as far as that can be told from the outside.
///
/// A full install holds DedicatedServer64, with the game's binaries, and Content side by side.
/// Inspect only reports what it finds; deciding what to do about it is left to the caller.
public sealed record Se1Layout
{
    /// The host executable looked for in the root folder.
    public const string HostExe = "Ignite.SE1Host.exe";

    public required string Root { get; init; }

    /// The folder that holds the game itself: DedicatedServer64 in a full install.
    public string? GameBinaries { get; init; }

    /// The root holds Content beside DedicatedServer64.
    public bool HasContent { get; init; }

    /// <summary>
    /// A missing host adds no blocker or warning in Inspect.
    /// </summary>
    public bool HasHost { get; init; }

    public bool HasTorch { get; init; }

    public IReadOnlyList<string> Blockers { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Both halves are needed: binaries without a Content folder beside them still count as no
    /// game.
    /// </summary>
    public bool HasGame => GameBinaries is not null && HasContent;

    /// Looks at what is there, without deciding what to do about it.
    public static Se1Layout Inspect(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            // A blank or missing root returns only this blocker, with every flag false and
            // GameBinaries null.
            return new Se1Layout { Root = root, Blockers = [$"No folder at {root}."] };
        }

        string game = Path.Combine(root, "DedicatedServer64");
        // Both DLLs must be present; either one alone counts as no install.
        bool hasGame = File.Exists(Path.Combine(game, "Sandbox.Game.dll"))
                    && File.Exists(Path.Combine(game, "VRage.Library.dll"));
        bool hasContent = Directory.Exists(Path.Combine(root, "Content"));

        var blockers = new List<string>();
        var warnings = new List<string>();

        if (!hasGame)
        {
            // The server executable here without the DLL layout means the root is
            // DedicatedServer64 itself, so the message points one level up.
            blockers.Add(File.Exists(Path.Combine(root, "SpaceEngineersDedicated.exe"))
                ? $"{root} is the DedicatedServer64 folder itself. Point the server at the folder above it, which holds both DedicatedServer64 and Content."
                : $"No Space Engineers dedicated server in {root}: DedicatedServer64 with Sandbox.Game.dll is missing.");
        }
        else if (!hasContent)
        {
            // This is only reached when the binaries exist, so the game and Content checks add at
            // most one blocker between them.
            blockers.Add($"The dedicated server in {root} has no Content folder beside DedicatedServer64. The game reads it from there; a copy of only the binaries cannot run.");
        }

        // A Torch folder is not an error, but running both at once on one Instance folder is,
        // and that is worth saying before the first start rather than in its middle.
        bool hasTorch = File.Exists(Path.Combine(root, "Torch.Server.exe"));
        if (hasTorch)
        {
            warnings.Add("Torch is installed in this folder too. The Ignite host uses the same game and the same Instance folder, so never run both at once.");
        }

        return new Se1Layout
        {
            Root = root,
            GameBinaries = hasGame ? game : null,
            HasContent = hasContent,
            HasHost = File.Exists(Path.Combine(root, HostExe)),
            HasTorch = hasTorch,
            Blockers = blockers,
            Warnings = warnings,
        };
    }
}
