using Ignite.Core.Installation;
using Microsoft.Extensions.Logging;

namespace Ignite.Game.Rust;

/// <summary>
/// Follows the log file RustDedicated writes at <c>-logfile</c>, handing on each line as it is written.
/// Started before the server, so it waits for the file to appear and reads it from its start (a file
/// already there is read from where it ends); a file that shrinks has been written anew and is read
/// from its start again.
/// </summary>
internal sealed class RustLogFollower : IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly CancellationTokenSource _stop = new();
    private readonly Task _following;

    private RustLogFollower(string path, Action<string> onLine, ILogger log)
    {
        // Taken before the server can write, so nothing it writes is missed. The reader of steamcmd's
        // console log does the same job: what was written since the last read.
        var file = SteamCmdConsoleLog.FromEnd(path);
        _following = Task.Run(() => FollowAsync(file, path, onLine, log, _stop.Token));
    }

    /// <summary>
    /// Starts following <paramref name="path"/>; <paramref name="onLine"/> is called from a background
    /// thread. Only the start is cancelled by <paramref name="cancellationToken"/>; disposing stops it.
    /// </summary>
    public static Task<RustLogFollower> StartAsync(string path, Action<string> onLine, ILogger log, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new RustLogFollower(path, onLine, log));
    }

    private static async Task FollowAsync(SteamCmdConsoleLog file, string path, Action<string> onLine, ILogger log, CancellationToken ct)
    {
        while (true)
        {
            // Once stopped, the file is read to its end once more: a server's last lines come just before it exits.
            var stopping = ct.IsCancellationRequested;
            foreach (var line in file.ReadNew())
            {
                try
                {
                    onLine(line);
                }
                catch (Exception exception)
                {
                    log.LogWarning(exception, "Handling a line of {Path} failed.", path);
                }
            }

            if (stopping)
                break;
            try
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _following.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _stop.Dispose();
    }
}
