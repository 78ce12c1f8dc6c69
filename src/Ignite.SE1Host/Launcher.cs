using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Launcher and program, in that order within this file.
#pragma warning disable SA1402
#pragma warning disable SA1649

namespace Ignite.SE1Host
{
    /// <summary>
    /// Finds the game and makes its assemblies loadable before anything that names a game type runs.
    /// </summary>
    /// <remarks>
    /// <see cref="Program.Main"/> first asks this to re-enter the host's own assembly with the
    /// game's folder on the probing path, and only the second run reaches the host itself.
    /// </remarks>
    internal static class Launcher
    {
        /// <summary>Marks a domain in which the host's assembly has already been re-entered.</summary>
        private const string WrappedKey = "Ignite.SE1Host.Wrapped";

        /// <summary>Plugin folders, searched after the game's and the host's own for an assembly not found.</summary>
        public static readonly List<string> PluginFolders = new List<string>();

        /// <summary>
        /// Whether this run was started by <see cref="Relaunch"/>.
        /// </summary>
        public static bool IsWrapped => AppDomain.CurrentDomain.GetData(WrappedKey) != null;

        /// <summary>
        /// Runs the host's assembly again with the game's folder on the probing path, and returns what it returned.
        /// </summary>
        public static int Relaunch(HostOptions options, string[] args)
        {
            // AppendPrivatePath takes folders relative to this base directory, so it is kept as
            // the root for RelativeUnder.
            var root = AppDomain.CurrentDomain.BaseDirectory;

            // Without the game's binaries there is nothing to host.
            var gameAssembly = Path.Combine(options.GameBinaries, "Sandbox.Game.dll");
            // Exit codes: 2 for bad arguments (see Main), 3 when no game is found here.
            if (!File.Exists(gameAssembly))
            {
                Console.Error.WriteLine(
                    $"No Space Engineers dedicated server at {options.GameBinaries}. " +
                    "Expected its DedicatedServer64 folder beside this host, or one named with -bin.");
                return 3;
            }

            // A game folder under the host's own can be probed directly.
            var folder = RelativeUnder(root, options.GameBinaries);
            // Probing only accepts folders under the application base, so a game folder elsewhere
            // gets null here and no private path.
            if (folder != null)
                AppDomain.CurrentDomain.AppendPrivatePath(folder);

            // Any other folder is left to the resolvers the second run installs.
            AppDomain.CurrentDomain.SetData(WrappedKey, true);
            // The mark is set before re-entering, so Main sees IsWrapped in the second run and
            // does not relaunch again. The inner Main's return value becomes this run's exit code.
            return AppDomain.CurrentDomain.ExecuteAssemblyByName(
                Assembly.GetEntryAssembly().FullName, args);
        }

        /// <summary>
        /// Points the runtime's own loading at the game's binaries and at the plugins folders,
        /// and refreshes the Steam API beside the host.
        /// </summary>
        public static void InstallResolvers(HostOptions options)
        {
            // Managed assemblies not found by probing are looked for in these folders.
            var folders = new List<string> { options.GameBinaries, options.Root };
            // The handler runs only after normal probing has failed; the game's folder comes
            // before the host's own.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Resolve(e.Name, folders);

            // Wanted before anything native is loaded, which is after this.
            SetDllDirectory(options.GameBinaries);

            // Native libraries loaded by name are also found on PATH.
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepended, so the game's folder is searched before every other PATH entry.
            Environment.SetEnvironmentVariable("PATH", options.GameBinaries + Path.PathSeparator + path);

            CopySteamApi(options);
            // Set last, so relative paths used from here on resolve against the host's folder
            // rather than where the process was started.
            Directory.SetCurrentDirectory(options.Root);
        }

