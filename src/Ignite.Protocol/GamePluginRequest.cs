/*
 * Describes one plugin operation and derives the permission it needs and, for changing operations
 * only, a short change summary.
 */
namespace Ignite.Protocol;

using System.Text.Json.Serialization;

public enum GamePluginOperation { List, Browse, Install, Remove, SetEnabled, GetConfig, SaveConfig }

public sealed record GamePluginRequest(
    GamePluginOperation Operation,
    string? PluginId = null,
    string? Search = null,
    bool? Enabled = null,
    Dictionary<string, string>? Values = null) : IInstanceRequest
{
    /// <summary>
    /// Install, SetEnabled, Remove and SaveConfig alter plugins; List, Browse and GetConfig only
    /// read.
    /// </summary>
    private bool IsChange => Operation is GamePluginOperation.Install
        or GamePluginOperation.SetEnabled
        or GamePluginOperation.Remove
        or GamePluginOperation.SaveConfig;

    [JsonIgnore]
    public string Permission => IsChange
        ? "plugins.manage"
        : Operation is GamePluginOperation.GetConfig ? "instance.config.view" : "plugins.view";

    /// <summary>
    /// TrimEnd drops the trailing space left when PluginId is null, so "SaveConfig " becomes
    /// "SaveConfig".
    /// </summary>
    [JsonIgnore]
    public string? Change => IsChange ? $"{Operation} {PluginId}".TrimEnd() : null;
}
