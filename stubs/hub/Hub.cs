using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace IgniteHubStandIn;

/// <summary>
/// The stand-in hub's routes under <c>/api/v1</c>, answered from its folder at each request.
/// <list type="bullet">
/// <item><c>node/&lt;version&gt;.zip</c>: node packages; the highest version is the latest
/// (<c>GET node/latest</c> gives its version, download and SHA-256).</item>
/// <item><c>plugins/&lt;slug&gt;/plugin.json</c> (<c>{"name","summary","game","repositoryUrl"}</c>): a library entry
/// (<c>GET plugins[?game=]</c>, <c>GET plugins/&lt;slug&gt;</c>), and the <c>&lt;version&gt;.zip</c> files beside it its
/// published builds, each with an <c>ignite.plugin.json</c> inside, newest first.</item>
/// <item>A build's SHA-256 is its zip's and its download is the stand-in's own link, unless a
/// <c>&lt;version&gt;.json</c> beside the zip holds what was published instead (<c>{"sha256","download"}</c>): the
/// hub's record of a build can differ from the file it serves.</item>
/// </list>
/// Telemetry posted to <c>telemetry</c> is kept in memory, printed, and listed back by <c>GET telemetry</c>.
/// </summary>
public static class Hub
{
    private const string Api = "/api/v1";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The stand-in hub serving <paramref name="folder"/> at <paramref name="url"/>, not yet started.</summary>
    public static WebApplication Create(string folder, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup(Api);
        var nodes = Path.Combine(folder, "node");
        var plugins = Path.Combine(folder, "plugins");
        var telemetry = new ConcurrentQueue<TelemetryPost>();

        api.MapGet("/node/latest", () =>
        {
            var latest = Versions(nodes).FirstOrDefault();
            return latest is null
                ? Results.NotFound()
                : Results.Ok(new NodeRelease(latest.Version, $"{Api}/node/{latest.Version}.zip", Sha256(latest.Zip)));
        });
        api.MapGet("/node/{file}", (string file) => Serve(nodes, file));

        api.MapGet("/plugins", (string? game) =>
            Entries(plugins)
                .Where(e => string.IsNullOrEmpty(game) || e.Entry.Game.Equals(game, StringComparison.OrdinalIgnoreCase))
                .Select(e => new HubPlugin(e.Slug, e.Entry.Name, e.Entry.Summary, e.Entry.Game)));
        api.MapGet("/plugins/{slug}", (string slug) =>
        {
            var found = Entries(plugins).FirstOrDefault(e => e.Slug == slug);
            if (found.Entry is null)
                return Results.NotFound();
            var builds = Versions(Path.Combine(plugins, slug)).Select(v => Publish(slug, v)).ToList();
            return Results.Ok(new HubPluginDetails(slug, found.Entry.Name, found.Entry.Summary, found.Entry.Game,
                found.Entry.RepositoryUrl, false, builds));
        });
        api.MapGet("/plugins/{slug}/{file}", (string slug, string file) =>
            Path.GetFileName(slug) == slug ? Serve(Path.Combine(plugins, slug), file) : Results.NotFound());

        api.MapPost("/telemetry", (JsonElement body) =>
        {
            telemetry.Enqueue(new TelemetryPost(DateTimeOffset.UtcNow, body));
            Console.WriteLine($"Telemetry received: {body.GetRawText()}");
            return Results.NoContent();
        });
        api.MapGet("/telemetry", () => telemetry);
        return app;
    }

    // The zips named by a version, highest first; other names are not builds.
    private static IEnumerable<Build> Versions(string dir) =>
        (Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.zip") : [])
        .Select(zip => new Build(Path.GetFileNameWithoutExtension(zip), zip))
        .Where(b => Version.TryParse(b.Version, out _))
        .OrderByDescending(b => Version.Parse(b.Version));

    private static IEnumerable<(string Slug, Entry Entry)> Entries(string plugins) =>
        (Directory.Exists(plugins) ? Directory.EnumerateDirectories(plugins) : [])
        .Where(dir => File.Exists(Path.Combine(dir, "plugin.json")))
        .Select(dir => (Path.GetFileName(dir), JsonSerializer.Deserialize<Entry>(File.ReadAllText(Path.Combine(dir, "plugin.json")), Json)!))
        .OrderBy(e => e.Item1, StringComparer.Ordinal);

    private static HubPluginVersion Publish(string slug, Build build)
    {
        var recordFile = Path.ChangeExtension(build.Zip, ".json");
        var record = File.Exists(recordFile)
            ? JsonSerializer.Deserialize<Published>(File.ReadAllText(recordFile), Json)!
            : new Published(null, null);
        var zip = new FileInfo(build.Zip);
        return new HubPluginVersion(build.Version, "", zip.Length, record.Sha256 ?? Sha256(build.Zip), "zip",
            zip.LastWriteTimeUtc, record.Download ?? $"{Api}/plugins/{slug}/{zip.Name}");
    }

    private static IResult Serve(string dir, string file)
    {
        var path = Path.Combine(dir, file);
        return Path.GetFileName(file) == file && file.EndsWith(".zip") && File.Exists(path)
            ? Results.File(path, "application/zip")
            : Results.NotFound();
    }

    private static string Sha256(string file) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    private sealed record Build(string Version, string Zip);

    private sealed record Entry(string Name, string Summary = "", string Game = "", string RepositoryUrl = "");

    private sealed record Published(string? Sha256, string? Download);

    private sealed record NodeRelease(string Version, string Download, string Sha256);

    private sealed record HubPlugin(string Slug, string Name, string Summary, string Game);

    private sealed record HubPluginVersion(
        string Version, string ReleaseNotes, long Size, string Sha256, string Kind, DateTimeOffset UploadedAt, string Download);

    private sealed record HubPluginDetails(
        string Slug, string Name, string Summary, string Game, string RepositoryUrl, bool Unlisted,
        IReadOnlyList<HubPluginVersion> Versions);

    private sealed record TelemetryPost(DateTimeOffset ReceivedAt, JsonElement Body);
}
