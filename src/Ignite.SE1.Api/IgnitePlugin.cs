using System;
using System.Reflection;
using HarmonyLib;

namespace Ignite.SE1
{
    /// <summary>
    /// A plugin of the SE1 host. A public class deriving from this, with a public parameterless constructor,
    /// in a DLL under the host's Plugins folder is found and run. Every hook does nothing unless overridden;
    /// one that throws disables the plugin.
    /// </summary>
    public class IgnitePlugin
    {
        /// <summary>How the plugin is named in logs, commands and its data folder.</summary>
        public virtual string Name => GetType().Name;

        /// <summary>The plugin's version: its assembly's, unless overridden.</summary>
        public virtual Version Version => GetType().Assembly.GetName().Version;

        /// <summary>The server, from <see cref="Init"/> on.</summary>
        public IServer Server { get; private set; }

        /// <summary>
        /// Only the host's assembly can call this, and the setter is private, so a plugin cannot
        /// replace its own Server.
        /// </summary>
        internal void Attach(IServer server)
        {
            Server = server;
        }

        /// <summary>Applies the plugin's Harmony patches, before the game boots.</summary>
        public virtual void Patch(PatchContext context)
        {
        }

        /// <summary>Called once the game has booted, before a world loads.</summary>
        public virtual void Init(IServer server)
        {
        }

        /// <summary>Called every game frame, on the game thread.</summary>
        public virtual void Update()
        {
        }

        /// <summary>Called when a world has loaded.</summary>
        public virtual void WorldLoaded()
        {
        }

        /// <summary>Called before the world unloads.</summary>
        public virtual void WorldUnloading()
        {
        }

        /// <summary>Called when the host shuts down.</summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// What a plugin patches with: a Harmony instance under the plugin's own owner, so its
    /// patches are reported and undone as its own, and the plugin's assembly.
    /// </summary>
    public sealed class PatchContext
    {
        /// <summary>
        /// Harmony records patches under owner, and unpatching by owner undoes them all; two
        /// plugins with the same owner would undo each other's patches.
        /// </summary>
        public PatchContext(string owner, Assembly assembly)
        {
            Harmony = new Harmony(owner);
            Assembly = assembly;
        }

        /// <summary>The plugin's Harmony instance.</summary>
        public Harmony Harmony { get; }

        /// <summary>The plugin's assembly, for <c>Harmony.PatchAll</c>.</summary>
        public Assembly Assembly { get; }
    }
}
