/*
 * Defines request records for plugin UI, faction and known-player operations, plus two plain data
 * records. The three request records implement IInstanceRequest by deriving a permission string
 * and an optional change description from their operation and fields. Both derived properties are
 * JsonIgnore'd, so they are computed from the serialized fields and never appear in the JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ignite.Protocol;

public sealed record PluginUiRequest(
    PluginUiOperation Operation = PluginUiOperation.List,
    PluginUiSource Source = PluginUiSource.Ignite,
    string? PluginId = null,
    string? Action = null,
    string? Row = null,
    Dictionary<string, string>? Values = null) : IInstanceRequest
{
    /// <summary>
    /// Only Act requires plugins.manage; every other operation needs plugins.view.
    /// </summary>
    [JsonIgnore]
    public string Permission => this.Operation == PluginUiOperation.Act
        ? "plugins.manage"
        : "plugins.view";

    /// <summary>
    /// Null for non-Act operations; for example PluginId "p1" with Action "reload" gives "p1:
    /// reload".
    /// </summary>
    [JsonIgnore]
    public string? Change => this.Operation == PluginUiOperation.Act
        ? this.PluginId + ": " + this.Action
        : null;
}

public sealed record PluginUiActionBody(
    string Action,
    string? Row = null,
    Dictionary<string, string>? Values = null);

public sealed record FactionRequest(
    FactionOperation Operation = FactionOperation.List,
    string? Action = null,
    string? FactionId = null,
    string? PlayerId = null,
    string? Tag = null,
    string? Name = null,
    string? Description = null,
    string? PrivateInfo = null) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => this.Operation == FactionOperation.Apply
        ? "factions.manage"
        : "factions.view";

    /// <summary>
    /// Any non-List operation gets a description, even though only Apply requires the manage
    /// permission. For example Action "kick", FactionId "7" and PlayerId "3" give "kick faction 7,
    /// player 3".
    /// </summary>
    [JsonIgnore]
    public string? Change => this.Operation != FactionOperation.List
        ? (this.Action == "edit"
            ? $"edit faction {this.FactionId} ({this.Edited()})"
            : this.PlayerId is null
                ? this.Action + " faction " + this.FactionId
                : $"{this.Action} faction {this.FactionId}, player {this.PlayerId}")
        : null;

    /// <summary>
    /// Only null is checked, so an empty string still counts as a change. Description and
    /// PrivateInfo are named but their contents are left out.
    /// </summary>
    private string Edited()
    {
        var changed = new List<string>();
        if (this.Tag is not null) changed.Add("tag '" + this.Tag + "'");
        if (this.Name is not null) changed.Add("name '" + this.Name + "'");
        if (this.Description is not null) changed.Add("description");
        if (this.PrivateInfo is not null) changed.Add("private notes");

        return changed.Count == 0 ? "nothing" : string.Join(", ", changed);
    }
}

public sealed record KnownPlayerRequest(
    KnownPlayerOperation Operation = KnownPlayerOperation.List,
    string? Action = null,
    string? PlayerId = null,
    string? Rank = null) : IInstanceRequest
{
    /// <summary>
    /// A non-List operation with Action "rank" needs players.promote; any other action falls
    /// through to players.ban.
    /// </summary>
    [JsonIgnore]
    public string Permission => this.Operation != KnownPlayerOperation.List
        ? (this.Action == "rank" ? "players.promote" : "players.ban")
        : "players.view";

    [JsonIgnore]
    public string? Change => this.Operation != KnownPlayerOperation.List
        ? this.Action == "rank"
            ? "rank player " + this.PlayerId + " " + this.Rank
            : this.Action + " player " + this.PlayerId
        : null;
}

public sealed record PortChoice(string Area, string Key, int Value);
