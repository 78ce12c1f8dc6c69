// Stands in for Space Engineers 2's client toolbar and building analytics (Keen.Game2.*), which the Ignite bridge guards.
using Keen.Game2.Client.UI.HUD.Toolbar.ToolbarState;
using Keen.Game2.Simulation.GameSystems.Toolbars;
using Keen.VRage.Library.Diagnostics;

namespace Keen.Game2.Simulation.GameSystems.Toolbars
{
    /// <summary>One slot of a toolbar: a block or tool the player can pick.</summary>
    public sealed class ToolbarTile;
}

namespace Keen.Game2.Client.UI.HUD.Toolbar.ToolbarState
{
    /// <summary>The player's toolbars and which tile is selected; empty until the player fills a toolbar.</summary>
    public sealed class PlayerToolbarStateSessionComponent
    {
        public List<List<ToolbarTile>> Tiles { get; } = [];

        public ToolbarSelection Selection { get; set; }
    }

    /// <summary>The selected toolbar (its index among the toolbars) and the tile in it.</summary>
    public struct ToolbarSelection
    {
        public int ToolbarIndexIndex;
        public int TileIndex;
    }
}

namespace Keen.Game2.Client.RuntimeSystems.Analytics.SessionComponents
{
    /// <summary>
    /// The client's building analytics: on leaving a session it reports the tile the player had selected, read
    /// straight from the toolbar state, so a selection that points at no tile (an empty toolbar) throws.
    /// </summary>
    public sealed class BuildingAnalyticsSessionComponent(PlayerToolbarStateSessionComponent toolbarState)
    {
        private readonly PlayerToolbarStateSessionComponent _toolbarState = toolbarState;

        internal void OnSessionLeft() =>
            Log.Info(GetToolbarTile() is null ? "Building analytics: no toolbar tile was selected." : "Building analytics: a toolbar tile was selected.");

        private ToolbarTile? GetToolbarTile() =>
            _toolbarState.Tiles[_toolbarState.Selection.ToolbarIndexIndex][_toolbarState.Selection.TileIndex];
    }
}
