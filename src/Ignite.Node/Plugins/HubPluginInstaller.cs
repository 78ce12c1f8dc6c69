/*
 * Fetches plugin listings and details from a library endpoint over HTTP, downloads a chosen zip
 * build under a size cap and a SHA-256 check, unpacks it into a hidden staging folder and renames
 * that folder to the manifest's id, with an origin file beside it. InstallAsync and Remove only
 * write under the staged directory; the static ApplyStaged is what changes the live plugins
 * directory, first deleting folders that have a removal marker, then moving each staged folder
 * over the live one. Installed merges the live folders, the staged folders and the markers into
 * one list, so a caller sees what the next start will do.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ignite.Core;
using Ignite.Node.Configuration;
using Ignite.Plugins;
using Microsoft.Extensions.Logging;

namespace Ignite.Node.Plugins;

// Installs plugins from the plugin library. A download is unpacked into a staging folder under
// Paths.StagedPluginsDirectory; ApplyStaged moves it over Paths.PluginsDirectory at startup,
// before anything is loaded.
public sealed partial class HubPluginInstaller
{
    /// <summary>
    /// Used by every instance that was not handed a client, so they share one connection pool; the
    /// two-minute timeout bounds each request.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(2) };

    // Reading is lenient: a comment or a stray trailing comma in a hand-edited manifest must not
    // keep a plugin off the node.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly IgniteNodePaths _paths;
    private readonly HubPluginsConfig _config;
    private readonly ILogger<HubPluginInstaller> _logger;
    /// <summary>
    /// Optional; when null, the Http property falls back to Shared.
    /// </summary>
    private readonly HttpClient? _http;

    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes; DownloadAsync stops as soon as its running byte count
    /// passes this.
    /// </summary>
    public const long MaxDownloadBytes = 32 * 1024 * 1024;

    // The sum of the sizes the archive's own headers claim, checked while unpacking.
    public const long MaxUnpackedBytes = 256 * 1024 * 1024;

    // What the library knows of a plugin installed from it, kept next to the plugin's files.
    public const string OriginFile = ".hub.json";

    /// <summary>
    /// Unpack looks for this at the archive root or one folder deep; Manifests and ApplyStaged look
    /// for it in each plugin folder.
    /// </summary>
    private const string ManifestName = "ignite.plugin.json";

    /// <summary>
    /// A marker is the id plus this suffix in the staged directory; ApplyStaged gets the id back
    /// with GetFileNameWithoutExtension, so "my.plugin.remove" gives "my.plugin".
    /// </summary>
    private const string RemovalMarkerSuffix = ".remove";

    public HubPluginInstaller(IgniteNodePaths paths, HubPluginsConfig config, ILogger<HubPluginInstaller> logger, HttpClient? http = null)
    {
        _paths = paths;
        _config = config;
        _logger = logger;
        _http = http;
    }

    private HttpClient Http => _http ?? Shared;

    /// <summary>
    /// Trailing slashes are trimmed so that an endpoint configured with a final '/' still gets
    /// exactly one slash before "plugins".
    /// </summary>
    private string Endpoint => _config.Endpoint.TrimEnd('/');

    public string LibraryEndpoint => Endpoint;

    public async Task<IReadOnlyList<HubPlugin>> BrowseAsync(string game, CancellationToken ct = default)
    {
        // An empty or whitespace game means no filter; otherwise the game is escaped as a query
        // value.
        var url = Endpoint + "/plugins" + (string.IsNullOrWhiteSpace(game) ? "" : "?game=" + Uri.EscapeDataString(game));
        // A body that is JSON null gives an empty list rather than null.
        return await Http.GetFromJsonAsync<List<HubPlugin>>(url, Json, ct) ?? [];
    }

    public async Task<HubPluginDetails> DetailsAsync(string slug, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(Endpoint + "/plugins/" + Uri.EscapeDataString(slug), ct);
        // A 404 becomes an ArgumentException so an unknown slug reads as bad input; any other
        // failing status throws from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new ArgumentException($"The plugin library has no plugin '{slug}'.");
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<HubPluginDetails>(Json, ct)
            ?? throw new InvalidOperationException("The plugin library answered with nothing.");
    }

    // version: null takes the first version the library lists.
    public async Task<InstalledPlugin> InstallAsync(string slug, string? version, CancellationToken ct = default)
    {
        var details = await DetailsAsync(slug, ct);
        // A requested version must equal the listed string exactly, so "1.0" does not match
        // "1.0.0".
        var build = version is null
            ? details.Versions.FirstOrDefault()
            : details.Versions.FirstOrDefault(v => v.Version == version);
        if (build is null)
        {
            throw new ArgumentException(version is null
                ? $"'{details.Name}' has no published version yet."
                : $"'{details.Name}' has no version {version}.");
        }
        if (build.Kind != "zip")
        {
            throw new InvalidOperationException(
                $"'{details.Name}' {build.Version} was published as a bare .{build.Kind}, which carries no " +
                $"{ManifestName}. A node installs plugins published as a zip with the manifest inside.");
        }

        Directory.CreateDirectory(_paths.StagedPluginsDirectory);
        // Both temporary names start with '.', which Manifests and ApplyStaged skip, so a
        // half-done download or unpack is never listed or installed; the GUIDs keep two installs
        // running at once apart.
        var download = Path.Combine(_paths.StagedPluginsDirectory, $".{Guid.NewGuid():N}.download");
        var unpacked = Path.Combine(_paths.StagedPluginsDirectory, $".{Guid.NewGuid():N}.part");
        try
        {
            // Throws on an oversized download or a hash mismatch; the finally below still removes
            // the partial file.
            await DownloadAsync(DownloadUri(build.Download), download, build.Sha256, ct);
            PluginManifest manifest;
            await using (var archive = File.OpenRead(download))
            {
                // The archive stream is closed when this block ends, before the finally tries to
                // delete the download file.
                manifest = Unpack(archive, unpacked);
            }

            // The staged folder is named by the manifest id, not the slug; Unpack has already
            // checked the id with IsSafeId, so this path stays inside the staged directory.
            var staged = Path.Combine(_paths.StagedPluginsDirectory, manifest.Id);
            // An earlier staged copy of the same id is replaced, so only the latest install is
            // applied.
            if (Directory.Exists(staged))
            {
                Directory.Delete(staged, true);
            }
            // After the move the .part folder no longer exists, so the cleanup in finally skips
            // it.
            Directory.Move(unpacked, staged);
            // Installed reads this file back to report the library slug and version next to the
            // manifest's own.
            await File.WriteAllTextAsync(
                Path.Combine(staged, OriginFile),
                JsonSerializer.Serialize(new Origin(details.Slug, build.Version, build.Sha256, DateTimeOffset.UtcNow), Json),
                ct);

            // In case this follows a `plugins remove` that has not been applied yet.
            File.Delete(RemovalMarker(manifest.Id));

            _logger.LogInformation(
                "Staged plugin '{Id}' {Version} from the library ({Slug}); it is put in place at the next start.",
                manifest.Id, manifest.Version, details.Slug);
            // Read back through Installed so the result carries its pending state, "install" or
            // "update".
            return Installed().First(p => p.Id.Equals(manifest.Id, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Runs on success too: the downloaded zip is never kept once unpacked.
            TryDelete(download);
            if (Directory.Exists(unpacked))
            {
                TryDeleteDirectory(unpacked);
            }
        }
    }

    public InstalledPlugin? Remove(string id)
    {
        // The id is checked before it is used in a path, so it cannot name a folder outside the
        // two directories.
        if (!IsSafeId(id))
        {
            throw new ArgumentException($"'{id}' is not a plugin id.");
        }
        var staged = Path.Combine(_paths.StagedPluginsDirectory, id);
        var installed = Path.Combine(_paths.PluginsDirectory, id);
        if (!Directory.Exists(staged) && !Directory.Exists(installed))
        {
            throw new ArgumentException($"No plugin '{id}' is installed.");
        }
        // A staged copy was never live, so it is deleted at once.
        if (Directory.Exists(staged))
        {
            Directory.Delete(staged, true);
        }
        // A live copy is only marked here; ApplyStaged deletes it at the next start.
        if (Directory.Exists(installed))
        {
            Directory.CreateDirectory(_paths.StagedPluginsDirectory);
            File.WriteAllText(RemovalMarker(id), DateTimeOffset.UtcNow.ToString("O"));
        }
        _logger.LogInformation("Plugin '{Id}' is removed at the next start.", id);
        // Gives null when only a staged copy existed, since it is now gone; otherwise the entry
        // comes back with Pending "remove".
        return Installed().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<InstalledPlugin> Installed()
    {
        // Ids compare case-insensitively, so "Foo" live and "foo" staged merge into one entry.
        var byId = new Dictionary<string, InstalledPlugin>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, manifest) in Manifests(_paths.PluginsDirectory))
        {
            var origin = ReadOrigin(dir);
            // Live plugins go in first with no pending state, so the staged pass can see what is
            // already there.
            byId[manifest.Id] = new InstalledPlugin(manifest.Id, manifest.Name, manifest.Version, origin?.Slug, origin?.Version, null, null);
        }
        foreach (var (dir, manifest) in Manifests(_paths.StagedPluginsDirectory))
        {
            var origin = ReadOrigin(dir);
            // A staged copy over a live one is an "update": live 1.0 with staged 1.1 gives Version
            // 1.0 and PendingVersion 1.1. A staged copy alone is an "install" with Version null.
            byId[manifest.Id] = byId.TryGetValue(manifest.Id, out var current)
                ? current with { Pending = "update", PendingVersion = manifest.Version, HubSlug = origin?.Slug ?? current.HubSlug }
                : new InstalledPlugin(manifest.Id, manifest.Name, null, origin?.Slug, origin?.Version, "install", manifest.Version);
        }
        // A .remove marker is a removal waiting on the next start.
        foreach (var (id, plugin) in byId.ToList())
        {
            if (File.Exists(RemovalMarker(id)))
            {
                // byId is written inside a loop over a ToList snapshot, since changing the
                // dictionary while enumerating it directly would throw. A marker only shows for an
                // id already in byId.
                byId[id] = plugin with { Pending = "remove", PendingVersion = null };
            }
        }
        // Sorted by display name, not id.
        return byId.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Puts staged removals, installs and updates in place. Called before the plugin loader runs;
    // a change that fails is logged and tried again at the next start.
    public static IReadOnlyList<string> ApplyStaged(IgniteNodePaths paths, ILogger logger)
    {
        var staged = paths.StagedPluginsDirectory;
        if (!Directory.Exists(staged))
        {
            // With no staged directory there is nothing to apply, and the plugins directory is not
            // created.
            return Array.Empty<string>();
        }
        var changed = new List<string>();
        // The target must exist for the Directory.Move below to land in it.
        Directory.CreateDirectory(paths.PluginsDirectory);

        // Removals first: an update is staged under the same id its removal was, and has to be
        // able to land in the folder the removal empties.
        foreach (var marker in Directory.EnumerateFiles(staged, "*" + RemovalMarkerSuffix))
        {
            var id = Path.GetFileNameWithoutExtension(marker);
            try
            {
                var installed = Path.Combine(paths.PluginsDirectory, id);
                // IsSafeId guards the recursive delete; a marker with an unsafe name, or with no
                // live folder, is still deleted and listed as removed.
                if (IsSafeId(id) && Directory.Exists(installed))
                {
                    Directory.Delete(installed, true);
                }
                // The marker goes only after the folder delete succeeded; if that throws, the
                // marker stays and the removal is tried again.
                File.Delete(marker);
                changed.Add($"Removed plugin '{id}'.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Could not remove plugin '{Id}'; trying again at the next start.", id);
            }
        }
        foreach (var dir in Directory.EnumerateDirectories(staged))
        {
            var id = Path.GetFileName(dir);
            // Skips leftover .download and .part folders from an interrupted install, names
            // IsSafeId refuses, and folders without a manifest.
            if (id.StartsWith('.') || !IsSafeId(id) || !File.Exists(Path.Combine(dir, ManifestName)))
            {
                continue;
            }
            try
            {
                var installed = Path.Combine(paths.PluginsDirectory, id);
                var update = Directory.Exists(installed);
                if (update)
                {
                    // Directory.Move fails when the destination exists, so the live copy is
                    // deleted first; if the move then fails, the staged copy stays and is retried
                    // at the next start.
                    Directory.Delete(installed, true);
                }
                // The move takes the staged folder away, so the same change is not applied twice.
                Directory.Move(dir, installed);
                changed.Add(update ? $"Updated plugin '{id}'." : $"Installed plugin '{id}'.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Could not put plugin '{Id}' in place; trying again at the next start.", id);
            }
        }
        // Logged after both passes, in the order they were applied.
        foreach (var line in changed)
        {
            logger.LogInformation("{Line}", line);
        }
        return changed;
    }

    /// <summary>
    /// Unpacks the single plugin in the archive into destination, dropping one top-level folder if
    /// the manifest sits in it, and returns the checked manifest; the caller still owns the stream.
    /// </summary>
    public static PluginManifest Unpack(Stream archive, string destination)
    {
        ZipArchive zip;
        try
        {
            // leaveOpen lets the caller's own using close the stream.
            zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            throw new InvalidOperationException("The download is not a zip archive.");
        }

        using (zip)
        {
            // Candidates are a manifest at the root or exactly one folder deep, such as
            // "MyPlugin/ignite.plugin.json"; backslashes are normalised first so both separators
            // count.
            var root = zip.Entries.Select(e => e.FullName.Replace('\\', '/'))
                .Where(n => n.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                            (n.EndsWith("/" + ManifestName, StringComparison.OrdinalIgnoreCase) &&
                             n.Count(c => c == '/') == 1))
                .ToList();
            string prefix;
            // A root manifest wins even when folder ones also exist, and an empty prefix unpacks
            // every entry.
            if (root.Contains(ManifestName, StringComparer.OrdinalIgnoreCase))
            {
                prefix = "";
            }
            else if (root.Count == 1)
            {
                // "MyPlugin/ignite.plugin.json" gives the prefix "MyPlugin/"; entries outside that
                // folder are skipped below.
                prefix = root[0][..^ManifestName.Length];
            }
            else
            {
                // Zero candidates means no plugin; two or more means several plugins in one
                // archive.
                throw new InvalidOperationException(root.Count == 0
                    ? $"The archive has no {ManifestName}, so it is not an Ignite plugin."
                    : $"The archive has {root.Count} plugins in it; a node installs one at a time.");
            }

            // The destination is made absolute so the containment check below compares full paths.
            var full = Path.GetFullPath(destination);
            long unpacked = 0;
            foreach (var entry in zip.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var relative = name[prefix.Length..];
                // Directory entries, including the prefix folder itself, are skipped; folders are
                // created on demand for files.
                if (relative.Length == 0 || relative.EndsWith('/'))
                {
                    continue;
                }
                var target = Path.GetFullPath(Path.Combine(full, relative));
                // The separator is appended so a sibling such as "...\p2" cannot pass as inside
                // "...\p"; an entry using ".." resolves outside and is refused.
                if (!target.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"The archive names a file outside its own folder: {entry.FullName}");
                }
                // entry.Length is the uncompressed size the header claims; the sum is checked
                // before each file is written, so extraction stops at 268,435,456 bytes.
                unpacked += entry.Length;
                if (unpacked > MaxUnpackedBytes)
                {
                    throw new InvalidOperationException($"The archive unpacks to more than {MaxUnpackedBytes / (1024 * 1024)} MB, which no plugin needs.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrites, so a duplicate entry name leaves the later one on disk.
                entry.ExtractToFile(target, true);
            }
        }

        // Read from the unpacked copy, where the manifest now sits at the destination root
        // whatever the prefix was.
        var manifestFile = Path.Combine(destination, ManifestName);
        PluginManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(manifestFile), Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Its ignite.plugin.json cannot be read: " + ex.Message);
        }
        if (manifest is null)
        {
            throw new InvalidOperationException("Its ignite.plugin.json is empty.");
        }
        // The id names the folder the plugin is staged and installed in, so the library is not
        // trusted with it: a manifest saying "../x" would otherwise put files outside the plugins
        // directory at the next start.
        if (!IsSafeId(manifest.Id))
        {
            throw new InvalidOperationException($"Its id '{manifest.Id}' is not one a node can install: letters, digits, dots, dashes and underscores only.");
        }
        // The entry assembly must resolve inside the destination and exist; a path such as
        // "../x.dll" is refused.
        var entryAssembly = Path.GetFullPath(Path.Combine(destination, manifest.EntryAssembly));
        if (!entryAssembly.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(entryAssembly))
        {
            throw new InvalidOperationException($"Its entry assembly, {manifest.EntryAssembly}, is not in the archive.");
        }
        return manifest;
    }

    private async Task DownloadAsync(Uri uri, string file, string expectedSha256, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering it whole, so the size cap
        // below can stop early.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        using var sha = SHA256.Create();
        await using (var destination = File.Create(file))
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                // Checked after each chunk is counted but before it is written, so the file never
                // grows past the cap.
                if (total > MaxDownloadBytes)
                {
                    throw new InvalidOperationException("The download is larger than the library allows, so it did not come from it.");
                }
                // The hash is fed exactly the bytes written to the file.
                sha.TransformBlock(buffer, 0, read, null, 0);
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        // An empty final block completes the hash so sha.Hash can be read.
        sha.TransformFinalBlock([], 0, 0);
        // ToHexString gives uppercase hex; comparing without case lets a lowercase published
        // digest match.
        if (!Convert.ToHexString(sha.Hash!).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The download does not match the SHA-256 the library published for it, so it was not installed.");
        }
    }

    private Uri DownloadUri(string link)
    {
        // A link that points somewhere other than the library is refused rather than followed.
        var baseUri = new Uri(Endpoint + "/");
        // A relative link resolves under the endpoint; an absolute link is kept as given and must
        // pass the check below.
        var uri = new Uri(baseUri, link);
        if (!string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) || uri.Scheme != baseUri.Scheme)
        {
            throw new InvalidOperationException("The library pointed the download somewhere other than itself.");
        }
        return uri;
    }

    // A directory whose ignite.plugin.json will not read is skipped rather than failing the listing.
    private static IEnumerable<(string Dir, PluginManifest Manifest)> Manifests(string root)
    {
        // A missing root yields nothing rather than throwing.
        if (!Directory.Exists(root))
        {
            yield break;
        }
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            // Dot-prefixed folders are unfinished staging work, not plugins.
            if (Path.GetFileName(dir).StartsWith('.'))
            {
                continue;
            }
            var file = Path.Combine(dir, ManifestName);
            if (!File.Exists(file))
            {
                continue;
            }
            PluginManifest? manifest = null;
            try
            {
                manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(file), Json);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
            }
            if (manifest is not null)
            {
                yield return (dir, manifest);
            }
        }
    }

    private static Origin? ReadOrigin(string dir)
    {
        try
        {
            var file = Path.Combine(dir, OriginFile);
            // No origin file means the plugin did not come from the library, and Installed reports
            // a null slug for it.
            return File.Exists(file) ? JsonSerializer.Deserialize<Origin>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The marker lives in the staged directory even though it names a live plugin.
    /// </summary>
    private string RemovalMarker(string id) =>
        Path.Combine(_paths.StagedPluginsDirectory, id + RemovalMarkerSuffix);

    /// <summary>
    /// One leading letter or digit, then up to 63 more, so 1 to 64 characters in all.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")]
    private static partial Regex SafeId();

    /// <summary>
    /// Also refuses ".." anywhere and a trailing dot, which Windows drops from folder names: "a..b"
    /// and "plugin." fail, "my.plugin-2" passes.
    /// </summary>
    public static bool IsSafeId(string? id) => id is not null && SafeId().IsMatch(id) && !id.Contains("..", StringComparison.Ordinal) && !id.EndsWith('.');

    // Never lets a cleanup failure surface as the install it was cleaning up after.
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Same as TryDelete, for a folder and everything in it.
    /// </summary>
    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The contents of .hub.json; Installed reads Slug and Version back from it.
    /// </summary>
    private sealed record Origin(string Slug, string Version, string Sha256, DateTimeOffset InstalledAt);
}
