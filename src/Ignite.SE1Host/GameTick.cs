using System.Diagnostics;
using Ignite.SE1;
using VRage.Plugins;

namespace Ignite.SE1Host
{
    /// The game calls Update on every IPlugin each frame, so a second plugin gives a frame
    /// hook without patching.
    internal sealed class GameTick : IPlugin
    {
        private readonly Host _host;
        private int _ticks;
        private readonly Stopwatch _sinceLast = new Stopwatch();

        public GameTick(Host host) { _host = host; }

        public void Init(object gameInstance) { }

        public void Update()
        {
            // The first frame only starts the clock; after that LastTickMs is the whole gap
            // between two Update calls, including the game's own work.
            if (_sinceLast.IsRunning) _host.LastTickMs = _sinceLast.Elapsed.TotalMilliseconds;
            _sinceLast.Restart();
            // The beat comes before the plugins run, so a plugin that hangs holds back every later
            // beat.
            _host.Watchdog.Beat();
            _host.ForEachPlugin("Update", p => p.Update());

            // Every 60 frames, the engine sees how the world is going without asking for it.
            if (++_ticks >= 60)
            {
                _ticks = 0;
                _host.Node.SendStatus();
            }
        }

        public void Dispose() { }
    }
}
