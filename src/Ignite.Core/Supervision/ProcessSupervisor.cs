using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Ignite.Core.Supervision;

/// <summary>
/// Runs one game server process: starts it (or re-adopts the one an earlier node run left running),
/// relays its output lines, writes its console input, reports its exit, stops it and samples its load.
/// </summary>
/// <remarks>
/// A stop writes the spec's <see cref="ProcessLaunchSpec.GracefulStopCommand"/> when it has one,
/// waits out the grace for the process to leave, then kills it with all its children. Disposing only
/// stops the watching: the process runs on, since a server is meant to outlive a restart of the node.
/// </remarks>
public sealed class ProcessSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Written into the working directory of a process <see cref="AdoptOrStartAsync"/> started: its id
    /// and start time, which together tell it from a later process that got the same id.
    /// </summary>
    private const string PidFileName = "ignite.pid";

    private readonly ILogger<ProcessSupervisor> _logger;
    private readonly ProcessSampler _sampler = new();
    /// <summary>
    /// One writer at a time, so lines sent at the same moment do not interleave on the input.
    /// </summary>
    private readonly SemaphoreSlim _input = new(1, 1);

    private Process? _process;
    private int _pid;
    private ProcessLaunchSpec? _spec;
    /// <summary>
    /// Always false for an adopted process, which has no input here.
    /// </summary>
    private bool _hasInput;
    private string? _pidFile;
    private Task _watcher = Task.CompletedTask;
    private CancellationTokenSource? _watching;
    /// <summary>
    /// Written on the watcher's thread and read on the callers' threads.
    /// </summary>
    private volatile bool _running;
    private volatile bool _stopRequested;

    public ProcessSupervisor(ILogger<ProcessSupervisor> logger) => _logger = logger;

    /// <summary>A line the process wrote to stdout or stderr (never for an adopted process).</summary>
    public event EventHandler<ProcessOutputLine>? OutputReceived;

    /// <summary>The process ended, after its last output line.</summary>
    public event EventHandler<ProcessExitInfo>? Exited;

    public bool IsRunning => _running;

    /// <summary>
    /// Null once the process has exited, even though _pid keeps its last value.
    /// </summary>
    public int? ProcessId => _running ? _pid : null;

    /// <summary>Starts the process; throws when it cannot be started or one is already running.</summary>
    public Task StartAsync(ProcessLaunchSpec spec, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Launch(spec, pidFile: null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-adopts the process a previous run started from this spec when it is still running, or else
    /// starts it and records it so a later run can adopt it. An adopted process is not our child: it
    /// has no output or input here, only its exit, stop and load. False when it could not be started.
    /// </summary>
    public Task<bool> AdoptOrStartAsync(ProcessLaunchSpec spec, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Already supervising: reported as success without looking at the pid file.
        if (_running) return Task.FromResult(true);

        var pidFile = Path.Combine(spec.WorkingDirectory, PidFileName);
        // Adopted only when both the id and the start time in the file match, so a later process
        // that reused the id is not taken.
        if (Survivor(pidFile) is { } survivor)
        {
            _logger.LogInformation("Adopted {File}, process {Pid}, which was left running.", spec.FileName, survivor.Id);
            // Not our child, so no output or input can be attached; only its exit is watched.
            Watch(survivor, spec, hasInput: false, pidFile);
            return Task.FromResult(true);
        }

        Process started;
        try
        {
            // Only a start failure reported by the OS becomes false; anything else goes to the
            // caller.
            started = Launch(spec, pidFile);
        }
        catch (Win32Exception ex)
        {
            _logger.LogError(ex, "Could not start {File}.", spec.FileName);
            return Task.FromResult(false);
        }

        try
        {
            var startedAt = started.StartTime.ToUniversalTime();
            // The id on the first line and the UTC start time in round-trip format on the second,
            // as Survivor reads them back.
            File.WriteAllText(pidFile, $"{started.Id}\n{startedAt.ToString("O", CultureInfo.InvariantCulture)}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The process still runs and is supervised; only adoption after a restart is lost.
            _logger.LogWarning(ex, "Could not write {PidFile}; the process will not be adopted after a restart.", pidFile);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Writes the stop command when there is one, gives the process <paramref name="graceTimeout"/> to
    /// leave, then kills it and its children. <paramref name="spec"/> defaults to the one it started with.
    /// Returns once the exit has been reported.
    /// </summary>
    public async Task StopAsync(TimeSpan graceTimeout, ProcessLaunchSpec? spec = null, CancellationToken ct = default)
    {
        var process = _process;
        // Nothing running: returns at once and raises no Exited.
        if (!_running || process is null) return;

        // Set before the stop command is sent, so the exit it causes is reported as requested.
        _stopRequested = true;
        // Captured now, because a start after the exit replaces _watcher.
        var watcher = _watcher;

        var command = (spec ?? _spec)?.GracefulStopCommand;
        // A failed write is only logged; the grace wait and the kill still follow.
        if (command is not null && !await SendInputAsync(command, ct).ConfigureAwait(false))
            _logger.LogDebug("Could not send '{Command}' to process {Pid}.", command, _pid);

        try
        {
            // Completes once the watcher has reported the exit. A timeout falls through to the
            // kill, while cancelling ct throws out of here.
            await watcher.WaitAsync(graceTimeout, ct).ConfigureAwait(false);
            return;
        }
        catch (TimeoutException)
        {
        }

        _logger.LogWarning("Process {Pid} did not exit within {Grace}; killing it and its children.", _pid, graceTimeout);
        try
        {
            // The whole tree, so the children the server started do not outlive it.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It exited on its own just now.
        }

        // Returns only after the watcher has raised Exited.
        await watcher.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one line to the process's console input. False when it is not running, was started
    /// without <see cref="ProcessLaunchSpec.RedirectStandardInput"/>, or its input has closed.
    /// </summary>
    public async Task<bool> SendInputAsync(string line, CancellationToken ct)
    {
        var process = _process;
        // _hasInput rules out both adopted processes and specs without RedirectStandardInput.
        if (!_running || !_hasInput || process is null) return false;

        await _input.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await process.StandardInput.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogDebug(ex, "Could not write to process {Pid}.", _pid);
            return false;
        }
        finally
        {
            _input.Release();
        }
    }

    /// <summary>The process's memory, CPU and uptime, or <see langword="null"/> when nothing is running.</summary>
    public ProcessStats? SampleStats() => _running ? _sampler.Sample(_pid) : null;

    /// <summary>Stops watching and relaying; the process, if running, is left to run.</summary>
    public async ValueTask DisposeAsync()
    {
        // The Process object of a running child is kept undisposed, so its output pipes stay open
        // (and drained) for as long as the node lives rather than breaking under the process.
        if (_process is { } process)
        {
            // Unhooked so nothing more is relayed, while the pipes keep being read.
            process.OutputDataReceived -= OnStdout;
            process.ErrorDataReceived -= OnStderr;
        }

        if (_watching is { } watching)
        {
            // The watcher returns early on cancellation, so no Exited is raised for a process left
            // running.
            await watching.CancelAsync().ConfigureAwait(false);
            // The watcher's own failure is not rethrown here.
            await _watcher.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            watching.Dispose();
        }

        _input.Dispose();
    }

    private Process Launch(ProcessLaunchSpec spec, string? pidFile)
    {
        // One process per supervisor at a time.
        if (_running)
            throw new InvalidOperationException($"{Path.GetFileName(spec.FileName)} is already running as process {_pid}.");

        var startInfo = new ProcessStartInfo
        {
            FileName = spec.FileName,
            WorkingDirectory = spec.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = spec.RedirectStandardInput,
        };
        foreach (var argument in spec.Arguments) startInfo.ArgumentList.Add(argument);
        // Applied on top of the inherited environment; a key in the spec replaces the node's
        // value.
        foreach (var (key, value) in spec.Environment) startInfo.Environment[key] = value;

        var process = new Process { StartInfo = startInfo };
        // Hooked up before reading begins below, so the very first lines reach OutputReceived.
        process.OutputDataReceived += OnStdout;
        process.ErrorDataReceived += OnStderr;

        _logger.LogInformation("Starting {File} {Arguments} in {Directory}.",
            spec.FileName, string.Join(' ', spec.Arguments), spec.WorkingDirectory);
        try
        {
            process.Start();
        }
        catch
        {
            // A process that never started is released here, and the supervisor's fields keep
            // their previous values.
            process.Dispose();
            throw;
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Watching begins only once both pipes are being read, and it sets _running.
        Watch(process, spec, spec.RedirectStandardInput, pidFile);
        return process;
    }

    private void Watch(Process process, ProcessLaunchSpec spec, bool hasInput, string? pidFile)
    {
        _process = process;
        _pid = process.Id;
        _spec = spec;
        _hasInput = hasInput;
        _pidFile = pidFile;
        // Reset for each process, so an earlier stop does not make this exit count as requested.
        _stopRequested = false;
        _running = true;

        // Each process gets a fresh token; the previous source is disposed here.
        _watching?.Dispose();
        _watching = new CancellationTokenSource();
        _watcher = WatchAsync(process, _watching.Token);
    }

    private async Task WatchAsync(Process process, CancellationToken ct)
    {
        try
        {
            // Also waits for the end of the redirected output, so Exited comes after the last line.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by DisposeAsync: the process runs on, so no exit is reported and the pid
            // file stays for a later adoption.
            return;
        }

        var exitCode = ExitCodeOf(process);
        // Read before _running goes false, since after that a new start may overwrite these
        // fields.
        var requested = _stopRequested;
        var pid = _pid;
        if (_pidFile is { } pidFile)
        {
            try
            {
                // Deleted only on a real exit, so a later run never tries to adopt a finished
                // process.
                File.Delete(pidFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not delete {PidFile}.", pidFile);
            }
        }

        // From here on a new start may reuse the fields.
        _running = false;
        process.Dispose();

        _logger.LogInformation("Process {Pid} exited with code {Code}{How}.",
            pid, exitCode, requested ? " as requested" : "");
        Exited?.Invoke(this, new ProcessExitInfo(exitCode, requested));
    }

    /// <summary>The process a pid file names, when it is still the same process.</summary>
    private static Process? Survivor(string pidFile)
    {
        if (!File.Exists(pidFile)) return null;

        var lines = File.ReadAllLines(pidFile);
        // A file that cannot be parsed counts as no survivor, and a fresh process is started,
        // which writes a new file.
        if (lines.Length < 2
            || !int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            || !DateTime.TryParse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startedAt))
            return null;

        Process? process = null;
        try
        {
            process = Process.GetProcessById(pid);
            // The start time has to match within one second of the recorded one; the OS may give
            // the same id to an unrelated process.
            if (!process.HasExited && (process.StartTime.ToUniversalTime() - startedAt).Duration() < TimeSpan.FromSeconds(1))
                return process;

            // Not the recorded process, so it is released rather than adopted.
            process.Dispose();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Gone, or not a process we may look at.
            process?.Dispose();
        }

        return null;
    }

    /// <summary>The exit code, or -1 where the platform does not give one (a process that is not our child on Linux).</summary>
    private static int ExitCodeOf(Process process)
    {
        try
        {
            return process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            return -1;
        }
    }

    private void OnStdout(object sender, DataReceivedEventArgs e) => Relay(e.Data, "stdout");

    private void OnStderr(object sender, DataReceivedEventArgs e) => Relay(e.Data, "stderr");

    private void Relay(string? text, string stream)
    {
        // Null marks the end of a stream and is not relayed.
        if (text is not null)
            OutputReceived?.Invoke(this, new ProcessOutputLine(text, stream, DateTimeOffset.UtcNow));
    }
}
