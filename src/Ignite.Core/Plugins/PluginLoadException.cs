namespace Ignite.Core.Plugins;

/// <summary>A node plugin that could not be loaded or initialised; the message says why.</summary>
public sealed class PluginLoadException : Exception
{
    public PluginLoadException(string pluginId, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        // The id the refusal is recorded under in RejectedPlugins.
        PluginId = pluginId;
    }

    public string PluginId { get; }
}
