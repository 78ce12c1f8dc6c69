using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ignite.SE1;

namespace Ignite.SE1Host.Plugins
{
    /// <summary>
    /// A plugin the host knows about, and whether it is running.
    /// </summary>
    internal sealed class LoadedPlugin
    {
        public LoadedPlugin(IgnitePlugin plugin, Assembly assembly, string folder)
        {
            Plugin = plugin;
            Assembly = assembly;
            Folder = folder;
        }

        /// <summary>The plugin itself, once created.</summary>
        public IgnitePlugin Plugin { get; }

        /// <summary>The assembly it came from.</summary>
        public Assembly Assembly { get; }

        /// <summary>The folder it was in, which its own files are expected to be beside.</summary>
        public string Folder { get; }

        /// <summary>Whether it is running.</summary>
        public bool Enabled => DisabledBecause == null;

        /// <summary>Why it is not running, for the console.</summary>
        public string DisabledBecause { get; set; }
    }

    /// <summary>
    /// Finds plugins on disk and hands the host the ones that were asked about.
    /// </summary>
    internal sealed class PluginLoader
    {
        /// <summary>Assemblies that are the host's own machinery, and never a plugin's.</summary>
        private static readonly HashSet<string> HostAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ignite.SE1.Api", "0Harmony", "Ignite.SE1Host",
        };

        private readonly HostOptions _options;
        private readonly HostLog _log;
        private readonly List<LoadedPlugin> _all = new List<LoadedPlugin>();
        /// <summary>
        /// Replaced, never changed in place, so a caller holding Loaded keeps a consistent list.
        /// </summary>
        private LoadedPlugin[] _enabled = Array.Empty<LoadedPlugin>();

        public PluginLoader(HostOptions options, HostLog log)
        {
            _options = options;
            _log = log;
        }

        /// <summary>Every plugin found, running or not.</summary>
        public IReadOnlyList<LoadedPlugin> All => _all;

        /// <summary>The ones that are running.</summary>
        public IReadOnlyList<LoadedPlugin> Loaded => _enabled;

        /// <summary>
        /// Rebuilt after every addition or disable, so Loaded follows All.
        /// </summary>
        private void Refresh() => _enabled = _all.Where(p => p.Enabled).ToArray();

        /// <summary>
        /// Loads every DLL in the plugins folder, and each DLL in each of its subfolders.
        /// </summary>
        /// <remarks>
        /// A plugin found in a subfolder records that subfolder as its folder.
        /// </remarks>
        public void Discover()
        {
            var folder = _options.PluginsPath;
            if (!Directory.Exists(folder))
            {
                // A missing folder is created for next time; there is nothing in it to load now.
                Directory.CreateDirectory(folder);
                return;
            }

            // Only the top level here; each of these DLLs records the plugins folder itself as its
            // folder.
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
                LoadFrom(folder, new[] { file });

            // A subfolder beginning with _ or . is somebody's aside, and not asked about.
            foreach (var sub in Directory.GetDirectories(folder))
            {
                var name = Path.GetFileName(sub);
                if (name.StartsWith("_", StringComparison.Ordinal) || name.StartsWith(".", StringComparison.Ordinal))
                {
                    _log.Info($"Skipping plugin folder {name} (renamed to start with _ or .).");
                    continue;
                }

                // Every DLL in the subtree is loaded, but only the subfolder itself joins the
                // resolver's search, not the folders nested in it.
                LoadFrom(sub, Directory.GetFiles(sub, "*.dll", SearchOption.AllDirectories));
            }
        }

        private void LoadFrom(string folder, IEnumerable<string> dlls)
        {
            // The folder is searched for the assemblies its plugins reference.
            lock (Launcher.PluginFolders) if (!Launcher.PluginFolders.Contains(folder)) Launcher.PluginFolders.Add(folder);

            foreach (var file in dlls)
            {
                var simple = Path.GetFileNameWithoutExtension(file);
                // Matched by file name, so a copy of the host's own assemblies shipped with a
                // plugin is never loaded a second time.
                if (HostAssemblies.Contains(simple)) continue;

                // A file that is not a .NET assembly, or cannot be loaded, is passed over.
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is IOException)
                {
                    _log.Debug($"Not a .NET assembly, or not loadable: {file} ({e.Message})");
                    continue;
                }

                foreach (var type in PluginTypes(assembly))
                {
                    try
                    {
                        // PluginTypes ensures a public parameterless constructor. An exception
                        // from it arrives wrapped, hence GetBaseException below.
                        var plugin = (IgnitePlugin)Activator.CreateInstance(type);
                        _all.Add(new LoadedPlugin(plugin, assembly, folder));
                        // A new plugin has no DisabledBecause, so after the refresh it counts as
                        // running.
                        Refresh();
                        _log.Info($"Found plugin {plugin.Name} {plugin.Version} in {Path.GetFileName(file)}.");
                    }
                    catch (Exception e)
                    {
                        _log.Error($"Plugin {type.FullName} could not be created, so it is not loaded.", e.GetBaseException());
                    }
                }
            }
        }

        /// <summary>The plugin types in <paramref name="assembly"/>.</summary>
        private IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException incomplete)
            {
                // Referenced assemblies that are not installed fail the rest of the module, but
                // the types that do load are still the plugin's own. Only the first five
                // distinct failures are logged.
                var messages = incomplete.LoaderExceptions.Where(e => e != null).Select(e => e.Message).Distinct().Take(5);
                _log.Warn($"{assembly.GetName().Name} has types that do not load against this game version: {string.Join("; ", messages)}");
                // Types has a null in place of each type that failed to load.
                types = incomplete.Types.Where(t => t != null).ToArray();
            }

            // Only public, concrete classes with a public parameterless constructor that implement
            // IgnitePlugin are taken.
            return types.Where(t =>
                t.IsClass && !t.IsAbstract && t.IsPublic &&
                typeof(IgnitePlugin).IsAssignableFrom(t) &&
                t.GetConstructor(Type.EmptyTypes) != null);
        }

        /// <summary>
        /// Stops a plugin running and records why, for <c>plugins</c> to show afterwards.
        /// </summary>
        public void Disable(LoadedPlugin plugin, string why)
        {
            // Disabling again keeps the first reason and logs nothing.
            if (!plugin.Enabled) return;
            plugin.DisabledBecause = why;
            Refresh();
            _log.Warn($"Plugin {plugin.Plugin.Name} is disabled: {why}.");
        }
    }
}
