// Stand-in for Torch's Torch.Server.exe (Torch cannot be had here): its start, its settings (Torch.cfg and the
// command line) and its crash handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Torch.Server
{
    public static class Program
    {
        /// <summary>
        /// The game's assemblies are in DedicatedServer64, not beside Torch, so they are found there; so are
        /// the references of plugins loaded from their zips.
        /// </summary>
        public static void Main(string[] args)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                var file = Path.Combine(root, "DedicatedServer64", name + ".dll");
                return loaded ?? (File.Exists(file) ? Assembly.LoadFrom(file) : null);
            };
            Run(root, args);
        }

        // Apart from Main, so that nothing of the game is resolved before the handler above is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string root, string[] args) => new Initializer(root).Run(args);
    }

    /// <summary>
    /// Sets Torch up and runs it until it is destroyed. A crash is logged, dumped under Logs and then waits for
    /// someone to read it, as Torch's crash dialog does, unless a plugin patched <see cref="HandleException"/>.
    /// </summary>
    public sealed class Initializer
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string _root;
        private Exception _crash;

        public Initializer(string root)
        {
            _root = root;
        }

        public void Run(string[] args)
        {
            // Lines as level|logger|message, which is how the Ignite node tells warnings and errors apart.
            var logging = new LoggingConfiguration();
            logging.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, new ConsoleTarget("console")
            {
                Layout = "${time}|${level}|${logger:shortName=true}|${message}${onexception:${newline}${exception:format=tostring}}"
            }));
            LogManager.Configuration = logging;
            AppDomain.CurrentDomain.UnhandledException += HandleException;

            var config = TorchConfig.Load(_root, args);
            var server = new TorchServer(config, _root);
            server.Init();
            if (config.Autostart) server.Start();
            server.WaitForDestroy();
            LogManager.Flush();
        }

        private void HandleException(object sender, UnhandledExceptionEventArgs e)
        {
            LogException(e.ExceptionObject as Exception);
            SendAndDump();
            Log.Fatal("Torch crashed. Press Enter to close it.");
            LogManager.Flush();
            Console.ReadLine();
        }

        private void LogException(Exception ex)
        {
            _crash = ex;
            Log.Fatal(ex, "Unhandled exception.");
        }

        /// <summary>Writes the crash to Logs/crash-&lt;time&gt;.txt.</summary>
        private void SendAndDump()
        {
            var logs = Directory.CreateDirectory(Path.Combine(_root, "Logs")).FullName;
            File.WriteAllText(Path.Combine(logs, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt"), _crash?.ToString() ?? "No exception.");
        }
    }

    /// <summary>Torch.cfg, as far as the stand-in reads it, with the command line over it.</summary>
    public sealed class TorchConfig
    {
        /// <summary>The instance folder: the dedicated config, the saves, and plugins' files.</summary>
        public string InstancePath { get; private set; } = "Instance";

        /// <summary>A name for the server, shown only.</summary>
        public string InstanceName { get; private set; } = "Torch";

        /// <summary>Whether the world is loaded as soon as Torch is up.</summary>
        public bool Autostart { get; private set; }

        /// <summary>The plugin zips to load.</summary>
        public HashSet<Guid> Plugins { get; } = new HashSet<Guid>();

        public static TorchConfig Load(string root, string[] args)
        {
            var config = new TorchConfig();
            var path = Path.Combine(root, "Torch.cfg");
            if (File.Exists(path))
            {
                var file = new XmlDocument();
                file.Load(path);
                Func<string, XmlElement> element = name =>
                    file.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
                config.InstancePath = element("InstancePath")?.InnerText ?? config.InstancePath;
                config.InstanceName = element("InstanceName")?.InnerText ?? config.InstanceName;
                config.Autostart = element("Autostart")?.InnerText == "true";
                foreach (var guid in element("Plugins")?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
                {
                    Guid id;
                    if (Guid.TryParse(guid.InnerText, out id)) config.Plugins.Add(id);
                }
            }

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-autostart":
                        config.Autostart = true;
                        break;
                    case "-instancename" when i + 1 < args.Length:
                        config.InstanceName = args[++i];
                        break;
                    case "-instancepath" when i + 1 < args.Length:
                        config.InstancePath = args[++i];
                        break;
                }
            }
            config.InstancePath = Path.GetFullPath(Path.Combine(root, config.InstancePath));
            return config;
        }
    }
}
