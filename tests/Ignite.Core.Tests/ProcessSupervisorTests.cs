/*
 * Runs ProcessSupervisor against real /bin/sh children built by Shell, each with redirected input
 * and stop as its graceful stop command. The tests wait on the OutputReceived and Exited events
 * through TaskCompletionSource objects that keep only the first result. Each wait is bounded by
 * Patience, so a hung child fails the test instead of blocking it. The adoption test shares one
 * working directory across four supervisors, because the ignite.pid file in it decides which
 * process a new supervisor adopts.
 */
using System.Diagnostics;
using Ignite.Core.Supervision;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Core.Tests;

/// <summary>
/// The supervisor against real /bin/sh children: console input and output, the graceful stop, the
/// kill of a child (and its own children) that ignores it, and adoption after a restart.
/// </summary>
public sealed class ProcessSupervisorTests
{
    /// <summary>
    /// Upper bound on each wait in these tests; a wait longer than this makes WaitAsync throw
    /// TimeoutException, which fails the test.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    [UnixFact]
    public async Task Echoes_input_and_stops_by_its_stop_command()
    {
        await using var supervisor = NewSupervisor();
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raises the event, and TrySetResult turns every later line into a no-op.
        var echoed = new TaskCompletionSource<ProcessOutputLine>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource<ProcessExitInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        supervisor.OutputReceived += (_, line) => echoed.TrySetResult(line);
        supervisor.Exited += (_, info) => exited.TrySetResult(info);

        // The script echoes each input line with an echo: prefix and exits 0 on the line stop,
        // which is the spec's GracefulStopCommand, so the graceful path alone is enough to end it.
        var spec = Shell("""while read line; do [ "$line" = stop ] && exit 0; echo "echo:$line"; done""");
        await supervisor.StartAsync(spec, CancellationToken.None);

        Assert.True(await supervisor.SendInputAsync("hello", CancellationToken.None));
        var line = await echoed.Task.WaitAsync(Patience);
        Assert.Equal(("echo:hello", "stdout"), (line.Text, line.Stream));

        // StopAsync gets the spec so it can send its GracefulStopCommand, and the outer WaitAsync
        // bounds the whole stop.
        await supervisor.StopAsync(Patience, spec).WaitAsync(Patience);

        // Exit code 0 shows the script left through its stop line instead of being killed, and
        // WasRequested marks the exit as one StopAsync asked for.
        Assert.Equal(new ProcessExitInfo(0, WasRequested: true), await exited.Task.WaitAsync(Patience));
        Assert.False(supervisor.IsRunning);
    }

    [UnixFact]
    public async Task Kills_a_child_that_ignores_its_stop_command_with_its_children_after_the_grace()
    {
        await using var supervisor = NewSupervisor();
        var exited = new TaskCompletionSource<ProcessExitInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        supervisor.Exited += (_, info) => exited.TrySetResult(info);

        // The sleep holds the output pipe too: unless it dies with its parent, the exit never completes.
        var spec = Shell("sleep 300 & while read line; do :; done");
        await supervisor.StartAsync(spec, CancellationToken.None);

        // The script reads the stop line but never exits, so the stop must wait out this grace and
        // then kill.
        var grace = TimeSpan.FromMilliseconds(500);
        var clock = Stopwatch.StartNew();
        await supervisor.StopAsync(grace, spec).WaitAsync(Patience);

        // An elapsed time of at least the grace shows that the supervisor waited before it killed.
        Assert.True(clock.Elapsed >= grace);
        var info = await exited.Task.WaitAsync(Patience);
        Assert.True(info.WasRequested);
        // A nonzero code separates this kill from the graceful exit 0 of the first test.
        Assert.NotEqual(0, info.ExitCode);
    }

    [UnixFact]
    public async Task Adopts_only_the_process_it_left_running_and_says_false_when_nothing_starts()
    {
        // Each run gets its own directory, which holds the pid file, so the supervisors here see
        // only the pid files of this run.
        var directory = Directory.CreateTempSubdirectory("ignite-supervisor-").FullName;
        try
        {
            var spec = Shell("sleep 300", directory);

            var first = NewSupervisor();
            Assert.True(await first.AdoptOrStartAsync(spec, CancellationToken.None));
            // The pid is kept to check that the second supervisor adopts this same process instead
            // of starting a new one.
            var pid = first.ProcessId!.Value;
            // Disposing the first supervisor leaves its child running, and that child is what the
            // second supervisor must find.
            await first.DisposeAsync();

            await using (var second = NewSupervisor())
            {
                Assert.True(await second.AdoptOrStartAsync(spec, CancellationToken.None));
                Assert.Equal(pid, second.ProcessId);

                // Here the stop gets no spec, and sleep never reads its input, so the stop has to
                // end it once the 200 ms grace has passed.
                await second.StopAsync(TimeSpan.FromMilliseconds(200)).WaitAsync(Patience);
                Assert.False(second.IsRunning);
            }

            // A pid file naming a process that started at another time is a reused id, not ours.
            File.WriteAllText(Path.Combine(directory, "ignite.pid"), $"{Environment.ProcessId}\n2000-01-01T00:00:00.0000000Z\n");
            await using (var third = NewSupervisor())
            {
                // The pid file names this test process, which is alive, but its recorded start
                // time differs, so the supervisor starts a fresh child instead of adopting.
                Assert.True(await third.AdoptOrStartAsync(spec, CancellationToken.None));
                Assert.NotEqual(Environment.ProcessId, third.ProcessId);
                await third.StopAsync(TimeSpan.FromMilliseconds(200)).WaitAsync(Patience);
            }

            await using var fourth = NewSupervisor();
            // A FileName that does not exist makes the start fail, and AdoptOrStartAsync reports
            // the failure by returning false instead of throwing.
            Assert.False(await fourth.AdoptOrStartAsync(spec with { FileName = Path.Combine(directory, "missing") }, CancellationToken.None));
        }
        finally
        {
            // The recursive delete also removes the pid file.
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// NullLogger discards everything the supervisor logs.
    /// </summary>
    private static ProcessSupervisor NewSupervisor() => new(NullLogger<ProcessSupervisor>.Instance);

    /// <summary>
    /// Every child runs /bin/sh -c with the given script, an empty Environment map and redirected
    /// input, and stop is the line a graceful stop sends.
    /// </summary>
    private static ProcessLaunchSpec Shell(string script, string? directory = null) => new()
    {
        FileName = "/bin/sh",
        Arguments = ["-c", script],
        WorkingDirectory = directory ?? Path.GetTempPath(),
        Environment = new Dictionary<string, string>(),
        RedirectStandardInput = true,
        GracefulStopCommand = "stop",
    };

    /// <summary>The children are /bin/sh scripts, so these run on Linux and macOS only.</summary>
    private sealed class UnixFactAttribute : FactAttribute
    {
        public UnixFactAttribute()
        {
            // Setting Skip reports the test as skipped on Windows instead of failed.
            if (OperatingSystem.IsWindows()) Skip = "Needs /bin/sh.";
        }
    }
}
