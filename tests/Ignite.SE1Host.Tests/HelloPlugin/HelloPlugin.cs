using System.Threading;
using Ignite.SE1;

namespace HelloPlugin
{
    /// <summary>
    /// A plugin for the SE1 host's tests: it counts the frames it is updated in, welcomes each player who
    /// joins, and answers <c>hello</c> with the count.
    /// </summary>
    public sealed class HelloPlugin : IgnitePlugin
    {
        /// <summary>
        /// Written by Update and read by the command, possibly on other threads, so it is only
        /// touched through Interlocked and Volatile.
        /// </summary>
        private int _frames;

        public override string Name => "Hello";

        public override void Init(IServer server)
        {
            server.Commands.Register("hello", "Says hello, and how many frames this plugin has seen.", Privilege.Everyone,
                c => "Hello, " + c.CallerName + ", after " + Volatile.Read(ref _frames) + " frames.", this);
            // The welcome goes only to the player who joined, by SteamId.
            server.PlayerJoined += player => server.SendChat("Hello", "Welcome, " + player.Name + "!", player.SteamId);
        }

        public override void Update()
        {
            Interlocked.Increment(ref _frames);
        }
    }
}
