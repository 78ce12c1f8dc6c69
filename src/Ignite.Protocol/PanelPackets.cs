namespace Ignite.Protocol;

using System.Text.Json;

/// <summary>Command executed by a node for a panel.</summary>
public sealed record PanelCommand
{
    public required string CommandId { get; init; }
    public PanelCommandKind Kind { get; init; }
    public string? Payload { get; init; }
    public string? InstanceId { get; init; }
    public required string CommandLine { get; init; }
    public required string Invoker { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = [];
}

/// <summary>Result returned by a node.</summary>
public sealed record PanelCommandResult
{
    public required string CommandId { get; init; }
    public required string NodeId { get; init; }
    public required bool Success { get; init; }
    public string? Output { get; init; }
    public string? Payload { get; init; }
    public required DateTimeOffset CompletedAt { get; init; }
}

/// <summary>What a panel command asks for; anything the node has no handler for runs as a console command.</summary>
public enum PanelCommandKind
{
    /// <summary>
    /// Command is 0, so a command with no Kind runs as a console command. PanelJson has no enum
    /// converter, so kinds travel as numbers: add new ones at the end, never reorder.
    /// </summary>
    Command = 0,
    GetConfig,
    ApplyConfig,
    Discover,
    CreateInstance,
    Detail,
    GamePlugins,
    GetConfigSection,
    GetLogFile,
    Backup,
    GameUpdate,
    GameData,
    Governance,
    KnownPlayers
}

public static class PanelJson
{
    /// <summary>
    /// Web defaults: camelCase names, and names read without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Blank or whitespace text gives default (null for classes) instead of throwing; malformed
    /// JSON still throws JsonException.
    /// </summary>
    public static T? Read<T>(string json) => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
}
