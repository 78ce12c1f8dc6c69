/*
 * Asks for a log file or a slice of it, always under the instance.logs permission and never
 * reported as a change.
 */
namespace Ignite.Protocol;

using System.Text.Json.Serialization;

public sealed record LogFileRequest(
    string? File = null,
    long? Offset = null,
    int? Length = null) : IInstanceRequest
{
    [JsonIgnore]
    public string Permission => "instance.logs";

    [JsonIgnore]
    public string? Change => null;
}
