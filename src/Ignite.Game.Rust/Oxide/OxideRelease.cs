using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ignite.Game.Rust.Oxide;

/// <summary>
/// The Oxide modding framework Ignite runs a Rust server with: <c>Oxide.Core.dll</c> and the patched
/// <c>Assembly-CSharp.dll</c> under <c>RustDedicated_Data/Managed</c>, with the rest of the release.
///
/// <para>
/// Taken from OxideMod/Oxide.Rust's releases on GitHub. <see cref="LatestUrl"/> always points at whatever is newest: GitHub
/// answers it with a redirect that names the tag. The tag installed is recorded together with the hash of the patched
/// assembly, and <see cref="InstalledVersion"/> checks that hash, so a server is only reported as running a version whose
/// files are really there.
/// </para>
/// </summary>
internal static partial class OxideRelease
{
    public const string LatestUrl = "https://github.com/OxideMod/Oxide.Rust/releases/latest/download/Oxide.Rust.zip";

    private const string ReleaseUrl = "https://github.com/OxideMod/Oxide.Rust/releases/download/{0}/{1}";

    /// <summary>The release's build for this system: Linux servers need their own.</summary>
    private static readonly string Asset = OperatingSystem.IsWindows() ? "Oxide.Rust.zip" : "Oxide.Rust-linux.zip";
    private const string PatchedAssembly = "RustDedicated_Data/Managed/Assembly-CSharp.dll";
    private const string OxideCore = "RustDedicated_Data/Managed/Oxide.Core.dll";
    private const string MarkerFile = "oxide.json";

    private static readonly HttpClient Download = Ignite.Core.Installation.Http.Create(TimeSpan.FromMinutes(5), followRedirects: true);
    private static readonly HttpClient Ask = Ignite.Core.Installation.Http.Create(TimeSpan.FromSeconds(15), followRedirects: false);

    /// <summary>
    /// Generous beyond any release, but low enough that a zip bomb cannot fill the disk first.
    /// </summary>
    private const long MaxUnpackedBytes = 512 * 1024 * 1024;

    /// <summary>
    /// The tag of the newest Oxide release for Rust, read from where GitHub redirects <see cref="LatestUrl"/>.
    /// </summary>
    public static async Task<string> LatestVersionAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage response = await Ask.GetAsync(LatestUrl, HttpCompletionOption.ResponseHeadersRead, ct);

        // Ask does not follow redirects, so the Location header stays readable. For
        // ".../releases/download/<tag>/Oxide.Rust.zip" the tag segment is returned, and any other
        // answer throws with its status.
        return response.Headers.Location?.ToString() is { } url && Tag().Match(url) is { Success: true } match
            ? match.Groups["tag"].Value
            : throw new InvalidOperationException($"GitHub did not say which Oxide release is current (HTTP {(int)response.StatusCode}).");
    }

    /// <summary>
    /// The framework tag the files really on disk came from, or null when there is no install, or the patched assembly has
    /// changed since. The marker alone would only say what was last asked for.
    /// </summary>
    public static string? InstalledVersion(string installPath, string dataPath)
    {
        try
        {
            string markerFile = Path.Combine(dataPath, MarkerFile);
            if (!File.Exists(markerFile) || !File.Exists(Path.Combine(installPath, OxideCore)))
            {
                return null;
            }

            Marker? marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(markerFile));
            // The hash must match the assembly now on disk, so anything that rewrites
            // Assembly-CSharp.dll after the install makes this null. A marker reading "null" also
            // gives null.
            return marker is not null && HashOf(Path.Combine(installPath, PatchedAssembly)) == marker.Assembly
                ? marker.Version
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Also reached when Assembly-CSharp.dll is missing, since HashOf's
            // FileNotFoundException is an IOException.
            return null;
        }
    }

    /// <summary>
    /// Downloads that release, checks it is an Oxide release for Rust, and puts it over the server's install.
    /// </summary>
    public static async Task InstallAsync(string installPath, string dataPath, string version, Action<double?> progress, CancellationToken ct)
    {
        string zip = Path.Combine(dataPath, "tools", $"Oxide.Rust-{version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);

        try
        {
            await DownloadAsync(string.Format(ReleaseUrl, Uri.EscapeDataString(version), Asset), zip, progress, ct);
            Unpack(zip, installPath);
        }
        finally
        {
            // Runs on failure and cancellation too. Deleting a zip that was never created does
            // nothing.
            File.Delete(zip);
        }

        // Written only after Unpack returns, with the hash of the assembly just extracted, so a
        // failed install never records the new tag.
        File.WriteAllText(
            Path.Combine(dataPath, MarkerFile),
            JsonSerializer.Serialize(new Marker(version, HashOf(Path.Combine(installPath, PatchedAssembly))))
        );
    }

    private static async Task DownloadAsync(string url, string file, Action<double?> progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await Download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // GitHub follows the redirect to its release storage; the answer's length is what the bar needs.
        long? total = response.Content.Headers.ContentLength;
        await using Stream source = await response.Content.ReadAsStreamAsync(ct);
        await using FileStream target = File.Create(file);

        byte[] buffer = new byte[80 * 1024];
        long done = 0;
        int read;

        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // With no known length, or a length of 0, progress is null. 40 MB of 80 MB gives 50.0.
            progress(total > 0 ? 100.0 * done / total.Value : null);
        }
    }

    /// <summary>
    /// Copies the release over the server, file by file, refusing the one thing a hostile archive could do with extraction:
    /// write outside the folder it came for.
    /// </summary>
    internal static void Unpack(string zip, string installPath)
    {
        using ZipArchive source = ZipFile.OpenRead(zip);

        // Without the two files Oxide patches in, this is not an Oxide release for Rust.
        HashSet<string> names = source.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names were normalised to forward slashes and compared ignoring case, so an archive
        // written with backslashes still matches.
        if (!names.Contains(OxideCore) || !names.Contains(PatchedAssembly))
        {
            throw new InvalidOperationException("The download is not an Oxide release for Rust.");
        }

        // Checked before any entry is written, so a refused archive leaves the install untouched.
        // 512 MiB is 536,870,912 bytes.
        if (source.Entries.Sum(e => e.Length) > MaxUnpackedBytes)
        {
            throw new InvalidOperationException("The download unpacks to far more than Oxide does.");
        }

        // The trailing separator keeps a sibling such as "C:\srv\rust-old" from passing as inside
        // "C:\srv\rust".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath)) + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry entry in source.Entries)
        {
            // GetFullPath folds "..", and a rooted entry name replaces installPath in
            // Path.Combine. Either way the result then fails the prefix check.
            string destination = Path.GetFullPath(Path.Combine(installPath, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The download names a file outside the server: {entry.FullName}");
            }

            // Directory entries are not extracted; their folders appear when a file inside them
            // is.
            if (!entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }
    }

    private static string HashOf(string file)
    {
        using FileStream stream = File.OpenRead(file);
        // Uppercase hex. InstalledVersion compares it ordinally with the marker, so both sides
        // must come from here.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    [GeneratedRegex(@"/releases/download/(?<tag>[^/]+)/", RegexOptions.IgnoreCase)]
    private static partial Regex Tag();

    /// <summary>
    /// The installed tag and the hash of the patched assembly it left behind.
    /// </summary>
    private sealed record Marker(string Version, string Assembly);
}
