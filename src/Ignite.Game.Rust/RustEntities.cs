using System.Globalization;
using System.Text.Json;

namespace Ignite.Game.Rust;

/// <summary>
/// The entities players own on a Rust server, through Ignite's own Oxide plugin (IgniteEntities.cs,
/// shipped inside this assembly): it is put in <c>oxide/plugins</c> while the server runs with Oxide,
/// and its console commands <c>ignite.entities</c> and <c>ignite.kill</c> are run over RCON. Without
/// Oxide, or while the server is down, there is nothing to show, and the snapshot says why.
/// </summary>
internal sealed class RustEntities : IGameEntities
{
    /// <summary>The plugin's file name, which is also the name Oxide loads it by.</summary>
    private const string PluginFile = "IgniteEntities.cs";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Read once, on first use. The manifest resource must be named exactly IgniteEntities.cs, or
    /// this throws then.
    /// </summary>
    private static readonly Lazy<string> PluginSource = new(() =>
    {
        using var stream = typeof(RustEntities).Assembly.GetManifestResourceStream(PluginFile)
            ?? throw new InvalidOperationException(PluginFile + " is missing from the Rust adapter.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private readonly GameInstanceDefinition _definition;
    private readonly Func<bool> _manages;
    private readonly Func<bool> _available;
    private readonly Func<string, TimeSpan, CancellationToken, Task<string>> _rcon;

    /// <param name="manages">Whether the server runs with Oxide, so the plugin is to be there.</param>
    /// <param name="available">Whether the server is up and RCON connected.</param>
    /// <param name="rconAsync">Runs a console command over RCON and returns its answer.</param>
    public RustEntities(GameInstanceDefinition definition, Func<bool> manages, Func<bool> available,
        Func<string, TimeSpan, CancellationToken, Task<string>> rconAsync)
    {
        _definition = definition;
        _manages = manages;
        _available = available;
        _rcon = rconAsync;
    }

    public string DisplayName => "Player-owned entities";

    public IReadOnlyList<GameEntityColumn> Columns { get; } =
    [
        new("name", "Entity", "The prefab it was placed as."),
        new("kind", "Type"),
        new("owner", "Owner"),
        new("health", "Health"),
    ];

    public IReadOnlyList<GameEntityAction> Actions { get; } =
    [
        new("kill", "Destroy", true, "Removes the entity from the world, as Rust's kill does."),
    ];

    /// <summary>Whether a file in <c>oxide/plugins</c> is Ignite's own plugin, kept out of the plugin lists.</summary>
    public static bool IsOwnPlugin(string file) =>
        string.Equals(Path.GetFileName(file), PluginFile, StringComparison.OrdinalIgnoreCase);

    public async Task<GameEntitySnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        if (Unready() is { } why)
            return GameEntitySnapshot.None(why);

        var answer = await _rcon("ignite.entities", Timeout, ct).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(answer);
            // A JSON value that is not an array, such as a bare string, also falls through to the
            // message below.
            if (document.RootElement.ValueKind == JsonValueKind.Array)
                return new GameEntitySnapshot(document.RootElement.EnumerateArray().Select(Read).ToList(), DateTimeOffset.UtcNow);
        }
        catch (JsonException)
        {
            // Not the plugin's answer: it is not loaded (yet).
        }

        return GameEntitySnapshot.None(
            $"Ignite's Oxide plugin did not answer ({answer.Trim()}). Oxide loads it within a few seconds of it being put on the server; its console says why when it cannot.");
    }

    public async Task<GameEntityActionResult> ApplyAsync(string actionId, IReadOnlyList<string> entityIds, CancellationToken ct = default)
    {
        if (!string.Equals(actionId, "kill", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Rust entities have no action '{actionId}'.");

        // The ids go unquoted into the command.
        if (entityIds.FirstOrDefault(id => id.Length == 0 || !id.All(char.IsAsciiDigit)) is { } bad)
            throw new InvalidOperationException($"'{bad}' is not an entity id.");

        // Runs after the id check, so a malformed id fails even while the server is down. Only
        // non-empty ASCII digits reach the command, so no space or quote can add arguments.
        if (Unready() is { } why)
            throw new InvalidOperationException(why);

        // Comes after Unready, so an empty list still deploys the plugin and still reports a
        // stopped server.
        if (entityIds.Count == 0)
            return new GameEntityActionResult(0, "No entities were named.");

        var answer = await _rcon("ignite.kill " + string.Join(' ', entityIds), Timeout, ct).ConfigureAwait(false);
        // NumberStyles.None refuses signs and inner spaces, so any console error text fails here.
        if (!int.TryParse(answer.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var killed))
            throw new InvalidOperationException($"Ignite's Oxide plugin did not answer: {answer.Trim()}");

        // killed can be below Count, because the plugin does not count unknown, destroyed or
        // repeated ids.
        return new GameEntityActionResult(killed, $"Destroyed {killed} of {entityIds.Count} entities.");
    }

    /// <summary>
    /// Why there is nothing to ask, or null. Puts the plugin on the server first whenever Oxide is on, so
    /// that it is loaded by the time the server is up.
    /// </summary>
    private string? Unready()
    {
        if (!_manages())
            return "Entities come from Oxide: turn on Run with Oxide in Settings.";

        // Deploy runs before the availability check, so the plugin is on disk even while the
        // server is down.
        Deploy();
        return _available() ? null : "The server is not running.";
    }

    /// <summary>Writes the plugin into <c>oxide/plugins</c> unless the same file is already there.</summary>
    private void Deploy()
    {
        var folder = Path.Combine(_definition.InstallPath, "oxide", "plugins");
        var file = Path.Combine(folder, PluginFile);
        // Compares contents, so a copy from another build of this assembly is replaced and an
        // identical one is left alone.
        if (File.Exists(file) && File.ReadAllText(file) == PluginSource.Value)
            return;

        Directory.CreateDirectory(folder);
        File.WriteAllText(file, PluginSource.Value);
    }

    private static GameEntity Read(JsonElement row)
    {
        // Only JSON strings count; any other kind reads as null, and Id, Prefab and Type then fall
        // back to "".
        static string? Text(JsonElement row, string name) =>
            row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        static double? Number(JsonElement row, string name) =>
            row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

        var stats = new Dictionary<string, double>();
        if (Number(row, "Health") is { } health)
            stats["health"] = health;

        // A position needs a numeric X, and a missing Y or Z becomes 0.
        return new GameEntity(
            Text(row, "Id") ?? "",
            Text(row, "Prefab") ?? "",
            Text(row, "Type") ?? "",
            Text(row, "OwnerId"),
            Text(row, "OwnerName"),
            Number(row, "X") is { } x ? new GameEntityPosition(x, Number(row, "Y") ?? 0, Number(row, "Z") ?? 0) : null,
            stats);
    }
}
