using System.ComponentModel;
using System.Diagnostics;

namespace Ignite.Core.Supervision;

/// <summary>
/// Samples any process by id. CPU use is measured between one sample and the next, so the sampler
/// keeps the previous reading; a different process id starts over.
/// </summary>
public sealed class ProcessSampler
{
    private Reading? _last;

    /// <summary>The process's figures now, or <see langword="null"/> when it is gone or cannot be read.</summary>
    public ProcessStats? Sample(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var now = DateTime.UtcNow;
            var cpu = process.TotalProcessorTime;
            var workingSet = process.WorkingSet64;
            // StartTime is in local time, so it is compared with DateTime.Now.
            var uptime = DateTime.Now - process.StartTime;

            double? cpuPercent = null;
            // Needs an earlier reading of the same pid and some time having passed, which also
            // keeps the division off zero.
            if (_last is { } last && last.ProcessId == pid && now > last.At)
                cpuPercent = (cpu - last.Cpu) / (now - last.At) / Environment.ProcessorCount * 100;

            _last = new Reading(pid, cpu, now);
            return new ProcessStats(pid, workingSet, cpuPercent, uptime);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Not running (any more), or not ours to read.
            return null;
        }
    }

    /// <summary>Forgets the previous reading, so the next sample starts a new measurement.</summary>
    public void Reset() => _last = null;

    private sealed record Reading(int ProcessId, TimeSpan Cpu, DateTime At);
}
