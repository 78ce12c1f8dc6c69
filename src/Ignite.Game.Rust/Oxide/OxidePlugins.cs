using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ignite.Game.Rust.Oxide;

/// <summary>
/// Oxide plugins for a Rust server: browse umod.org, and install, remove, switch on or off and configure them, while the
/// server is stopped or running.
/// </summary>
internal sealed partial class OxidePlugins(GameInstanceDefinition definition, Func<bool> oxideOn, Func<bool> serverUp, Func<string, CancellationToken, Task<string?>> console) : IGamePluginManager
{
    /// <summary>
    /// One real plugin is tens of kilobytes. This caps the download to five megabytes, so a wrong address or a hostile
    /// catalogue cannot fill the disk.
    /// </summary>
    private const int MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// One client for all servers. The 60-second timeout covers the whole download.
    /// </summary>
    private static readonly HttpClient Client = Ignite.Core.Installation.Http.Create(TimeSpan.FromSeconds(60), followRedirects: true);

    private readonly GameInstanceDefinition definition = definition;
    private readonly Func<bool> oxideOn = oxideOn;
    private readonly Func<bool> serverUp = serverUp;
    private readonly Func<string, CancellationToken, Task<string?>> console = console;

    public string DisplayName => "Oxide Plugins";

    /// <summary>
    /// Where Oxide loads plugins from while it runs. Everything in it that is not one of Ignite's own is a third-party plugin.
    /// </summary>
    private string PluginsFolder => Path.Combine(definition.InstallPath, "oxide", "plugins");

    /// <summary>
    /// Where each plugin's settings file lives, <c>&lt;plugin&gt;.json</c>, read when it loads.
    /// </summary>
    private string ConfigFolder => Path.Combine(definition.InstallPath, "oxide", "config");

    /// <summary>
    /// Plugins switched off but still installed, kept out of <c>oxide/plugins</c> so Oxide does not load them.
    /// </summary>
    private string DisabledFolder => Path.Combine(definition.DataPath, "oxide-disabled");

