/*
 * Manages the Torch plugins of one server through three sources: the torchapi.com catalog for
 * browsing and installing, the Plugins folder for what is installed and registered, and the bridge
 * for what the running server has loaded and for plugin settings. Listing joins a folder scan, the
 * registered set and the bridge's loaded set, and flags any plugin whose running state differs
 * from its registration. Install downloads to a temporary file, checks that the archive's manifest
 * names the requested id, then replaces older zips of that id and registers the new one. Remove
 * and enable change registration first, so what Torch loads next follows that registration.
 * Settings calls are forwarded to the bridge only once the checks in Unconfigurable pass.
 */
using System.IO.Compression;
using System.Text.Json;
using Ignite.Bridge;
using Ignite.Game.SpaceEngineers;

namespace Ignite.Game.Torch.Plugins;

/// <summary>
/// Torch plugins. Installing, removing and switching them on or off works on the files in the Plugins folder;
/// browsing reads the list torchapi.com publishes, and a plugin's settings are read and saved through the
/// bridge to the running server. A change made while the server runs takes effect the next time it starts.
/// </summary>
internal sealed class TorchGamePlugins : IGamePluginManager
{
    private readonly TorchPluginFolder folder;
    private readonly SpaceEngineersBridgeClient bridge;
    /// <summary>
    /// A delegate rather than a value, so each call sees the server's current state instead of the
    /// state at construction.
    /// </summary>
    private readonly Func<GameServerState> state;
    /// <summary>
    /// Also read on every call; when false, the bridge is never asked for loaded plugins or
    /// settings.
    /// </summary>
    private readonly Func<bool> bridgeCanConfigure;

    /// <summary>
    /// Shown to the user whenever the files on disk no longer match what the running server has
    /// loaded.
    /// </summary>
    private const string NextStart = "Takes effect the next time this server starts.";

    public TorchGamePlugins(
        TorchPluginFolder folder,
        SpaceEngineersBridgeClient bridge,
        Func<GameServerState> state,
        Func<bool> bridgeCanConfigure )
    {
        this.folder = folder;
        this.bridge = bridge;
        this.state = state;
        this.bridgeCanConfigure = bridgeCanConfigure;
    }

    public string DisplayName => "Torch Plugins";

    public async Task<IReadOnlyList<GamePluginListing>> BrowseAsync( string? search, CancellationToken ct = default )
    {
        IReadOnlyList<GamePluginListing> all;

        try
        {
            all = await TorchPluginCatalog.AllAsync( ct );
        }
        catch ( Exception exception ) when ( exception is HttpRequestException or TaskCanceledException or JsonException )
        {
            throw new InvalidOperationException( "Could not reach torchapi.com: " + exception.Message, exception );
        }

        if ( string.IsNullOrWhiteSpace( search ) )
        {
            return all;
        }

        // The term is trimmed before matching, so "  quantum " matches a name containing
        // "quantum". A plugin matches if its name, author or description contains the term,
        // ignoring case; a missing author or description counts as no match.
        string term = search.Trim();

        return all.Where( p => p.Name.Contains( term, StringComparison.OrdinalIgnoreCase )
                               || ( p.Author?.Contains( term, StringComparison.OrdinalIgnoreCase ) ?? false )
                               || ( p.Description?.Contains( term, StringComparison.OrdinalIgnoreCase ) ?? false ) )
            .ToList();
    }

    public async Task<IReadOnlyList<InstalledGamePlugin>> ListInstalledAsync( CancellationToken ct = default )
    {
        IReadOnlyList<TorchPluginFile> files = folder.Scan();
        IReadOnlySet<Guid> registered = folder.Registered();
        // Null means the bridge could not say what is loaded; every plugin's isLoaded is then
        // unknown rather than false.
        HashSet<string>? loaded = await LoadedAsync( ct );

        return files
            .OrderBy( f => f.Name, StringComparer.OrdinalIgnoreCase )
            .Select( f =>
            {
                // An unpacked plugin always counts as enabled because Torch loads it anyway; a zip
                // counts only while its id is registered.
                bool serverCopy = !f.IsZip || registered.Contains( f.Id );
                bool? isLoaded = loaded is null ? null : loaded.Contains( f.Id.ToString() );
                string? note = null;

                if ( !f.IsZip )
                {
                    note = "Unpacked in the Plugins folder, so it always loads and is managed by hand.";
                }
                else if ( isLoaded is not null && isLoaded.Value != serverCopy )
                {
                    note = NextStart;
                }

                return new InstalledGamePlugin(
                    f.Id.ToString(), f.Name, f.Version, serverCopy, isLoaded, f.IsZip, note );
            } )
            .ToList();
    }

