using Ignite.Bridge;
using Keen.VRage.Core.Engine;
using Keen.VRage.Core.Worlds;
using Keen.VRage.Library.Filesystem.StorageManagers;

namespace Ignite.Se2Bridge.Game;

/// <summary>
/// World discovery.
/// </summary>
/// <remarks>
/// Walks every save the game knows about, skips external ones, and describes
/// each as a <see cref="BridgeWorld"/>, newest first.  A save that cannot be
/// described is still listed, marked as unreadable.
/// </remarks>
internal static class WorldEnumerator
{
	public static async Task<BridgeWorldList> ListAsync()
	{
		var result = new BridgeWorldList();

		try
		{
			await foreach (var container in SaveHelper.IterateAllSavesAsync())
			{
				// External saves are left out of the list.
				if (container.IsExternal)
					continue;

				try
				{
					result.Worlds.Add(Describe(container));
				}
				catch (Exception ex)
				{
					// One unreadable save must not blank the whole list.
					result.Worlds.Add(new BridgeWorld
					{
						Id = SafeId(container),
						Name = "(unreadable save)",
						Detail = ex.Message,
					});
				}
			}

			// Newest first. A world without a timestamp counts as 0, so it sorts after every save
			// dated after 1970.
			result.Worlds.Sort(
				static (a, b) => (b.SavedAtUnixMs ?? 0).CompareTo(a.SavedAtUnixMs ?? 0));
		}
		catch (Exception ex)
		{
			// A failure during iteration keeps the worlds already added, left unsorted, and
			// reports the error with them.
			result.Error = ex.Message;
		}

		return result;
	}

	private static BridgeWorld Describe(Container<WorldSessionSaveGameMetaData> container)
	{
		var meta = container.Meta;

		var tags = new List<string>();
		if (meta.PCU > 0)
			tags.Add($"{meta.PCU} PCU");
		if (meta.GameBuildNumber > 0)
			tags.Add($"build {meta.GameBuildNumber}");
		if (meta.UsedDebugMenu)
			tags.Add("debug menu used");

		// A blank display name falls back to the id. A disk size of zero or less, and an empty tag
		// list, both become null.
		return new BridgeWorld
		{
			Id = container.Id.ToString(),
			Name = string.IsNullOrWhiteSpace(meta.DisplayName) ? container.Id.ToString() : meta.DisplayName,
			SavedAtUnixMs = ToUnixMilliseconds(meta.SaveGameCreationTimeInTicks),
			SizeBytes = container.DiskSize > 0 ? container.DiskSize : null,
			Detail = tags.Count > 0 ? string.Join(", ", tags) : null,
		};
	}

	/// <summary>
	/// Called from inside a catch, so reading the id must not throw again.
	/// </summary>
	private static string SafeId(Container<WorldSessionSaveGameMetaData> container)
	{
		try { return container.Id.ToString(); }
		catch { return "(unknown)"; }
	}

	/// <summary>
	/// Converts the save's creation timestamp, read as UTC ticks, to unix
	/// milliseconds.
	/// </summary>
	/// <remarks>
	/// Values at or below zero, or beyond <see cref="DateTime.MaxValue"/>, give
	/// null, as does any value the conversion rejects.
	/// </remarks>
	private static long? ToUnixMilliseconds(long ticks)
	{
		if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
			return null;

		try
		{
			// Example: 621,355,968,000,000,000 ticks is the unix epoch and gives 0, and each
			// further 10,000 ticks adds 1 ms.
			var when = new DateTime(ticks, DateTimeKind.Utc);
			return new DateTimeOffset(when).ToUnixTimeMilliseconds();
		}
		catch (ArgumentOutOfRangeException)
		{
			return null;
		}
	}
}
