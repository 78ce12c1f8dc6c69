using System.Reflection;

namespace Ignite.Node.Updates;

/// <summary>The version of this node build, as its assembly carries it (without the source revision).</summary>
public static class NodeVersion
{
    /// <summary>
    /// Build metadata after + is cut: 1.4.0-beta+abc gives 1.4.0-beta. With neither version
    /// attribute, the value is 0.0.0.
    /// </summary>
    public static string Current { get; } =
        (typeof(NodeVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(NodeVersion).Assembly.GetName().Version?.ToString()
         ?? "0.0.0").Split('+')[0];
}