    public async Task<InstalledGamePlugin> InstallAsync( string pluginId, CancellationToken ct = default )
    {
        Guid id = ParseId( pluginId );

        ( string name, string version, string url ) = await TorchPluginCatalog.DetailAsync( id, ct );

        Directory.CreateDirectory( folder.PluginsPath );

        // The download goes to a separate "<id>.download" name so a half-written file never takes
        // the final zip name; the finally block removes it on any failure.
        var partial = Path.Combine( folder.PluginsPath, $"{id:N}.download" );

        try
        {
            await TorchPluginCatalog.DownloadAsync( url, partial, ct );

            // Opening the archive also rejects a file that is not a zip, because ZipFile.OpenRead
            // throws before any manifest lookup.
            if ( ManifestOf( partial ) is not { } manifest )
            {
                throw new InvalidOperationException( "The download for " + name + " is not a Torch plugin: it has no manifest." );
            }

            // Nothing on disk has changed yet, so refusing here leaves the existing install
            // untouched.
            if ( manifest.Id != id )
            {
                throw new InvalidOperationException(
                    $"torchapi.com sent {manifest.Name} ({manifest.Id}) when {name} ({id}) was asked for. Nothing was installed." );
            }

            // Older zips of the same id are deleted only after the new download has been verified;
            // unpacked copies are left alone.
            foreach ( TorchPluginFile old in folder.Scan().Where( f => f.Id == id && f.IsZip ) )
            {
                File.Delete( old.Path );
            }

            var target = Path.Combine( folder.PluginsPath, SafeFileName( name ) + ".zip" );

            // The older zips of this id are already gone, so an existing file here belongs to
            // something else. For example, "Essentials.zip" is taken, so the new file becomes
            // "Essentials (<32 hex digits>).zip".
            if ( File.Exists( target ) )
            {
                target = Path.Combine( folder.PluginsPath, $"{SafeFileName( name )} ({id:N}).zip" );
            }

            File.Move( partial, target );
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this deletes only what
            // a failed step left behind.
            if ( File.Exists( partial ) )
            {
                File.Delete( partial );
            }
        }

        // Registration happens only after the file is in place; any exception above skips it, so a
        // failed install is never registered.
        folder.SetRegistered( id, true );
        folder.Want( id, true );

        // The loaded state is unknown until the server reports it, and the new plugin is loaded
        // only at the next start if the server is running or starting.
        return new InstalledGamePlugin( id.ToString(), name, version, true, null, true, IsRunning ? NextStart : null );
    }

    public Task RemoveAsync( string pluginId, CancellationToken ct = default )
    {
        Guid id = ParseId( pluginId );
        // Throws if the id is not installed or is unpacked, before any registration changes.
        TorchPluginFile plugin = Managed( id );

        // Unregistering comes before the delete, so a file that cannot be deleted still will not
        // load; Want is cleared with null rather than set to false.
        folder.SetRegistered( id, false );
        folder.Want( id, null );

        try
        {
            File.Delete( plugin.Path );
        }
        catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
        {
            throw new InvalidOperationException( plugin.Name + " is unregistered and will not load again, but its file could not be deleted: " + exception.Message, exception );
        }

        return Task.CompletedTask;
    }

    public Task SetEnabledAsync( string pluginId, bool enabled, CancellationToken ct = default )
    {
        Guid id = ParseId( pluginId );

        // Called only for its checks; the returned file is not needed.
        Managed( id );
        folder.SetRegistered( id, enabled );
        folder.Want( id, enabled );

        return Task.CompletedTask;
    }

    public async Task<GameSettingsView> GetConfigAsync( string pluginId, CancellationToken ct = default )
    {
        // The parsed Guid is discarded; this only rejects malformed ids before the original string
        // is sent to the bridge.
        ParseId( pluginId );

        if ( Unconfigurable() is { } why )
        {
            return GameSettingsView.None( why );
        }

        BridgeCommandResult result = await bridge.AskAsync(
            "getPluginConfig",
            new BridgePluginRequest { Id = pluginId },
            TimeSpan.FromSeconds( 15 ),
            ct );

        if ( !result.Success )
        {
            return GameSettingsView.None( result.Output ?? "Torch could not describe this plugin's settings." );
        }

        // A successful reply without data is treated as a config with no fields and no error.
        BridgePluginConfig config = result.DataAs<BridgePluginConfig>() ?? new BridgePluginConfig();

        // An error reported by the bridge wins over any fields. Otherwise, an unknown field kind
        // becomes Text, a blank group becomes "Settings", and each choice string is passed as both
        // arguments of SettingChoice.
        return config.Error is { } error
            ? GameSettingsView.None( error, config.Location )
            : new GameSettingsView(
                config.Fields.Select( f => new SettingDefinition
                {
                    Key = f.Key,
                    Label = f.Label,
                    Kind = f.Kind switch
                    {
                        "boolean" => SettingKind.Boolean,
                        "integer" => SettingKind.Integer,
                        "number" => SettingKind.Number,
                        "choice" => SettingKind.Choice,
                        _ => SettingKind.Text
                    },
                    Description = f.Description,
                    Group = string.IsNullOrWhiteSpace( f.Group ) ? "Settings" : f.Group,
                    Choices = f.Choices.Select( c => new SettingChoice( c, c ) ).ToList(),
                    RequiresRestart = false
                } ).ToList(),
                config.Values,
                Location: config.Location,
                Unsupported: config.Unsupported );
    }

