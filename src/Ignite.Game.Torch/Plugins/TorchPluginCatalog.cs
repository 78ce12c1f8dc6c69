/*
 * Reads the torchapi.com plugin registry and downloads plugin archives through one shared
 * HttpClient, created by Http.Create with thirty seconds and sending a JSON Accept header.
 * AllAsync returns a parsed listing that it holds in static fields, guarded by a semaphore so
 * concurrent callers share one fetch. ParseList and ParseDetail are public and pure, turning the
 * registry JSON into listings and a plugin's detail JSON into a name, version and download
 * address. DownloadAsync then streams that address to a file, refusing HTML replies.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ignite.Core.Installation;

namespace Ignite.Game.Torch.Plugins;

/// <summary>
/// The plugins a Torch server can load, from the list torchapi.com publishes.
///
/// The listing is fetched once and kept for fifteen minutes.
/// </summary>
public static class TorchPluginCatalog
{
    private const string ListUrl = "https://torchapi.com/api/plugins/";
    private const string PluginUrl = "https://torchapi.com/api/plugins/search/{0}";

    /// <summary>The fallback when no entry for the latest version names a <c>url</c>.</summary>
    private const string DownloadUrl = "https://torchapi.com/plugin/download/{0}";

    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes( 15 );

    private static readonly HttpClient Client = Http.Create( TimeSpan.FromSeconds( 30 ) );

    /// <summary>
    /// Runs once, before the client is first used, so every request asks for JSON.
    /// </summary>
    static TorchPluginCatalog() => Client.DefaultRequestHeaders.Accept.Add( new MediaTypeWithQualityHeaderValue( "application/json" ) );

    /// <summary>
    /// Allows one caller at a time, so callers that find the cache stale wait and then reuse the
    /// first caller's result instead of each fetching.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new( 1, 1 );

    private static IReadOnlyList<GamePluginListing>? _cached;

    private static DateTimeOffset _cachedAt;

    public static async Task<IReadOnlyList<GamePluginListing>> AllAsync( CancellationToken ct = default )
    {
        await Gate.WaitAsync( ct );

        try
        {
            // If the fetch or parse throws, the old list and time stay as they were, the exception
            // reaches the caller, and the finally block still releases the gate.
            if ( _cached is not null && ( DateTimeOffset.UtcNow - _cachedAt ) < CacheFor )
            {
                return _cached;
            }

            _cached = ParseList( await Client.GetStringAsync( ListUrl, ct ) );
            _cachedAt = DateTimeOffset.UtcNow;

            return _cached;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Parses the registry that <c>GET /api/plugins/</c> returns.
    /// </summary>
    public static IReadOnlyList<GamePluginListing> ParseList( string json )
    {
        using JsonDocument document = JsonDocument.Parse( json );

        // A body without a "plugins" property yields an empty list; a "plugins" value that is not
        // an array makes EnumerateArray throw.
        if ( !document.RootElement.TryGetProperty( "plugins", out JsonElement plugins ) )
        {
            return [ ];
        }

        var listings = new List<GamePluginListing>();

        foreach ( JsonElement plugin in plugins.EnumerateArray() )
        {
            // Only a literal JSON true hides a plugin; a missing flag, false or the string "true"
            // does not.
            if ( Bool( plugin, "archived" ) || Bool( plugin, "private" ) )
            {
                continue;
            }

            // "guid" is preferred over "id", and entries whose id does not parse as a Guid are
            // skipped, since installs look plugins up by Guid.
            string? id = String( plugin, "guid" ) ?? String( plugin, "id" );

            if ( id is null || !Guid.TryParse( id, out _ ) )
            {
                continue;
            }

            // A missing name falls back to the id, and the short description is preferred over the
            // full one.
            listings.Add( new GamePluginListing(
                id,
                String( plugin, "name" ) ?? id,
                String( plugin, "author" ),
                Summarise( String( plugin, "short_description" ) ?? String( plugin, "description" ) ),
                String( plugin, "latestVersion" ),
                plugin.TryGetProperty( "downloads", out JsonElement downloads ) && downloads.TryGetInt64( out long count ) ? count : null ) );
        }

        // Most downloads first; a missing or non-integer count sorts as zero.
        return listings.OrderByDescending( l => l.Downloads ?? 0 ).ToList();
    }

    /// <summary>Markdown reduced to one line of plain text, cut at 280 characters.</summary>
    public static string? Summarise( string? markdown )
    {
        if ( string.IsNullOrWhiteSpace( markdown ) )
        {
            return null;
        }

        // Images are removed whole, links keep only their text, and markup characters are
        // stripped. For example, "## **Fast** [docs](x)" becomes "Fast docs".
        var text = Regex.Replace( markdown, @"!\[[^\]]*\]\([^)]*\)", "" );
        text = Regex.Replace( text, @"\[([^\]]*)\]\([^)]*\)", "$1" );
        text = Regex.Replace( text, @"[#*_`>|]+", "" );
        text = Regex.Replace( text, @"\s+", " " ).Trim();

        // 277 characters plus "..." gives at most 280, and trimming trailing spaces can make it
        // shorter.
        return text.Length <= 280 ? text : text[ ..277 ].TrimEnd() + "...";
    }

    /// <summary>The name, version and download address of a plugin's latest build.</summary>
    public static async Task<( string Name, string Version, string Url )> DetailAsync( Guid id, CancellationToken ct = default )
    {
        return ParseDetail( await Client.GetStringAsync( string.Format( PluginUrl, id ), ct ), id );
    }

    public static ( string Name, string Version, string Url ) ParseDetail( string json, Guid id )
    {
        using JsonDocument document = JsonDocument.Parse( json );
        JsonElement root = document.RootElement;

        string version = String( root, "latestVersion" ) ?? String( root, "latest_version" );
        // The fallback address is used unless an entry in "versions" matches the latest version
        // and has a non-empty url.
        string url = string.Format( DownloadUrl, id );

        if ( root.TryGetProperty( "versions", out JsonElement versions ) && versions.ValueKind == JsonValueKind.Array )
        {
            foreach ( JsonElement entry in versions.EnumerateArray() )
            {
                if ( String( entry, "version" ) == version && String( entry, "url" ) is { Length: > 0 } entryUrl )
                {
                    url = entryUrl;
                    break;
                }
            }
        }

        return ( String( root, "name" ) ?? id.ToString(), version, url );
    }

    public static async Task DownloadAsync( string url, string destination, CancellationToken ct = default )
    {
        using HttpResponseMessage response = await Client.GetAsync( url, HttpCompletionOption.ResponseHeadersRead, ct );

        response.EnsureSuccessStatusCode();

        // An HTML reply is rejected before the destination file is created, so no file is left
        // behind.
        if ( response.Content.Headers.ContentType?.MediaType is { } type && type.Contains( "html", StringComparison.OrdinalIgnoreCase ) )
        {
            throw new InvalidOperationException( "torchapi.com sent a web page instead of the plugin." );
        }

        await using FileStream file = File.Create( destination );
        await response.Content.CopyToAsync( file, ct );
    }

    /// <summary>
    /// A missing property, a non-string value and an empty string all give null, so callers can
    /// chain fallbacks with ??.
    /// </summary>
    private static string? String( JsonElement element, string name )
        => element.TryGetProperty( name, out JsonElement property ) && property.ValueKind == JsonValueKind.String
            ? property.GetString() is { Length: > 0 } text ? text : null
            : null;

    private static bool Bool( JsonElement element, string name )
        => element.TryGetProperty( name, out JsonElement property ) && property.ValueKind == JsonValueKind.True;
}
