/*
 * Runs the node's hub jobs against a hub built by Hub.Create, which listens on a loopback port and
 * serves a folder that each test fills. Each test gets fresh hub and node folders. A test
 * publishes plugin zips or node zips into the hub folder, then drives HubPluginInstaller,
 * NodeUpdater or TelemetryReporter against the hub's /api/v1 address. Installs and removals are
 * only staged, and the static ApplyStaged step carries them out. DisposeAsync stops the hub before
 * deleting both folders.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Ignite.Core;
using Ignite.Core.Configuration;
using Ignite.Node.Configuration;
using Ignite.Node.Hosting;
using Ignite.Node.Plugins;
using Ignite.Node.Telemetry;
using Ignite.Node.Updates;
using Ignite.Tests;
using IgniteHubStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Node.Tests;

/// <summary>
/// The node's hub jobs against the stand-in hub (stubs/hub) on loopback, serving a folder each test fills:
/// hub plugins installed and removed, then put in place by <see cref="HubPluginInstaller.ApplyStaged"/>, the
/// node updater's decision and its undoing of a failed update, and telemetry.
/// </summary>
public sealed class HubTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so the Guid names give every test
    /// its own hub and node folders.
    /// </summary>
    private readonly string _hubFolder = Path.Combine(Path.GetTempPath(), "ignite-hub-" + Guid.NewGuid().ToString("N"));
    private readonly IgniteNodePaths _paths = new(Path.Combine(Path.GetTempPath(), "ignite-node-" + Guid.NewGuid().ToString("N")));
    private WebApplication _hub = null!;
    private string _api = "";

    public async Task InitializeAsync()
    {
        _paths.EnsureCreated();
        // Port 0 lets the system choose a free port. The bound address is only known after
        // StartAsync, which is why _api is set from Urls afterwards.
        _hub = Hub.Create(_hubFolder, "http://127.0.0.1:0");
        await _hub.StartAsync();
        _api = _hub.Urls.Single() + "/api/v1";
    }

    public async Task DisposeAsync()
    {
        await _hub.DisposeAsync();
        // The node root always exists because InitializeAsync created it. The hub folder is
        // checked first because a test may never have written to it.
        Directory.Delete(_paths.Root, true);
        if (Directory.Exists(_hubFolder))
            Directory.Delete(_hubFolder, true);
    }

    [Fact]
    public async Task AHubPluginIsInstalledAtTheNextStartAndARemovalTakesItAway()
    {
        PublishPlugin("hello-world", "1.0.0");
        var installer = Installer();

        // The browse filter matches the "game" field of plugin.json: "sim" finds the entry and
        // "rust" finds nothing.
        Assert.Equal("hello-world", Assert.Single(await installer.BrowseAsync("sim")).Slug);
        Assert.Empty(await installer.BrowseAsync("rust"));
        // A null version takes the only published version, 1.0.0. The staged id is "hello", which
        // comes from the zip's ignite.plugin.json rather than from the slug. Nothing reaches the
        // plugins folder yet; that is the job of ApplyStaged, which runs as the node starts.
        var staged = await installer.InstallAsync("hello-world", null);
        Assert.Equal(("hello", "install", "1.0.0"), (staged.Id, staged.Pending, staged.PendingVersion));
        Assert.False(Directory.Exists(Path.Combine(_paths.PluginsDirectory, "hello")));

        HubPluginInstaller.ApplyStaged(_paths, NullLogger.Instance);
        Assert.True(File.Exists(Path.Combine(_paths.PluginsDirectory, "hello", "Hello.dll")));
        // After ApplyStaged, Installed reports the hub slug and version, and no pending action is
        // left.
        var installed = Assert.Single(installer.Installed());
        Assert.Equal(("1.0.0", "hello-world", null), (installed.Version, installed.HubSlug, installed.Pending));

        // Remove also only marks the plugin; its folder remains until the next ApplyStaged deletes
        // it.
        Assert.Equal("remove", installer.Remove("hello")!.Pending);
        HubPluginInstaller.ApplyStaged(_paths, NullLogger.Instance);
        Assert.False(Directory.Exists(Path.Combine(_paths.PluginsDirectory, "hello")));
        Assert.Empty(installer.Installed());
    }

    [Fact]
    public async Task ADownloadIsRefusedWhenItsHashOrItsHostIsNotTheLibrarys()
    {
        var plugin = PublishPlugin("hello-world", "1.0.0");
        PublishPlugin("hello-world", "1.0.1");
        // The 1.0.0.json file beside the zip gives a sha256 that cannot match the zip's content,
        // so that install fails the hash check.
        File.WriteAllText(Path.Combine(plugin, "1.0.0.json"), """{"sha256":"00"}""");
        // The same stand-in by another name: the host is what is compared, and nothing leaves loopback.
        var elsewhere = new UriBuilder(_api + "/plugins/hello-world/1.0.1.zip") { Host = "localhost" }.Uri;
        File.WriteAllText(Path.Combine(plugin, "1.0.1.json"), $$"""{"download":"{{elsewhere}}"}""");
        var installer = Installer();

        // Both versions exist on the hub, so each refusal comes from the checks and not from a
        // missing file.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync("hello-world", "1.0.0"));
        var otherHost = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync("hello-world", "1.0.1"));

        Assert.Contains("SHA-256", mismatch.Message);
        Assert.Contains("somewhere other than itself", otherHost.Message);
        Assert.Empty(installer.Installed());
        // Neither refusal leaves anything behind: no installed plugin and no leftover files in the
        // staging folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_paths.StagedPluginsDirectory));
    }

    [Fact]
    public async Task TheUpdaterTakesOnlyANewerNodeAndGoesOnWithoutAHub()
    {
        var nodes = Directory.CreateDirectory(Path.Combine(_hubFolder, "node")).FullName;
        var latest = _api + "/node/latest";
        // The only zip on offer carries the running node's own version, so FindUpdateAsync finds
        // nothing newer and returns null.
        File.WriteAllText(Path.Combine(nodes, NodeVersion.Current + ".zip"), "this node");

        Assert.Null(await NodeUpdater.FindUpdateAsync(latest));

        File.WriteAllText(Path.Combine(nodes, "99.0.0.zip"), "a newer node");
        var newer = await NodeUpdater.FindUpdateAsync(latest);
        Assert.Equal("99.0.0", newer?.Version);
        // The Download value may be relative. Resolving it against the latest URL gives the zip's
        // full address on the hub, for example .../api/v1/node/99.0.0.zip.
        Assert.Equal(_api + "/node/99.0.0.zip", new Uri(new Uri(latest), newer!.Download).ToString());

        await _hub.StopAsync();
        // With the hub stopped, FindUpdateAsync returns null rather than throwing, so a node can
        // start without a reachable hub.
        Assert.Null(await NodeUpdater.FindUpdateAsync(latest));
    }

    [Fact]
    public async Task AnUpdateThatFailsHalfwayPutsBackWhatItReplaced()
    {
        // In a folder of its own beside the test: a file the update replaces, and a folder where the newer node
        // has a file, which cannot be moved over it.
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "update-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Path.Combine(dir.FullName, "bridge"));
        File.WriteAllText(Path.Combine(dir.FullName, "page.html"), "this node");
        // The entry names start with the folder's name, so the archive's files land on this folder
        // in the test's base directory.
        using (var zip = ZipFile.Open(Path.Combine(Directory.CreateDirectory(Path.Combine(_hubFolder, "node")).FullName, "99.0.0.zip"), ZipArchiveMode.Create))
        {
            using (var page = new StreamWriter(zip.CreateEntry(dir.Name + "/page.html").Open()))
                page.Write("a newer node");
            // An entry name without a trailing slash is a file called "bridge". The existing
            // bridge folder keeps it from being moved into place, so the update fails after
            // page.html has already been replaced.
            zip.CreateEntry(dir.Name + "/bridge");
        }
        try
        {
            var config = new NodeConfig { Updates = { Endpoint = _api + "/node/latest" } };
            // RunAsync returns null when the update does not go ahead. The next line proves that
            // page.html was put back to its old content.
            Assert.Null(await NodeUpdater.RunAsync(config, new NodeCommandLine(), []));
            Assert.Equal("this node", File.ReadAllText(Path.Combine(dir.FullName, "page.html")));
        }
        finally
        {
            // The folder sits in the test output directory rather than in temp, so it is removed
            // in finally even when an assertion fails.
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task TelemetryReachesTheHubAndAnEndpointThatNeverAnswersIsOnlyLogged()
    {
        var config = new NodeConfig { Telemetry = { Enabled = true, InstallId = "abc", Endpoint = _api + "/telemetry" } };
        // The manager and config store point at this test's node folder, so the report describes
        // an empty node.
        var reporter = new TelemetryReporter(config, TestNode.Manager(_paths), new YamlConfigStore(_paths.ConfigDirectory),
            NullLogger<TelemetryReporter>.Instance);
        await reporter.ReportAsync(CancellationToken.None);
        using var http = new HttpClient();
        var received = await http.GetFromJsonAsync<JsonElement>(_api + "/telemetry");
        // The hub records each post it receives, and a GET returns them. The first record's body
        // carries the install id that was set in the config.
        Assert.Equal("abc", received[0].GetProperty("body").GetProperty("installId").GetString());

        // Takes the connection and never answers, so the client's own 20-second timeout ends the post.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        config.Telemetry.Endpoint = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/telemetry";
        try
        {
            // No assertion follows: the test passes only if ReportAsync logs the timeout and
            // returns rather than throwing.
            await reporter.ReportAsync(CancellationToken.None);
        }
        finally
        {
            silent.Stop();
        }
    }

    /// <summary>
    /// Builds a new installer for each call. Its state lives in the node paths, so separate
    /// installers see the same staged and installed plugins.
    /// </summary>
    private HubPluginInstaller Installer() =>
        new(_paths, new HubPluginsConfig { Endpoint = _api }, NullLogger<HubPluginInstaller>.Instance);

    // A library entry for the sim with one zip: a manifest and its entry assembly.
    private string PublishPlugin(string slug, string version)
    {
        // The hub layout is plugins/<slug>/plugin.json for the library listing and <version>.zip
        // for each release. The returned folder lets a test add <version>.json files beside the
        // zips.
        var dir = Directory.CreateDirectory(Path.Combine(_hubFolder, "plugins", slug)).FullName;
        File.WriteAllText(Path.Combine(dir, "plugin.json"), """{"name":"Hello World","summary":"Says hello","game":"sim"}""");
        using var zip = ZipFile.Open(Path.Combine(dir, version + ".zip"), ZipArchiveMode.Create);
        using (var manifest = new StreamWriter(zip.CreateEntry("ignite.plugin.json").Open()))
            manifest.Write($$"""{"id":"hello","name":"Hello World","version":"{{version}}","entryAssembly":"Hello.dll"}""");
        using (var assembly = new StreamWriter(zip.CreateEntry("Hello.dll").Open()))
            assembly.Write("not really an assembly");
        return dir;
    }
}