    public async Task SaveConfigAsync(
        string pluginId,
        IReadOnlyDictionary<string, string> values,
        CancellationToken ct = default )
    {
        ParseId( pluginId );

        if ( Unconfigurable() is { } why )
        {
            throw new InvalidOperationException( why );
        }

        BridgeCommandResult result = await bridge.AskAsync(
            "setPluginConfig",
            new BridgePluginRequest { Id = pluginId, Values = new Dictionary<string, string>( values ) },
            TimeSpan.FromSeconds( 15 ),
            ct );

        if ( !result.Success )
        {
            throw new InvalidOperationException( result.Output ?? "Torch did not save the settings." );
        }
    }

    /// <summary>
    /// Includes Starting, unlike Unconfigurable, which requires Running exactly.
    /// </summary>
    private bool IsRunning => state() is GameServerState.Running or GameServerState.Starting;

    /// <summary>
    /// Returns the first reason settings cannot be used, checked in order: server running, bridge
    /// connected, bridge capable. Null means the bridge may be asked.
    /// </summary>
    private string? Unconfigurable()
    {
        if ( state() != GameServerState.Running )
        {
            return "Plugin settings are read from the running server. Start it to edit them here.";
        }

        if ( !bridge.Connected )
        {
            return "The Ignite bridge is not connected, so plugin settings cannot be read.";
        }

        if ( !bridgeCanConfigure() )
        {
            return "This Torch has an older Ignite bridge that cannot read plugin settings. Rebuild the bridge and copy it into Plugins\\IgniteBridge.";
        }

        return null;
    }

    /// <summary>
    /// Asks the bridge which plugin ids are loaded, waiting at most five seconds. Any of the caught
    /// failures, an unsuccessful reply or missing data gives null instead of an error, so listing
    /// still works.
    /// </summary>
    private async Task<HashSet<string>?> LoadedAsync( CancellationToken ct )
    {
        if ( !bridge.Connected || !bridgeCanConfigure() )
        {
            return null;
        }

        try
        {
            BridgeCommandResult result = await bridge.AskAsync( "listPlugins", new { },
                TimeSpan.FromSeconds( 5 ), ct );

            return result.Success && result.DataAs<BridgePluginList>() is { } list
                ? list.Plugins.Select( p => p.Id ).ToHashSet( StringComparer.OrdinalIgnoreCase )
                : null;
        }
        catch ( Exception exception ) when ( exception is TimeoutException or IOException or InvalidOperationException )
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up the first scanned file with this id and allows only zips, because unpacked plugins
    /// load regardless of registration.
    /// </summary>
    private TorchPluginFile Managed( Guid id )
    {
        TorchPluginFile plugin = folder.Scan().FirstOrDefault( f => f.Id == id )
            ?? throw new InvalidOperationException( $"No plugin {id} is installed." );

        if ( !plugin.IsZip )
        {
            throw new InvalidOperationException( plugin.Name + " is unpacked in the Plugins folder. Torch loads those regardless of its settings, so it can only be removed by hand." );
        }

        return plugin;
    }

    private static ( Guid Id, string Name, string Version )? ManifestOf( string zip )
    {
        using ZipArchive archive = ZipFile.OpenRead( zip );

        // Only an entry whose full path is "manifest.xml", ignoring case, matches, so a manifest
        // inside a subfolder is not found.
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault( e => string.Equals( e.FullName, "manifest.xml", StringComparison.OrdinalIgnoreCase ) );

        if ( entry is null )
        {
            return null;
        }

        using Stream stream = entry.Open();
        return TorchPluginFolder.ReadManifest( stream );
    }

    private static Guid ParseId( string pluginId )
        => Guid.TryParse( pluginId, out Guid id ) ? id : throw new ArgumentException( $"'{pluginId}' is not a Torch plugin id.", nameof( pluginId ) );

    /// <summary>
    /// Each invalid file-name character becomes '_' and the result is trimmed. For example, "A/B "
    /// becomes "A_B", and a name that trims to nothing becomes "plugin".
    /// </summary>
    private static string SafeFileName( string name )
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        var safe = new string( name.Select( c => invalid.Contains( c ) ? '_' : c ).ToArray() ).Trim();

        return safe.Length > 0 ? safe : "plugin";
    }
}