        /// <summary>
        /// Serves an assembly the runtime could not find: one already loaded, or a file in the
        /// game's folder, the host's folder or a plugin folder.
        /// </summary>
        private static Assembly Resolve(string fullName, List<string> folders)
        {
            // Only the simple name is compared, so a request for any version, culture or key is
            // served by a file or assembly of that name.
            var wanted = new AssemblyName(fullName).Name;

            // One already loaded is handed back rather than loaded a second time.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(loaded.GetName().Name, wanted, StringComparison.OrdinalIgnoreCase))
                    return loaded;
            }

            // The game's folder first, then the host's, then the plugin folders.
            foreach (var folder in Concat(folders, PluginFolders))
            {
                // In each folder a .dll is tried before an .exe of the same name.
                foreach (var extension in new[] { ".dll", ".exe" })
                {
                    var file = Path.Combine(folder, wanted + extension);
                    if (File.Exists(file))
                        return Assembly.LoadFrom(file);
                }
            }

            // Null tells the runtime the assembly was not found, and it raises its own load
            // failure.
            return null;
        }

        private static IEnumerable<string> Concat(List<string> first, List<string> second)
        {
            foreach (var x in first) yield return x;
            // The plugin list is read under the same lock PluginLoader takes to add to it, and
            // copied so an addition cannot change it while it is walked.
            lock (second) foreach (var x in second.ToArray()) yield return x;
        }

        /// <summary>
        /// Adds the folder to the Windows search path for native libraries loaded later in this
        /// process.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Copies the game's Steam API beside the host when the host's copy is missing or older.
        /// </summary>
        private static void CopySteamApi(HostOptions options)
        {
            var source = Path.Combine(options.GameBinaries, "steam_api64.dll");
            var target = Path.Combine(options.Root, "steam_api64.dll");
            try
            {
                // Copied only when the target is missing or its UTC write time is strictly
                // earlier; equal times leave it alone.
                if (File.Exists(source) &&
                    (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(source)))
                    File.Copy(source, target, overwrite: true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Not fatal: whatever copy is already there is used.
                Console.Error.WriteLine($"Could not refresh steam_api64.dll beside the host: {e.Message}");
            }
        }

        /// <summary>
        /// How <paramref name="path"/> is named from beside <paramref name="root"/>, or null
        /// if it is not in it.
        /// </summary>
        private static string RelativeUnder(string root, string path)
        {
            // The trailing separator stops C:\host\binx from matching C:\host\bin. For root
            // C:\host and path C:\host\DedicatedServer64 this returns "DedicatedServer64"; the
            // root itself returns null.
            var folder = Path.GetFullPath(root).TrimEnd('\\') + '\\';
            var full = Path.GetFullPath(path).TrimEnd('\\');
            return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? full.Substring(folder.Length) : null;
        }
    }

    /// <summary>
    /// The entry point: run once to re-enter the assembly, and again inside it to run the host.
    /// </summary>
    internal static class Program
    {
        [MTAThread]
        private static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                // Main runs twice with the same arguments, so they are parsed in both runs.
                options = HostOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(HostOptions.Usage);
                return 2;
            }

            // Help is answered in the first run, before any relaunch.
            if (options.ShowHelp)
            {
                Console.WriteLine(HostOptions.Usage);
                return 0;
            }

            // The first run only re-enters the assembly with the game's folder probed.
            if (!Launcher.IsWrapped)
                return Launcher.Relaunch(options, args);

            // Resolvers go in before anything of the game is named.
            Launcher.InstallResolvers(options);

            // The host names the game's types, so it is reached through a method of its own
            // that is not inlined into this one.
            var code = Boot(options);

            // A blocked console read would keep the process alive, so it is ended here.
            Environment.Exit(code);
            // Never reached, because Environment.Exit does not return.
            return code;
        }

        /// <summary>
        /// The JIT loads the types a method names when it compiles that method. If Boot were
        /// inlined, compiling Main would need the game's assemblies before InstallResolvers had
        /// run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Boot(HostOptions options) => new Host(options).Run();
    }
}
