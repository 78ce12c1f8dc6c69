/*
 * Views a config section when Values is null and edits it otherwise; that choice sets both the
 * permission and the change summary.
 */
namespace Ignite.Protocol;

using System.Text.Json.Serialization;

public sealed record ConfigSectionRequest(
    string? Section = null,
    Dictionary<string, string>? Values = null) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => Values is null ? "instance.config.view" : "instance.config.edit";

    /// <summary>
    /// Example: Section "net" with two values gives "net: 2 setting(s)".
    /// </summary>
    [JsonIgnore]
    public string? Change => Values is null ? null : $"{Section}: {Values.Count} setting(s)";
}
