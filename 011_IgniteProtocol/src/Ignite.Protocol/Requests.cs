using System.Text.Json.Serialization;

namespace Ignite.Protocol;

public enum KnownPlayerOperation { List, Apply }

public enum CloneOperation { Status, Start }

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
