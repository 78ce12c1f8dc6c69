using System;
using System.Diagnostics;
using System.Reflection;
using NLog;
using Torch;
using Torch.Managers.PatchManager;

namespace Ignite.TorchBridge
{
    /// <summary>
    /// Replaces Torch's fatal-exception handler, which opens an error dialog and
    /// waits for a person to press OK.
    ///
    /// When the server is hosted by the Ignite node, a crash is logged and dumped through Torch's
    /// own methods and the process is then killed, so the node sees it exit instead of hanging
    /// on the dialog.
    /// </summary>
    [PatchShim]
    internal static class CrashShim
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        internal static void Patch(PatchContext context)
        {
            // Native hosting is the only supported mode. A standalone TorchServer keeps Torch's
            // own dialog so it is never unattended by accident.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(IgniteBridgePlugin.InstanceVariable))) return;

            // Torch.Server.Initializer is not public API, so the handler is looked up by name and
            // by its exact (object, UnhandledExceptionEventArgs) signature.
            var handler = TorchBase.Instance?.GetType().Assembly
                .GetType("Torch.Server.Initializer")?.GetMethod("HandleException", Instance,
                    null, new[] { typeof(object), typeof(UnhandledExceptionEventArgs) }, null);
            if (handler == null)
            {
                // A Torch update renamed it; fall back to the dialog rather than guess.
                Log.Warn("Ignite bridge could not find Torch's crash handler; a crash will wait on Torch's error dialog instead of exiting.");
                return;
            }

            var pattern = context.GetPattern(handler);
            // The prefix returns false, so Torch's original handler and its dialog do not run.
            pattern.Prefixes.Add(typeof(CrashShim).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic));
            CommitNow(pattern);
        }

        /// <summary>
        /// Applies the pattern right away through the patch context's internal Commit, without
        /// waiting for Torch's regular patch pass, so a crash before the game is created is
        /// handled too.
        /// </summary>
        private static void CommitNow(MethodRewritePattern pattern)
        {
            try
            {
                // _parent and Commit are private to Torch's patching types. Any failure here only
                // logs, leaving the pattern for the regular pass.
                var parent = typeof(MethodRewritePattern)
                    .GetField("_parent", Instance)
                    ?.GetValue(pattern);
                var commit = parent?.GetType()
                    .GetMethod("Commit", Instance, null, Type.EmptyTypes, null);
                if (commit == null)
                {
                    Log.Warn("Ignite bridge could not patch Torch's crash handler early; a crash before the game is created will wait on Torch's error dialog.");
                    return;
                }
                commit.Invoke(parent, null);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Ignite bridge could not patch Torch's crash handler early.");
            }
        }

        private static bool Prefix(object __instance, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Marks the session as crashed before Torch's dump routine runs.
                TorchBase.Instance?.GetType().GetProperty("FatalException", Instance)
                    ?.SetValue(TorchBase.Instance, true);

                // If Torch's own logger is missing or throws, the exception is still logged here.
                if (!Call(__instance, "LogException", e.ExceptionObject))
                    Log.Fatal(e.ExceptionObject as Exception, "Torch crashed.");

                Call(__instance, "SendAndDump");
                Log.Fatal("Torch crashed; exiting for the Ignite node to handle.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ignite bridge could not finish recording the crash.");
            }

            // Flush before the hard exit so the crash lines reach the log.
            LogManager.Flush();
            // Kill ends the process at once without running further handlers. Returning false
            // would also skip the original handler if Kill ever returned.
            Process.GetCurrentProcess().Kill();
            return false;
        }

        /// <summary>
        /// Invokes an instance method by name, public or not. False when it is missing or throws,
        /// so a renamed Torch member costs only a log line.
        /// </summary>
        private static bool Call(object target, string name, params object[] args)
        {
            var method = target?.GetType().GetMethod(name, Instance);
            if (method == null) return false;
            try { method.Invoke(target, args); return true; }
            catch (Exception ex)
            {
                Log.Error(ex, "Torch's " + name + " failed while recording the crash.");
                return false;
            }
        }
    }
}
