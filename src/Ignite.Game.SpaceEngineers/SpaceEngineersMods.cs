namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The mods a Space Engineers world enables, which is the list the server loads on its next
/// start.
///
/// This edits the list inside the world's save.
/// </summary>
public sealed class SpaceEngineersMods : IGameMods
{
    SpaceEngineersServer _server;

    public SpaceEngineersMods(SpaceEngineersServer server)
    {
        _server = server;
    }

    const string NoWorld =
        "This server has no world yet. Start it once, or choose one in its settings.";

    /// <summary>The Steam app the workshop items belong to.</summary>
    public uint WorkshopAppId => 244850u;

    public Task<GameModList> ListAsync(CancellationToken ct = default)
    {
        var world = _server.WorldPath();
        if (world == null)
            return Task.FromResult(GameModList.None(NoWorld));

        WorldMods mods;
        try
        {
            mods = WorldMods.Load(world);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(GameModList.None(ex.Message));
        }

        // A non-null reason means the world cannot be edited in the server's current state; it
        // becomes the note and blocks changes.
        var refused = XmlConfig.Unavailable(_server.State());
        return Task.FromResult(new GameModList(
            mods.Mods(),
            CanChange: refused == null,
            Note: refused ?? $"From {Path.GetFileName(mods.Path)}. The server loads them, top first, on its next start."));
    }

    public Task<string> ApplyAsync(GameModChange change, CancellationToken ct = default)
    {
        if (XmlConfig.Unavailable(_server.State()) is { } readOnly)
            throw new InvalidOperationException(readOnly);

        var world = _server.WorldPath();
        if (world == null)
            throw new InvalidOperationException(NoWorld);

        // Unlike ListAsync, load errors here reach the caller.
        var mods = WorldMods.Load(world);
        var outcome = mods.Apply(change);
        // The server only reads the list on its next start, so a running server does not see this
        // change.
        mods.Save();
        return Task.FromResult(outcome);
    }
}