    public async Task<IReadOnlyList<GamePluginListing>> BrowseAsync(string? search, CancellationToken ct = default)
    {
        try
        {
            IReadOnlyList<UmodPlugin> found = await OxideCatalog.SearchAsync(search, ct);
            return found.Select(p => p.Listing).ToList();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
        {
            // Network, timeout and bad-JSON failures become one message. When the caller
            // cancelled, the original exception passes through.
            throw new InvalidOperationException($"Could not reach umod.org: {error.Message}", error);
        }
    }

    public async Task<IReadOnlyList<InstalledGamePlugin>> ListInstalledAsync(CancellationToken ct = default)
    {
        // Ask the running server which plugins it loaded. Null when nothing is answering, so the page does not guess.
        HashSet<string>? loaded = await LoadedAsync(ct);
        // With Oxide off, every plugin carries this warning, in place of the not-loaded one.
        string? off = oxideOn() ? null : "Oxide is off for this server: turn on Run with Oxide in Settings.";

        InstalledGamePlugin From(string file, bool enabled)
        {
            string id = Path.GetFileNameWithoutExtension(file);
            (string? title, string? version) = InfoOf(file);
            // Null for disabled plugins or when no server answered. False only when the server
            // answered without this plugin.
            bool? isLoaded = loaded is not null && enabled ? loaded.Contains(id) : null;
            string? warning = off ?? (isLoaded == false
                ? "Not loaded: Oxide could not compile it, or it is still loading. The server's console says which."
                : null);

            return new(id, title ?? id, version ?? "", enabled, isLoaded, Managed: true, warning);
        }

        return Files(PluginsFolder).Select(f => From(f, enabled: true))
            .Concat(Files(DisabledFolder).Select(f => From(f, enabled: false)))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<InstalledGamePlugin> InstallAsync(string pluginId, CancellationToken ct = default)
    {
        // The id becomes a file name, so it is validated before any path is built from it.
        RequireName(pluginId);
        if (!oxideOn())
        {
            throw new InvalidOperationException("Oxide is off for this server, so its plugins would not load. Turn on Run with Oxide in Settings first.");
        }

        UmodPlugin plugin = await OxideCatalog.FindAsync(pluginId, ct)
            ?? throw new ArgumentException($"umod.org has no Rust plugin '{pluginId}'.");

        byte[] body = await DownloadAsync(plugin.DownloadUrl, ct);
        string? sha1 = plugin.Sha1;
        // Checked only when the catalogue gives a checksum. The hex comparison ignores case.
        if (!string.IsNullOrEmpty(sha1) && !Convert.ToHexString(SHA1.HashData(body)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The download does not match the checksum umod.org published for it, so it was not installed.");
        }

        Directory.CreateDirectory(PluginsFolder);
        string target = Path.Combine(PluginsFolder, plugin.Name + ".cs");
        string temp = target + ".download";
        // Written beside the target and then moved, so the plugins folder never holds a
        // half-written plugin.
        await File.WriteAllBytesAsync(temp, body, ct);
        // overwrite lets a re-install replace the installed copy.
        File.Move(temp, target, overwrite: true);

        // A re-install is how you turn a plugin back on, so swap any disabled copy for the file Oxide will now compile.
        string disabled = Path.Combine(DisabledFolder, plugin.Name + ".cs");
        if (File.Exists(disabled))
        {
            File.Delete(disabled);
        }

        (string? title, string? version) = InfoOf(target);

        return new InstalledGamePlugin(
            plugin.Name,
            title ?? plugin.Listing.Name,
            version ?? "",
            Enabled: true,
            Loaded: null,
            Managed: true,
            serverUp() ? "Oxide loads it within a few seconds." : "Loads when the server starts."
        );
    }

    public Task RemoveAsync(string pluginId, CancellationToken ct = default)
    {
        RequireName(pluginId);
        bool removed = false;

        // Both folders are cleared, so a disabled plugin can be removed too. Its config file is
        // left in place.
        foreach (string file in new[] { Path.Combine(PluginsFolder, pluginId + ".cs"), Path.Combine(DisabledFolder, pluginId + ".cs") })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
                removed = true;
            }
        }

        // Throws only when neither folder had the file.
        return removed
            ? Task.CompletedTask
            : throw new ArgumentException($"No plugin '{pluginId}' is installed.");
    }

    public Task SetEnabledAsync(string pluginId, bool enabled, CancellationToken ct = default)
    {
        RequireName(pluginId);

        (string from, string to) = enabled ? (DisabledFolder, PluginsFolder) : (PluginsFolder, DisabledFolder);
        string source = Path.Combine(from, pluginId + ".cs");
        string destination = Path.Combine(to, pluginId + ".cs");

        // Already in the wanted state: nothing to do. If both copies exist, the source is left
        // where it is.
        if (File.Exists(destination))
        {
            return Task.CompletedTask;
        }

        if (!File.Exists(source))
        {
            throw new ArgumentException($"No plugin '{pluginId}' is installed.");
        }

        Directory.CreateDirectory(to);
        // No overwrite is needed: the check above showed the destination is absent.
        File.Move(source, destination);
        return Task.CompletedTask;
    }

    public Task<GameSettingsView> GetConfigAsync(string pluginId, CancellationToken ct = default)
    {
        RequireName(pluginId);
        return Task.FromResult(OxideConfig.Describe(ConfigFile(pluginId)));
    }

    public async Task SaveConfigAsync(string pluginId, IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        RequireName(pluginId);
        // Save throws when the file or key is missing, so no reload is sent for a failed save.
        OxideConfig.Save(ConfigFile(pluginId), values);

        // Oxide has no push; oxide.reload is how a changed config takes effect mid-run, and while stopped the plugin reads
        // the file at its next load.
        await console($"oxide.reload {pluginId}", ct);
    }

    private string ConfigFile(string pluginId) => Path.Combine(ConfigFolder, pluginId + ".json");

    /// <summary>
    /// Names of the plugins Oxide says are loaded right now, or null when no server is answering. Only a running server has stood
    /// them up, and only one whose Oxide is on runs any.
    /// </summary>
    private async Task<HashSet<string>?> LoadedAsync(CancellationToken ct)
    {
        // With Oxide off, nothing is loaded to ask about.
        if (!oxideOn())
        {
            return null;
        }

        try
        {
            string? listing = await console("oxide.plugins", ct);
            // A null answer means no server replied, and the page shows the state as unknown.
            return listing is null ? null : ParseLoaded(listing);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any console failure other than cancellation is treated as no answer.
            return null;
        }
    }

    /// <summary>
    /// The plugin names in the listing Oxide's <c>oxide.plugins</c> prints.
    /// </summary>
    internal static HashSet<string> ParseLoaded(string listing) =>
        LoadedLine().Matches(listing).Select(m => m.Groups["file"].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the name before ".cs" in each " - Name.cs" entry; e.g. " - Kits.cs" yields "Kits".
    /// </summary>
    [GeneratedRegex(@"\s-\s(?<file>[A-Za-z0-9_]+)\.cs\b")]
    private static partial Regex LoadedLine();

    /// <summary>
    /// The name and version from a plugin's <c>[Info("Title", "Author", "1.2.3")]</c> attribute. Both are null when the file
    /// has none.
    /// </summary>
    internal static (string? Title, string? Version) InfoOf(string file)
    {
        // The attribute sits at the top of the file, so the start is enough.
        try
        {
            using StreamReader reader = new(file);
            // Only what a single read returns, at most 16K characters, is searched.
            char[] head = new char[16 * 1024];
            string text = new(head, 0, reader.Read(head));
            Match match = Info().Match(text);
            // The version may be quoted or not. Only leading digits and dots are captured, so
            // "1.2.3-beta" gives "1.2.3".
            return match.Success ? (match.Groups["title"].Value, match.Groups["version"].Value) : (null, null);
        }
        catch (IOException)
        {
            // An unreadable file is still listed, just without a title or version.
            return (null, null);
        }
    }

    [GeneratedRegex("""\[Info\(\s*"(?<title>[^"]*)"\s*,\s*"[^"]*"\s*,\s*"?(?<version>[0-9][0-9.]*)""")]
    private static partial Regex Info();

    /// <summary>
    /// The <c>.cs</c> files here that are not plugins we made ourselves.
    /// </summary>
    private static IEnumerable<string> Files(string folder) =>
        !Directory.Exists(folder)
            ? []
            : Directory.EnumerateFiles(folder, "*.cs").Where(f => !RustEntities.IsOwnPlugin(f));

    private static void RequireName(string pluginId)
    {
        if (!OxideCatalog.IsFileName(pluginId))
        {
            throw new ArgumentException($"'{pluginId}' is not an Oxide plugin name.");
        }
    }

    private static async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws before the body is read.
        response.EnsureSuccessStatusCode();

        // One real plugin is tens of kilobytes; anything past the cap is not a plugin.
        if (response.Content.Headers.ContentLength is > MaxFileBytes)
        {
            throw new InvalidOperationException("That plugin is far larger than any Oxide plugin; not installed.");
        }

        // Content-Length may be absent or understated, so the size is checked again on the bytes
        // read.
        byte[] body = await response.Content.ReadAsByteArrayAsync(ct);
        if (body.Length > MaxFileBytes)
        {
            throw new InvalidOperationException("That plugin is far larger than any Oxide plugin; not installed.");
        }

        // Only the first 4096 bytes are decoded. A character cut off at that boundary cannot
        // affect an ASCII search.
        string head = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 4096));
        if (!head.Contains("Oxide.Plugins", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("umod.org did not send an Oxide plugin; not installed.");
        }

        return body;
    }
}
