using Keen.Game2.Client.RuntimeSystems.Analytics.SessionComponents;
using HarmonyLib;

namespace Ignite.Se2Bridge.Game;

/// <summary>
/// Stops the client from crashing when it leaves a joined session.
/// </summary>
/// <remarks>
/// <c>GetToolbarTile</c> reads the selected tile from the player's toolbar state.
/// The toolbar collection can be empty, or the selection can point outside it,
/// and indexing it then throws.  This prefix checks the selection first and
/// reports "no tile selected" whenever it does not point at an existing tile.
/// </remarks>
internal static class ToolbarAnalyticsPatch
{
	private static readonly Action<string> NoLog = _ => { };
	private static Action<string> _log = NoLog;

	public static void Apply(Harmony harmony, Action<string> log)
	{
		_log = log ?? NoLog;

		harmony.Patch(
			AccessTools.Method(typeof(BuildingAnalyticsSessionComponent), "GetToolbarTile"),
			prefix: new HarmonyMethod(AccessTools.Method(typeof(ToolbarAnalyticsPatch), nameof(BeforeGetToolbarTile))));

		_log("Toolbar analytics patched. Leaving a joined session no longer crashes on an empty toolbar.");
	}

	/// <summary>
	/// The four-underscore parameter is Harmony's injection of the private field _toolbarState.
	/// Returning true runs the original, and false skips it and returns __result.
	/// </summary>
	private static bool BeforeGetToolbarTile(
		Keen.Game2.Client.UI.HUD.Toolbar.ToolbarState.PlayerToolbarStateSessionComponent ____toolbarState,
		ref Keen.Game2.Simulation.GameSystems.Toolbars.ToolbarTile __result)
	{
		try
		{
			var tiles = ____toolbarState?.Tiles;
			if (tiles == null)
				return Skip(ref __result);

			var selection = ____toolbarState.Selection;
			// The indices are checked in the order the original uses them: the index into Tiles
			// first, then TileIndex within the chosen toolbar.
			if (selection.ToolbarIndexIndex < 0 || selection.ToolbarIndexIndex >= tiles.Count)
				return Skip(ref __result);

			var toolbar = tiles[selection.ToolbarIndexIndex];
			if (toolbar == null || selection.TileIndex < 0 || selection.TileIndex >= toolbar.Count)
				return Skip(ref __result);

			return true;
		}
		catch (Exception ex)
		{
			_log("Could not read the toolbar selection, reporting no tile: " + ex.Message);
			// A failure inside the check also skips the original, so the caller gets "no tile"
			// instead of an exception.
			return Skip(ref __result);
		}
	}

	private static bool Skip(ref Keen.Game2.Simulation.GameSystems.Toolbars.ToolbarTile result)
	{
		// Null is the "no tile selected" answer whenever the original is skipped.
		result = null;
		return false;
	}
}
