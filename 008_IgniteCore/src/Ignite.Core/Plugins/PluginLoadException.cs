namespace Ignite.Core.Plugins;

public sealed class PluginLoadException : Exception
{
    public string PluginId { get; }
}
