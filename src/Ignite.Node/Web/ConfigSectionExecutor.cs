using System.Xml;
using Ignite.Core.Instances;
using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// The secondary config sections an adapter declares: lists them, or reads — and, when values
/// are posted, validates and saves — the one the request names, in the shape
/// InstanceViews.Describe produces.
/// </summary>
public static class ConfigSectionExecutor
{
    public static async Task<object> ExecuteAsync(ManagedInstance instance,
        ConfigSectionRequest request, CancellationToken ct)
    {
        // With no section named, only a summary of each section is returned.
        if (request.Section is null)
            return instance.ConfigSections.Select(s => new
            {
                id = s.Id,
                title = s.Title,
                description = s.Description,
            }).ToList();

        // Section ids match case-insensitively, and an unknown id throws ArgumentException, which
        // IsExpected accepts.
        var section = instance.ConfigSections.FirstOrDefault(
            s => string.Equals(s.Id, request.Section, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"This server has no '{request.Section}' settings.");

        if (request.Values is { } posted)
        {
            // Posted values are checked against the section's current schema, and an unavailable
            // section refuses the save.
            var current = await section.ReadAsync(ct);
            if (current.Unavailable is { } why) throw new InvalidOperationException(why);

            InstanceViews.Validate(current.Schema, posted, $"the {section.Title}");
            await section.SaveAsync(posted, ct);
        }

        // The section is read again so the response reflects what was actually saved.
        return InstanceViews.Describe(await section.ReadAsync(ct));
    }

    public static bool IsExpected(Exception ex) => ex
        is ArgumentException or InvalidOperationException
          or IOException or UnauthorizedAccessException
          or XmlException or Core.Instances.SettingsValidationException;
}
