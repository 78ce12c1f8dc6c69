using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ignite.Core.Installation;

namespace Ignite.Game.Rust.Oxide;

/// <summary>One plugin from the Oxide catalogue, with its download.</summary>
internal sealed record UmodPlugin(GamePluginListing Listing, string Name, string DownloadUrl, string? Sha1);

/// <summary>
/// The Oxide plugin catalogue, over the same anonymous JSON the web site uses.
///
/// Only plugins with a downloadable build are listed.
/// </summary>
internal static partial class OxideCatalog
{
    // uMod's own search page, sorted by installs.
    private const string SearchUrl = "https://umod.org/plugins/search.json" +
        "?query={0}&page={1}&sort=downloads&sortdir=desc&categories%5B%5D=rust";

    /// <summary>Pages of results fetched for one query.</summary>
    private const int Pages = 3;

    /// <summary>How long the results of one query are reused.</summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);

    private static readonly HttpClient Client = Http.Create(timeout: TimeSpan.FromSeconds(30));
    /// <summary>
    /// Shared by every server and keyed by the trimmed query. Gate guards it because Dictionary is
    /// not thread-safe. Expired entries are replaced on the next miss, never removed.
    /// </summary>
    private static readonly Dictionary<string, (DateTimeOffset At, IReadOnlyList<UmodPlugin> Plugins)> Cache = [];
    private static readonly Lock Gate = new();

    public static async Task<IReadOnlyList<UmodPlugin>> SearchAsync(string? query, CancellationToken ct = default)
    {
        // A null query and a blank one share the "" entry.
        string key = query?.Trim() ?? "";
        lock (Gate)
        {
            // The lock is not held across the fetch. Two concurrent misses for the same key both
            // fetch, and the later write wins.
            if (Cache.TryGetValue(key, out var cached) && DateTimeOffset.UtcNow - cached.At < CacheFor)
                return cached.Plugins;
        }

        // Pages are fetched in parallel. If any one fails, the whole search throws and nothing is
        // cached.
        string[] pages = await Task.WhenAll(Enumerable.Range(1, Pages)
            .Select(page => Client.GetStringAsync(string.Format(SearchUrl, Uri.EscapeDataString(key), page), ct)));

        // DistinctBy keeps the first occurrence, so a plugin repeated across pages keeps its
        // earliest position.
        var plugins = pages.SelectMany(Parse).DistinctBy(p => p.Name).ToList();
        lock (Gate)
            Cache[key] = (DateTimeOffset.UtcNow, plugins);
        return plugins;
    }

    /// <summary>The plugin with this exact name, from an Oxide Plugins setting. Null when it is not in the catalogue.</summary>
    public static async Task<UmodPlugin?> FindAsync(string name, CancellationToken ct = default)
        => (await SearchAsync(name, ct)).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<UmodPlugin> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // A body without "data" gives an empty list rather than an error.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data))
            return [];

        var plugins = new List<UmodPlugin>();
        foreach (JsonElement item in data.EnumerateArray())
        {
            string? name = String(item, "name");
            string? download = String(item, "download_url");
            // The name becomes a file name, so entries that are not plain class names are dropped,
            // along with those without a download.
            if (name is null || !IsFileName(name) || download is null)
                continue;

            plugins.Add(new UmodPlugin(
                new GamePluginListing(
                    Id: name,
                    Name: String(item, "title") ?? name,
                    Author: String(item, "author") ?? "",
                    Description: String(item, "description") ?? "",
                    LatestVersion: String(item, "latest_release_version") ?? "",
                    Downloads: item.TryGetProperty("downloads", out JsonElement downloads) && downloads.TryGetInt64(out long installs)
                        ? installs
                        : null,
                    InfoUrl: String(item, "url")),
                name, download, String(item, "latest_release_version_checksum")));
        }
        return plugins;
    }

    /// <summary>
    /// The name the server loads the plugin by: a C# class name, nothing more.
    /// </summary>
    public static bool IsFileName(string name) => ClassName().IsMatch(name);

    /// <summary>
    /// Empty strings count as absent, so "title": "" falls back to the name.
    /// </summary>
    private static string? String(JsonElement item, string property)
        => item.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text ? text : null
            : null;

    /// <summary>
    /// Starts with a letter or underscore and has at most 100 characters, all letters, digits or
    /// underscores. So no dots or path separators can reach a file path.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,99}$")]
    private static partial Regex ClassName();
}
