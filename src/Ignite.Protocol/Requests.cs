/*
 * Defines operation enums and request records for instance actions. Each record derives two
 * JSON-ignored properties from its own fields. Permission is the permission string the chosen
 * operation requires. Change is a readable summary of the modification, and it is null for
 * listing, status and inspecting operations. With no arguments, each record defaults to its
 * read-only operation.
 */
using System.Text.Json.Serialization;

namespace Ignite.Protocol;

public enum KnownPlayerOperation { List, Apply }

public enum CloneOperation { Status, Start }

/// <summary>
/// Status needs only instance.view, while Start needs instance.create and gets a description; for
/// example, Name "Copy" with IncludeWorld false gives "clone as Copy, without the world".
/// </summary>
public sealed record CloneRequest(
    CloneOperation Operation = CloneOperation.Status,
    string? Name = null,
    bool IncludeWorld = true,
    List<PortChoice>? Ports = null) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => Operation == CloneOperation.Start ? "instance.create" : "instance.view";

    [JsonIgnore]
    public string? Change => Operation == CloneOperation.Start
        ? $"clone as {Name}{(IncludeWorld ? string.Empty : ", without the world")}"
        : null;
}

public enum ModOperation { List, Browse, Apply }

public sealed record ModRequest(
    ModOperation Operation = ModOperation.List,
    string? Search = null,
    string? Sort = null,
    int? Page = null,
    string? Action = null,
    List<string>? Ids = null,
    int? Position = null) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => Operation == ModOperation.Apply ? "plugins.manage" : "plugins.view";

    /// <summary>
    /// When Position is set, the text reads like "move mod a, b to 2", and otherwise like "move
    /// mod(s) a, b". Null Ids are joined as an empty list, so the text still builds.
    /// </summary>
    [JsonIgnore]
    public string? Change => Operation == ModOperation.Apply
        ? Position is { } position ? $"{Action} mod {string.Join(", ", Ids ?? [])} to {position}" : $"{Action} mod(s) {string.Join(", ", Ids ?? [])}"
        : null;
}

public enum ProfileOperation { List, Save, Apply, Delete }

public sealed record ProfileRequest(
    ProfileOperation Operation = ProfileOperation.List,
    string? Profile = null,
    string? Name = null,
    string? Description = null,
    List<PortChoice>? Ports = null) : IInstanceRequest
{
    /// <summary>
    /// Every operation except List, Delete included, requires instance.config.edit.
    /// </summary>
    [JsonIgnore]
    public string Permission => Operation == ProfileOperation.List ? "instance.config.view" : "instance.config.edit";

    [JsonIgnore]
    public string? Change => Operation switch
    {
        ProfileOperation.Save => $"save as the profile {Name}",
        ProfileOperation.Apply => $"apply the profile {Profile}",
        ProfileOperation.Delete => $"delete the profile {Profile}",
        _ => null
    };
}

public enum FactionOperation { List, Apply }

public enum BackupOperation { List, Backup, Restore, Delete }

public sealed record BackupRequest(BackupOperation Operation = BackupOperation.List, string? BackupId = null) : IInstanceRequest
{
    /// <summary>
    /// The fallback arm covers both Backup and Delete, so deleting a backup requires backups.create
    /// rather than a permission of its own.
    /// </summary>
    [JsonIgnore]
    public string Permission => Operation switch
    {
        BackupOperation.List => "backups.view",
        BackupOperation.Restore => "backups.restore",
        _ => "backups.create"
    };

    [JsonIgnore]
    public string? Change => Operation switch
    {
        BackupOperation.Backup => "back up the world",
        BackupOperation.Restore => $"restore the backup {BackupId}",
        BackupOperation.Delete => $"delete the backup {BackupId}",
        _ => null
    };
}

public enum GameUpdateOperation { Info, Check, Update, Cancel }

public sealed record GameUpdateRequest(GameUpdateOperation Operation = GameUpdateOperation.Info, bool Force = false, bool Now = false) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => Operation == GameUpdateOperation.Info ? "instance.view" : "instance.update";

    /// <summary>
    /// Check requires instance.update but yields no Change, the same as Info. Force and Now are
    /// appended in that order, so setting both gives "update the game, forced, now".
    /// </summary>
    [JsonIgnore]
    public string? Change => Operation switch
    {
        GameUpdateOperation.Update => $"update the game{(Force ? ", forced" : string.Empty)}{(Now ? ", now" : string.Empty)}",
        GameUpdateOperation.Cancel => "cancel the game update",
        _ => null
    };
}

public enum EntityOperation { Summary, Apply }

public sealed record EntityRequest(
    EntityOperation Operation = EntityOperation.Summary,
    string? Search = null,
    string? Owner = null,
    string? Kind = null,
    string? Stat = null,
    double? Min = null,
    double? Max = null,
    string? Sort = null,
    bool Descending = false,
    int Offset = 0,
    int Limit = 100,
    string? Action = null,
    bool AllMatching = false,
    List<string>? Ids = null) : IInstanceRequest
{
    /// <summary>
    /// Applying an action to entities requires the console permission, while a summary only needs
    /// instance.view.
    /// </summary>
    [JsonIgnore]
    public string Permission => Operation == EntityOperation.Apply ? "instance.console" : "instance.view";

    [JsonIgnore]
    public string? Change => Operation == EntityOperation.Apply
        ? $"{Action} on {(AllMatching ? "every matching entity" : $"{Ids?.Count ?? 0} entities")}"
        : null;
}
