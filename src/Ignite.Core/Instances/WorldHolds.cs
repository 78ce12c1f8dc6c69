namespace Ignite.Core.Instances;

using System.Collections.Concurrent;

/// <summary>Which instance ids are busy, and with what.</summary>
public sealed class WorldHolds
{
    /// <summary>
    /// Ids are matched ignoring case, so "A" and "a" share one hold.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Claims the instance for the activity, failing when something else already has it.</summary>
    public IDisposable Take(string instanceId, string name, string activity)
    {
        // TryAdd is atomic, so only one caller wins. The holder may release before ActivityOf
        // runs, hence the "busy" fallback.
        if (!_held.TryAdd(instanceId, activity))
            throw new InvalidOperationException(
                $"'{name}' is {ActivityOf(instanceId) ?? "busy"}. Try again when that has finished.");
        return new Release(this, instanceId);
    }

    /// <summary>What currently has the instance, or <see langword="null"/> when nothing does.</summary>
    public string? ActivityOf(string instanceId) => _held.GetValueOrDefault(instanceId);

    private sealed class Release(WorldHolds owner, string instanceId) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Only the first Dispose removes the entry. A repeat cannot release a hold someone
            // else has taken since.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                owner._held.TryRemove(instanceId, out _);
        }
    }
}
