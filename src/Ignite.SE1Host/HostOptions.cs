using System;
using System.Collections.Generic;
using System.IO;

namespace Ignite.SE1Host
{
    /// <summary>
    /// What was asked of the host on its command line.
    /// </summary>
    /// <remarks>
    /// Parsed by hand, with no library.
    /// </remarks>
    internal sealed class HostOptions
    {
        /// <summary>The environment variable the instance supplies.</summary>
        public const string NodeVariable = "IGNITE_INSTANCE_ID";

        /// <summary>What the command line is, for when it is wrong or <c>--help</c> is asked for.</summary>
        public const string Usage =
            "Ignite.SE1Host [options]" +
            "\n  -bin <dir>         the dedicated server's DedicatedServer64 folder (default: beside the host)" +
            "\n  -instance <dir>    the server's instance folder: config, saves, Keen log (default: Instance)" +
            "\n  -world <dir>       the save to load, overriding LoadWorld in the dedicated config" +
            "\n  -plugins <dir>     where plugins are (default: Plugins)" +
            "\n  -noplugins         load no plugins" +
            "\n  -node <id>         the Ignite instance to report to (default: %IGNITE_INSTANCE_ID%)" +
            "\n  -console           read commands from standard input" +
            "\n  -asserts           keep the game's debug assertions" +
            "\n  -watchdog <secs>   report a game thread stalled this long (default 30; 0 is off)";

        /// <summary>Where the host is.</summary>
        public string Root { get; private set; }

        /// <summary>Where the game's binaries are.</summary>
        public string GameBinaries { get; private set; }

        /// <summary>Where the server's state lives.</summary>
        public string InstancePath { get; private set; }

        /// <summary>Where plugins are.</summary>
        public string PluginsPath { get; private set; }

        /// <summary>The save to load, or null for the dedicated config's own.</summary>
        public string WorldPath { get; private set; }

        /// <summary>The Ignite instance to report to, as the instance named it.</summary>
        public string NodeInstanceId { get; private set; }

        /// <summary>Whether plugins are wanted at all.</summary>
        public bool NoPlugins { get; private set; }

        /// <summary>Whether commands are also read from standard input.</summary>
        public bool ReadConsole { get; private set; }

        /// <summary>Whether the game's debug assertions are kept.</summary>
        public bool Asserts { get; private set; }

        /// <summary>How long the game thread may go without a tick before it is reported.</summary>
        public int WatchdogSeconds { get; private set; } = 30;

        /// <summary>Arguments handed to the game's own command line.</summary>
        public string[] GameArguments { get; private set; } = Array.Empty<string>();

        /// <summary>Whether the usage was asked for.</summary>
        public bool ShowHelp { get; private set; }

        /// <summary>The Content folder the game looks for, beside its binaries.</summary>
        public string ContentPath => Path.Combine(
            Path.GetDirectoryName(GameBinaries) ?? Root, "Content");

        /// <summary>Where the host keeps its own log.</summary>
        public string LogsPath => Path.Combine(Root, "Logs");

        /// <summary>
        /// Reads the command line, settling every folder's path relative to the host installation.
        /// </summary>
        public static HostOptions Parse(string[] args)
        {
            // BaseDirectory ends with a separator. Trimming it keeps Root in the same form as the
            // paths Full returns.
            var root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var options = new HostOptions { Root = root };
            string bin = null;
            string instance = null;
            string plugins = null;
            var forGame = new List<string>();

            // Value advances i past the option's value, so the loop never sees a value as an
            // option.
            for (int i = 0; i < args.Length; i++)
            {
                // Option names match in any case, so "-BIN" and "--HELP" work too.
                switch (args[i].ToLowerInvariant())
                {
                    case "-bin": bin = Value(args, ref i); break;
                    case "-instance": instance = Value(args, ref i); break;
                    // -world is resolved at once. The folders are only recorded here so their
                    // defaults can be applied after the loop.
                    case "-world": options.WorldPath = Full(root, Value(args, ref i)); break;
                    case "-plugins": plugins = Value(args, ref i); break;
                    case "-noplugins": options.NoPlugins = true; break;
                    case "-node": options.NodeInstanceId = Value(args, ref i); break;
                    case "-console": options.ReadConsole = true; break;
                    case "-asserts": options.Asserts = true; break;
                    case "-watchdog":
                        {
                            var text = Value(args, ref i);
                            // Zero is accepted and switches the watchdog off; negative or
                            // non-numeric values stop parsing.
                            if (!int.TryParse(text, out var seconds) || seconds < 0)
                                throw new ArgumentException("-watchdog takes a number of seconds.");
                            options.WatchdogSeconds = seconds;
                            break;
                        }

                    case "--help":
                    case "-help":
                    case "-?":
                    case "/?": options.ShowHelp = true; break;
                    // Anything unrecognised goes to the game in its original order and case. This
                    // includes the values of the game's own options.
                    default: forGame.Add(args[i]); break;
                }
            }

            options.GameArguments = forGame.ToArray();
            options.GameBinaries = Full(root, bin ?? "DedicatedServer64");
            options.InstancePath = Full(root, instance ?? "Instance");
            options.PluginsPath = Full(root, plugins ?? "Plugins");

            // A -node given on the command line wins. A missing or blank one falls back to the
            // environment variable, which may itself be absent and leave this null.
            if (string.IsNullOrWhiteSpace(options.NodeInstanceId))
                options.NodeInstanceId = Environment.GetEnvironmentVariable(NodeVariable);

            return options;
        }

        private static string Value(string[] args, ref int i)
        {
            // A following argument starting with "-" counts as no value. So "-watchdog -1" reports
            // a missing value rather than a bad number, and no path may begin with "-".
            if (i + 1 >= args.Length || args[i + 1].StartsWith("-", StringComparison.Ordinal))
                throw new ArgumentException($"{args[i]} needs a value.");
            // Quotes left by the shell are removed, so "\"D:\\Saves\"" becomes D:\Saves.
            return args[++i].Trim('"');
        }

        /// <summary>
        /// Rooted paths are kept as given, and relative ones are taken from the host's folder.
        /// Trailing separators are dropped so ContentPath's GetDirectoryName yields the parent:
        /// D:\Host\DedicatedServer64 gives D:\Host\Content.
        /// </summary>
        private static string Full(string root, string path) =>
            Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path))
                .TrimEnd('\\', '/');
    }
}
