using System;
using System.Diagnostics;
using System.Threading;
using Ignite.SE1;

namespace Ignite.SE1Host
{
    /// <summary>
    /// Reports the game thread when it stops ticking, without doing anything about it.
    /// </summary>
    /// <remarks>
    /// A frozen game is indistinguishable from a quiet one from the outside: the process is
    /// alive, nothing is logged, and the node sees nothing either. Stopping it would be the
    /// host making a decision for a server operator. Reporting it is the whole job.
    /// </remarks>
    internal sealed class Watchdog : IDisposable
    {
        private readonly Host _host;
        private readonly HostLog _log;
        private readonly TimeSpan _limit;
        /// <summary>
        /// The stopwatch is also the lock. Until the first Beat starts it, Check never reports, so
        /// a slow startup is not taken for a stall.
        /// </summary>
        private readonly Stopwatch _sinceBeat = new Stopwatch();
        private Timer _timer;
        private bool _reported;

        public Watchdog(Host host, HostLog log, int seconds)
        {
            _host = host;
            _log = log;
            _limit = TimeSpan.FromSeconds(seconds);
        }

        /// <summary>Begins watching. A zero limit switches it off entirely.</summary>
        public void Start()
        {
            if (_limit <= TimeSpan.Zero) return;
            // Checks run every 5 s, so a stall is reported up to 5 s after the limit passes.
            _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>Called once per tick, from the game thread.</summary>
        public void Beat()
        {
            lock (_sinceBeat)
            {
                if (_reported)
                {
                    _log.Info($"The game thread is ticking again after {_sinceBeat.Elapsed.TotalSeconds:0} s.");
                    // Elapsed is read before Restart, so both messages give the whole stall's
                    // length.
                    _host.Node.SendLog("info", $"The server recovered from a {_sinceBeat.Elapsed.TotalSeconds:0} s stall.");
                    _reported = false;
                }

                _sinceBeat.Restart();
            }
        }

        private void Check()
        {
            lock (_sinceBeat)
            {
                // Only a running server can stall: shutdown halts the tick loop on purpose.
                if (_reported || !_sinceBeat.IsRunning || _host.State != ServerState.Running) return;
                if (_sinceBeat.Elapsed < _limit) return;
                // Setting the flag under the lock means each stall is reported once. The logging
                // happens outside the lock so a slow log or node cannot hold up Beat.
                _reported = true;
            }

            // The message states the limit, not the actual stall, which may be up to 5 s longer.
            var message = $"The game thread has not ticked for {_limit.TotalSeconds:0} s. " +
                          "The server is frozen or doing something very slow; nothing is being stopped.";
            _log.Warn(message);
            _host.Node.SendLog("warn", message);
        }

        /// <inheritdoc />
        public void Dispose() => _timer?.Dispose();
    }
}
