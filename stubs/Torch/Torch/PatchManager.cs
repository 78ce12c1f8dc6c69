// Stand-in for Torch's Torch.dll (Torch cannot be had here): its patch manager, with Torch's names for what a
// patch shim is handed. Torch rewrites methods itself; the stand-in applies the same prefixes and suffixes
// with Harmony.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using NLog;
using Torch.API;

namespace Torch.Managers.PatchManager
{
    /// <summary>Marks a class whose static <c>Patch(PatchContext)</c> Torch calls when it loads the class's assembly.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PatchShimAttribute : Attribute
    {
    }

    /// <summary>Runs the patch shims of Torch and of its plugins, and applies what they asked for.</summary>
    public sealed class PatchManager : Manager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly Harmony _harmony = new Harmony("torch.patches");
        private readonly List<PatchContext> _contexts = new List<PatchContext>();

        public PatchManager(ITorchBase torch) : base(torch)
        {
        }

        /// <summary>Torch's own patches go in first.</summary>
        public override void Attach()
        {
            AddPatchShims(typeof(PatchManager).Assembly);
            Commit();
        }

        /// <summary>Calls each patch shim in <paramref name="assembly"/> with a context of its own.</summary>
        public void AddPatchShims(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(PatchShimAttribute), false)))
            {
                var patch = type.GetMethod("Patch", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(PatchContext) }, null);
                if (patch == null)
                {
                    Log.Warn($"{type.FullName} is marked [PatchShim] but has no static Patch(PatchContext).");
                    continue;
                }
                var context = new PatchContext(_harmony);
                _contexts.Add(context);
                patch.Invoke(null, new object[] { context });
            }
        }

        /// <summary>Applies every pattern not yet applied.</summary>
        public void Commit()
        {
            foreach (var context in _contexts) context.Commit();
        }
    }

    /// <summary>What one patch shim wants done: a pattern per method it patches.</summary>
    public sealed class PatchContext
    {
        private readonly Harmony _harmony;
        private readonly Dictionary<MethodBase, MethodRewritePattern> _patterns = new Dictionary<MethodBase, MethodRewritePattern>();

        internal PatchContext(Harmony harmony)
        {
            _harmony = harmony;
        }

        public MethodRewritePattern GetPattern(MethodBase method)
        {
            MethodRewritePattern pattern;
            if (!_patterns.TryGetValue(method, out pattern))
                _patterns[method] = pattern = new MethodRewritePattern(new DecoratedMethod(_harmony, method));
            return pattern;
        }

        internal void Commit()
        {
            foreach (var pattern in _patterns.Values) pattern.Commit();
        }
    }

    /// <summary>The methods to run before (prefixes) and after (suffixes) one patched method.</summary>
    public sealed class MethodRewritePattern
    {
        private readonly DecoratedMethod _parent;

        internal MethodRewritePattern(DecoratedMethod parent)
        {
            _parent = parent;
            parent.Pattern = this;
        }

        /// <summary>Run first; one returning false skips the method.</summary>
        public MethodRewriteSet Prefixes { get; } = new MethodRewriteSet();

        public MethodRewriteSet Suffixes { get; } = new MethodRewriteSet();

        internal void Commit() => _parent.Commit();
    }

    public sealed class MethodRewriteSet : IEnumerable<MethodInfo>
    {
        private readonly List<MethodInfo> _methods = new List<MethodInfo>();

        public void Add(MethodInfo method)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            _methods.Add(method);
        }

        public IEnumerator<MethodInfo> GetEnumerator() => _methods.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One patched method; <see cref="Commit"/> applies what its pattern added since the last time.</summary>
    internal sealed class DecoratedMethod
    {
        private readonly Harmony _harmony;
        private readonly MethodBase _method;
        private readonly HashSet<MethodInfo> _applied = new HashSet<MethodInfo>();

        internal DecoratedMethod(Harmony harmony, MethodBase method)
        {
            _harmony = harmony;
            _method = method;
        }

        internal MethodRewritePattern Pattern { get; set; }

        internal void Commit()
        {
            foreach (var prefix in Pattern.Prefixes)
                if (_applied.Add(prefix)) _harmony.Patch(_method, prefix: new HarmonyMethod(prefix));
            foreach (var suffix in Pattern.Suffixes)
                if (_applied.Add(suffix)) _harmony.Patch(_method, postfix: new HarmonyMethod(suffix));
        }
    }
}
