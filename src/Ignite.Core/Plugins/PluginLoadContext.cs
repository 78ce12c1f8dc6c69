using System.Reflection;
using System.Runtime.Loader;

namespace Ignite.Core.Plugins;

/// <summary>
/// The collectible load context one node plugin runs in, for one instance.
/// </summary>
/// <remarks>
/// Whatever the host can load itself (the framework, Ignite.Abstractions and what they bring) comes from
/// the host, so the plugin's <see cref="Ignite.Plugins.IgnitePlugin"/> and contracts are the host's types
/// even when the plugin ships its own copies. The rest comes from the plugin's folder.
/// </remarks>
internal sealed class PluginLoadContext(string entryAssembly, string name) : AssemblyLoadContext(name, isCollectible: true)
{
    private readonly AssemblyDependencyResolver _resolver = new(entryAssembly);

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        try
        {
            // Host first: a plugin's own copy of an assembly the host can load is never used,
            // which keeps IgnitePlugin and the contracts the host's types. Only not-found and load
            // failures fall through to the plugin's folder.
            return Default.LoadFromAssemblyName(assemblyName);
        }
        catch (Exception ex) when (ex is FileNotFoundException or FileLoadException)
        {
        }

        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        // Returning null lets the runtime fall back to its default resolution.
        return path is null ? null : LoadFromAssemblyPath(path);
    }
}
