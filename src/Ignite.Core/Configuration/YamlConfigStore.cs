using Ignite.Configuration;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.Converters;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.ObjectFactories;

namespace Ignite.Core.Configuration;

/// <summary>
/// Keeps each named config as <c>&lt;directory&gt;/&lt;name&gt;.yaml</c> with camelCase keys. A name may
/// hold a folder, as in <c>instances/&lt;id&gt;</c>.
/// </summary>
/// <remarks>
/// <para>
/// Keys the type does not know are skipped, so a file written by a newer node still loads. A save
/// goes to a temporary file that then replaces the old one, so a crash mid-write leaves the old
/// file whole.
/// </para>
/// <para>
/// Besides plain settable classes (the node's config) it reads records such as
/// <c>GameInstanceDefinition</c>: init-only properties, <c>IReadOnlyList&lt;string&gt;</c> and
/// <c>IReadOnlyDictionary&lt;string, string&gt;</c> values, and positional records whose every
/// parameter has a default (<c>RestartPolicy</c>). Dates are one round-trip scalar each.
/// </para>
/// </remarks>
public sealed class YamlConfigStore(string directory) : IConfigStore
{
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithTypeConverter(new DateTimeOffsetConverter())
        // Plain lists, so a file stays easy to edit by hand (no &anchors for equal values).
        .DisableAliases()
        .Build();

    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .WithTypeConverter(new DateTimeOffsetConverter())
        .WithTypeMapping<IReadOnlyList<string>, List<string>>()
        .WithTypeMapping<IReadOnlyDictionary<string, string>, Dictionary<string, string>>()
        .WithObjectFactory(new RecordFactory())
        .Build();

    public async Task<T> LoadAsync<T>(string name = "config", CancellationToken ct = default) where T : class, new() =>
        await ReadAsync<T>(name, ct).ConfigureAwait(false) ?? new T();

    /// <summary>
    /// Loads a named config, or null when there is no file. For types <see cref="LoadAsync{T}"/>
    /// cannot make a default of, such as a record with required members.
    /// </summary>
    public async Task<T?> ReadAsync<T>(string name, CancellationToken ct = default) where T : class
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        return Deserializer.Deserialize<T?>(text);
    }

    public async Task SaveAsync<T>(T value, string name = "config", CancellationToken ct = default) where T : class
    {
        var path = PathOf(name);
        // Creates the subfolder a name such as instances/<id> implies.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temporary file sits next to the target, so the move stays on one volume. overwrite
        // replaces the old file in one step.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, Serializer.Serialize(value), ct).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    public bool Exists(string name = "config") => File.Exists(PathOf(name));

    public bool Delete(string name = "config")
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    /// <summary>
    /// The name carries no extension. Any separator in it makes a subfolder.
    /// </summary>
    private string PathOf(string name) => Path.Combine(directory, name + ".yaml");

    /// <summary>
    /// Builds a type with no parameterless constructor through the constructor whose parameters
    /// all have defaults; the file's values are then set on its properties as usual.
    /// </summary>
    private sealed class RecordFactory : DefaultObjectFactory
    {
        public override object Create(Type type)
        {
            // Only for a type with no parameterless constructor. The first constructor whose
            // parameters all have defaults is used.
            if (type.GetConstructor(Type.EmptyTypes) is null
                && type.GetConstructors().FirstOrDefault(c => c.GetParameters().All(p => p.HasDefaultValue)) is { } constructor)
            {
                // Each parameter gets its declared default. The file's values are then set over
                // them property by property, so a key absent from the file keeps the default.
                return constructor.Invoke(constructor.GetParameters().Select(p => p.DefaultValue).ToArray());
            }

            // Any other type is left to the default factory.
            return base.Create(type);
        }
    }
}
