// Stand-in for Torch's Torch.API.dll (Torch cannot be had here): the server, its players and its plugins as
// a plugin sees them. Only the members the Ignite bridge plugin and the stand-in Torch use, with Torch's names
// and signatures.
using System;
using System.Threading.Tasks;
using Torch.API.Managers;
using Torch.API.Session;

namespace Torch.API
{
    /// <summary>The Torch instance a plugin runs in.</summary>
    public interface ITorchBase
    {
        /// <summary>Torch's own managers: plugins, sessions, patches.</summary>
        IDependencyManager Managers { get; }

        /// <summary>The loaded world's session, or null while none is loaded.</summary>
        ITorchSession CurrentSession { get; }

        InformationalVersion TorchVersion { get; }

        /// <summary>Runs <paramref name="func"/> on the game thread and hands back its result.</summary>
        Task<T> InvokeAsync<T>(Func<T> func, string caller = "");

        /// <summary>Saves the loaded world and says how it went.</summary>
        Task<GameSaveResult> Save(int timeoutMs = -1, bool exclusive = false);

        /// <summary>Unloads the world; Torch itself stays up.</summary>
        void Stop();

        /// <summary>Unloads the world and disposes Torch's managers and plugins.</summary>
        void Destroy();
    }

    /// <summary>A Torch that serves a world.</summary>
    public interface ITorchServer : ITorchBase
    {
        ServerState State { get; }
    }

    public enum ServerState
    {
        Stopped,
        Starting,
        Running,
        Error
    }

    /// <summary>A player on the server.</summary>
    public interface IPlayer
    {
        ulong SteamId { get; }
        string Name { get; }
    }

    /// <summary>A version with the text it was released under, such as "v1.3.1.0-standin".</summary>
    public sealed class InformationalVersion
    {
        private readonly string _text;

        public InformationalVersion(Version version, string text)
        {
            Version = version;
            _text = text;
        }

        public Version Version { get; }

        public override string ToString() => _text;
    }
}

namespace Torch.API.Plugins
{
    /// <summary>A plugin Torch loads from its Plugins folder.</summary>
    public interface ITorchPlugin : IDisposable
    {
        Guid Id { get; }
        string Version { get; }
        string Name { get; }

        void Init(ITorchBase torch);

        /// <summary>Called on the game thread every frame while a world runs.</summary>
        void Update();
    }
}
