using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ignite.SE1
{
    /// <summary>
    /// The server a plugin runs in: its state, its players and chat, its commands, and the game thread.
    /// </summary>
    public interface IServer
    {
        /// <summary>Where the server is in its life.</summary>
        ServerState State { get; }

        /// <summary>The instance folder: config, saves, the game's own log.</summary>
        string InstancePath { get; }

        /// <summary>A folder of the plugin's own in the instance folder, created when asked for.</summary>
        string DataPathFor(IgnitePlugin plugin);

        /// <summary>The host's log.</summary>
        IServerLog Log { get; }

        /// <summary>Where commands for chat, the console and the node are registered.</summary>
        ICommandRegistry Commands { get; }

        /// <summary>A player is in.</summary>
        event Action<Player> PlayerJoined;

        /// <summary>A player has gone.</summary>
        event Action<Player> PlayerLeft;

        /// <summary>A player Steam let in is about to join; a handler may turn them away.</summary>
        event Action<JoinRequest> JoinRequested;

        /// <summary>A chat line that is not a command; a handler may consume it.</summary>
        event Action<ChatMessage> ChatReceived;

        /// <summary>Who is online now.</summary>
        IReadOnlyList<Player> Players { get; }

        /// <summary>Simulation speed as a ratio of real time, at most 1.</summary>
        float SimulationSpeed { get; }

        /// <summary>Whether the caller is on the game thread.</summary>
        bool IsGameThread { get; }

        /// <summary>Runs an action on the game thread.</summary>
        Task InvokeAsync(Action action);

        /// <summary>Runs a function on the game thread and hands back its result.</summary>
        Task<T> InvokeAsync<T>(Func<T> func);

        /// <summary>Says something in chat, to everyone or to one player.</summary>
        void SendChat(string author, string message, ulong toSteamId = 0);

        /// <summary>Kicks a player who is online.</summary>
        void Kick(ulong steamId);

        /// <summary>Bans or unbans a Steam id.</summary>
        void Ban(ulong steamId, bool banned = true);

        /// <summary>What a Steam id may do here.</summary>
        Privilege PrivilegeOf(ulong steamId);

        /// <summary>Saves the world; true once it is written.</summary>
        Task<bool> SaveAsync();

        /// <summary>Asks for the server to be brought back.</summary>
        void RequestRestart(string reason);
    }

    /// <summary>The host's log, as plugins write to it.</summary>
    public interface IServerLog
    {
        /// <summary>Something worth knowing.</summary>
        void Info(string message);

        /// <summary>Something that went wrong without stopping anything.</summary>
        void Warn(string message);

        /// <summary>Something that failed.</summary>
        void Error(string message, Exception exception = null);

        /// <summary>Detail for whoever is looking into a problem.</summary>
        void Debug(string message);
    }

    /// <summary>Where the server is in its life.</summary>
    public enum ServerState
    {
        /// <summary>
        /// A plugin reads this through IServer.State.
        /// </summary>
        Starting,
        WaitingForWorld,
        Running,
        Stopping,
        Stopped,
    }

    /// <summary>
    /// What someone may do, lowest first: levels compare, so a command that needs
    /// <see cref="Moderator"/> is open to moderators and everyone above them.
    /// </summary>
    public enum Privilege
    {
        /// <summary>Any player.</summary>
        Everyone,
        /// <summary>
        /// Levels rise in declaration order and checks compare them, so a new level must go in at
        /// its rank or commands open to the wrong people.
        /// </summary>
        Moderator,
        /// <summary>
        /// Above Moderator: a command needing Administrator is closed to moderators.
        /// </summary>
        Administrator,

        /// <summary>The server's owner, its console and the node.</summary>
        Host,
    }
}
