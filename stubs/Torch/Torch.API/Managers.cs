// Stand-in for Torch's Torch.API.dll (Torch cannot be had here): the managers a plugin asks Torch and the
// session for, and the chat message they pass around. Only the members the Ignite bridge plugin and the stand-in
// Torch use.
using System;
using System.Collections.Generic;
using Sandbox.Game.Gui;
using Torch.API.Plugins;
using VRage.Game.ModAPI;
using VRageMath;

namespace Torch.API.Managers
{
    /// <summary>A part of Torch that is attached while its owner (Torch, or a session) is up.</summary>
    public interface IManager
    {
        void Attach();
        void Detach();
    }

    public interface IDependencyProvider
    {
        /// <summary>The manager that is a <paramref name="type"/>, here or in the parent; null when there is none.</summary>
        IManager GetManager(Type type);
    }

    public interface IDependencyManager : IDependencyProvider
    {
        bool AddManager(IManager manager);
        void Attach();
        void Detach();
    }

    public static class DependencyProviderExtensions
    {
        public static T GetManager<T>(this IDependencyProvider provider) where T : class, IManager =>
            (T)provider.GetManager(typeof(T));
    }

    public interface IMultiplayerManagerBase : IManager
    {
        event Action<IPlayer> PlayerJoined;
        event Action<IPlayer> PlayerLeft;

        /// <summary>The online player with that Steam id, or null.</summary>
        IMyPlayer GetPlayerBySteamId(ulong steamId);

        string GetSteamUsername(ulong steamId);
    }

    public interface IMultiplayerManagerServer : IMultiplayerManagerBase
    {
        /// <summary>Someone's rank changed: their Steam id and the new rank.</summary>
        event Action<ulong, MyPromoteLevel> PlayerPromoted;

        void KickPlayer(ulong steamId);

        MyPromoteLevel GetUserPromoteLevel(ulong steamId);
    }

    /// <summary>Raised for each chat line a player sends; setting <paramref name="consumed"/> keeps it from the others.</summary>
    public delegate void MessageProcessingDel(TorchChatMessage msg, ref bool consumed);

    public interface IChatManagerServer : IManager
    {
        event MessageProcessingDel MessageProcessing;

        /// <summary>Says <paramref name="message"/> in chat under <paramref name="author"/>'s name: to everyone, or to one player.</summary>
        void SendMessageAsOther(string author, string message, Color color = default(Color), ulong targetSteamId = 0,
            string font = "White");
    }

    /// <summary>A chat line: who said it, what, and where.</summary>
    public struct TorchChatMessage
    {
        public TorchChatMessage(string author, ulong? authorSteamId, string message, ChatChannel channel = ChatChannel.Global,
            long target = 0)
        {
            Author = author;
            AuthorSteamId = authorSteamId;
            Message = message;
            Channel = channel;
            Target = target;
        }

        public string Author { get; }

        /// <summary>Null when the server itself said it.</summary>
        public ulong? AuthorSteamId { get; }

        public string Message { get; }
        public ChatChannel Channel { get; }

        /// <summary>The faction or identity a faction or private line went to.</summary>
        public long Target { get; }
    }

    public interface IPluginManager : IManager
    {
        /// <summary>The loaded plugins, by the GUID in their manifest.</summary>
        IReadOnlyDictionary<Guid, ITorchPlugin> Plugins { get; }
    }
}
