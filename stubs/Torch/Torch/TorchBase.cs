// Stand-in for Torch's Torch.dll (Torch cannot be had here): Torch's base, the base of its plugins, a plugin's
// manifest and the settings file plugins keep. Runs the game through the Space Engineers stand-in.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Sandbox;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Managers;

namespace Torch
{
    /// <summary>
    /// What every Torch has: its managers, the session of the loaded world, and running work on the game thread.
    /// Serving a world is the server's (Torch.Server's TorchServer).
    /// </summary>
    public abstract class TorchBase : ITorchBase
    {
        protected TorchBase()
        {
            Instance = this;
            var version = typeof(TorchBase).Assembly.GetName().Version;
            TorchVersion = new InformationalVersion(version, "v" + version + "-standin");
        }

        /// <summary>The Torch in this process.</summary>
        public static ITorchBase Instance { get; private set; }

        public IDependencyManager Managers { get; } = new DependencyManager();

        public ITorchSession CurrentSession => Managers.GetManager<ITorchSessionManager>()?.CurrentSession;

        public InformationalVersion TorchVersion { get; }

        /// <summary>Queued for the next frame; fails at once when no game is running.</summary>
        public Task<T> InvokeAsync<T>(Func<T> func, string caller = "")
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var game = MySandboxGame.Static;
            if (game == null)
            {
                done.SetException(new InvalidOperationException("The game is not running."));
                return done.Task;
            }
            game.Invoke(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }, caller);
            return done.Task;
        }

        /// <summary>
        /// Takes a snapshot of the world on the game thread and finishes when it is written. The stand-in waits for
        /// the write however long it takes and has nothing to lock out, so both arguments are taken and not used.
        /// </summary>
        public Task<GameSaveResult> Save(int timeoutMs = -1, bool exclusive = false)
        {
            if (MySession.Static == null) return Task.FromResult(GameSaveResult.GameNotReady);

            var done = new TaskCompletionSource<GameSaveResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            InvokeAsync(() =>
            {
                MySessionSnapshot snapshot;
                if (MySession.Static == null || !MySession.Static.Save(out snapshot))
                    return done.TrySetResult(GameSaveResult.FailedToTakeSnapshot);
                snapshot.SaveParallel(null, null, () => done.TrySetResult(
                    snapshot.SavingSuccess ? GameSaveResult.Success : GameSaveResult.FailedToSaveToDisk));
                return true;
            }, "Save").ContinueWith(task => done.TrySetException(task.Exception.InnerExceptions),
                TaskContinuationOptions.OnlyOnFaulted);
            return done.Task;
        }

        public abstract void Stop();

        public abstract void Destroy();
    }

    /// <summary>The base of a Torch plugin. Torch sets who it is from its manifest before calling <see cref="Init"/>.</summary>
    public abstract class TorchPluginBase : ITorchPlugin
    {
        public Guid Id { get; internal set; }
        public string Version { get; internal set; }
        public string Name { get; internal set; }

        /// <summary>Where the plugin keeps its files: Torch's instance folder.</summary>
        public string StoragePath { get; internal set; }

        public ITorchBase Torch { get; private set; }

        public virtual void Init(ITorchBase torch)
        {
            Torch = torch;
        }

        public virtual void Update()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>manifest.xml, which makes a zip or a folder in Plugins a plugin.</summary>
    public sealed class PluginManifest
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string Version { get; set; }

        public static PluginManifest Load(Stream stream) =>
            (PluginManifest)new XmlSerializer(typeof(PluginManifest)).Deserialize(stream);
    }

    /// <summary>A plugin's settings, kept as XML in a file of its own; most plugins keep theirs in one.</summary>
    public sealed class Persistent<T> where T : new()
    {
        public Persistent(string path, T data)
        {
            Path = path;
            Data = data;
        }

        public string Path { get; set; }
        public T Data { get; private set; }

        public void Save(string path = null)
        {
            path = path ?? Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            using (var stream = File.Create(path)) new XmlSerializer(typeof(T)).Serialize(stream, Data);
        }

        /// <summary>Reads the file, or starts from the defaults (written out when <paramref name="saveIfNew"/>) when there is none.</summary>
        public static Persistent<T> Load(string path, bool saveIfNew = true)
        {
            if (File.Exists(path))
                using (var stream = File.OpenRead(path))
                    return new Persistent<T>(path, (T)new XmlSerializer(typeof(T)).Deserialize(stream));

            var created = new Persistent<T>(path, new T());
            if (saveIfNew) created.Save();
            return created;
        }
    }
}

namespace Torch.Views
{
    /// <summary>How a setting is shown: its name, what it does, and the group it is under.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisplayAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string GroupName;
    }
}
