/*
 * Starts the real node executable as separate processes on fresh data folders and links them to a
 * panel built in the test on a loopback port. The panel's PanelState shows which nodes are
 * connected, and a hub filter shared with the panel lets a test fail Register calls and get hold
 * of the node's connection. The tests cover claiming with a code and returning with the saved
 * secret, commands checked against permissions, pairing through the node's web API, and
 * re-registering after a dropped link. Waits use UntilAsync, which polls every 100 ms for up to 30
 * seconds. DisposeAsync kills every node before it stops the panel and deletes the data folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Ignite.Core.Configuration;
using Ignite.Node.Agent;
using Ignite.Node.Configuration;
using Ignite.Protocol;
using Ignite.Tests;
using IgnitePanelStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Ignite.Node.Tests;

/// <summary>
/// The panel link: the node started as its users start it, on a fresh data folder, against the stand-in panel
/// (stubs/panel) run in the test on a loopback port.
/// </summary>
public sealed class PanelAgentTests : IAsyncLifetime
{
    /// <summary>
    /// The same filter instance is handed to the panel. A test sets Failures on it, and it keeps
    /// the caller of the last Register call.
    /// </summary>
    private readonly FailingRegister _register = new();
    private readonly WebApplication _panel;
    private readonly HttpClient _http = new();
    private readonly List<Process> _nodes = [];
    private readonly List<string> _folders = [];

    private PanelState Panel => _panel.Services.GetRequiredService<PanelState>();
    private string PanelUrl => _panel.Urls.First();

    /// <summary>
    /// Build receives 0 and the filter. PanelUrl reads the address the panel actually bound, so it
    /// is only usable after InitializeAsync has started the panel.
    /// </summary>
    public PanelAgentTests() => _panel = IgnitePanelStandIn.Program.Build(0, _register);

    public Task InitializeAsync() => _panel.StartAsync();

    /// <summary>
    /// Every node process is killed and awaited before its data folder is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var node in _nodes)
            await StopAsync(node);
        await _panel.DisposeAsync();
        _http.Dispose();
        foreach (var folder in _folders)
            Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AClaimedNodeKeepsTheSecretForgetsTheCodeAndComesBackWithTheSecret()
    {
        var data = NewDataFolder();
        StartNode(data, "--panel", PanelUrl, "--claim", "ABCD-1234");
        var claimed = await UntilAsync(() => Panel.Nodes.Values.SingleOrDefault(n => n.ConnectionId is not null));

        var store = new YamlConfigStore(Path.Combine(data, "config"));
        // Polls the node's saved YAML until a secret appears. The tuple then checks three things:
        // the stored secret is the one the panel issued, the claim code is cleared, and only a
        // fingerprint of the redeemed code is kept.
        var saved = await UntilAsync(async () => await store.LoadAsync<NodeConfig>("node") is { Panel.NodeSecret.Length: > 0 } c ? c : null);
        Assert.Equal((claimed.Secret, "", PanelConfig.Fingerprint("ABCD-1234")),
            (saved.Panel.NodeSecret, saved.Panel.ClaimCode, saved.Panel.RedeemedClaim));

        var connection = claimed.ConnectionId;
        // The restart passes neither --panel nor --claim, so the panel address and secret can only
        // come from the saved config.
        await StopAsync(_nodes.Single());
        StartNode(data);
        // Without the code, only the secret can have brought it back.
        await UntilAsync(() => claimed.ConnectionId is { } again && again != connection ? again : null);
        // A single entry shows the returning node was recognised as the same node and not
        // registered again.
        Assert.Single(Panel.Nodes);
    }

    [Fact]
    public async Task ACommandIsAnsweredWithItsPayloadAndRefusedWithoutItsPermission()
    {
        StartNode(NewDataFolder(), "--panel", PanelUrl, "--claim", "ABCD-1234");
        var node = await UntilAsync(() => Panel.Nodes.Values.SingleOrDefault(n => n.ConnectionId is not null));

        // Discover carries "sim" as its payload. The CreateInstance order grants only
        // instance.view, so the node must refuse it for lacking instance.create.
        var found = await CommandAsync(node, new CommandOrder(PanelCommandKind.Discover,
            Payload: JsonSerializer.SerializeToElement("sim")));
        var refused = await CommandAsync(node, new CommandOrder(PanelCommandKind.CreateInstance,
            Payload: JsonSerializer.SerializeToElement(new InstanceCreateRequest("alpha", "sim", FreshInstall: true)),
            Permissions: ["instance.view"]));

        Assert.True(found.GetProperty("success").GetBoolean());
        Assert.Equal("sim", found.GetProperty("payload").GetProperty("adapterId").GetString());
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("You need the 'instance.create' permission.", refused.GetProperty("output").GetString());
    }

    [Fact]
    public async Task PairingFromTheWebApiConnectsTheNodeAndADisconnectLeavesItRejected()
    {
        var web = StartNode(NewDataFolder());
        // Polls the pairing endpoint because the node's web API may not be listening yet.
        // UntilAsync treats a refused connection as no answer.
        var waiting = await UntilAsync(async () =>
            await (await _http.PostAsJsonAsync(web + "api/pairing", new PairRequest(PanelUrl))).Content.ReadFromJsonAsync<PairingView>());
        Assert.Equal("waiting", waiting.Phase);

        (await _http.PostAsync(waiting.ApproveUrl, null)).EnsureSuccessStatusCode();
        var node = await UntilAsync(() => Panel.Nodes.Values.SingleOrDefault(n => n.ConnectionId is not null));
        var paired = await _http.GetFromJsonAsync<PairingView>(web + "api/pairing");
        Assert.Equal(("paired", PanelState.Tenant), (paired!.Phase, paired.Tenant));

        (await _http.PostAsJsonAsync($"{PanelUrl}/nodes/{node.NodeId}/disconnect", new DisconnectOrder("gone"))).EnsureSuccessStatusCode();
        // Long enough for three reconnect attempts a second apart.
        await Task.Delay(TimeSpan.FromSeconds(3));
        // Asks the node itself, through its web API, for its status; the panel line must show the
        // rejection and the reason given at disconnect.
        var status = await (await _http.PostAsJsonAsync(web + "api/commands", new { command = "status" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // The panel shows the node as disconnected even though reconnect attempts ran during the
        // delay.
        Assert.Null(node.ConnectionId);
        Assert.Matches(@"Panel +: Rejected .* - gone", status.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ARegistrationThatFailsAfterAReconnectIsTriedAgain()
    {
        StartNode(NewDataFolder(), "--panel", PanelUrl, "--claim", "ABCD-1234");
        var node = await UntilAsync(() => Panel.Nodes.Values.SingleOrDefault(n => n.ConnectionId is not null));
        var connection = node.ConnectionId;

        // The link drops, and the panel fails the first Register once the node is back.
        _register.Failures = 1;
        // Caller is the node's last Register, so aborting its HTTP context drops the link.
        // Failures is 1, so the first Register after reconnect throws. The wait ends only when a
        // new connection id appears, which means the node tried Register again.
        _register.Caller!.GetHttpContext()!.Abort();
        await UntilAsync(() => node.ConnectionId is { } again && again != connection ? again : null);
    }

    private async Task<JsonElement> CommandAsync(PanelNode node, CommandOrder order)
    {
        // The panel passes the order to the node and returns its reply, which is handed back as
        // raw JSON.
        using var answer = await _http.PostAsJsonAsync($"{PanelUrl}/nodes/{node.NodeId}/commands", order);
        return await answer.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A data folder whose node tries the panel again after a second rather than fifteen.</summary>
    private string NewDataFolder()
    {
        var data = Path.Combine(Path.GetTempPath(), "ignite-panel-" + Guid.NewGuid().ToString("N"));
        _folders.Add(data);
        // The config is saved before the node starts so the one-second reconnect is in place from
        // its first attempt. The call blocks because this method is synchronous.
        new YamlConfigStore(Path.Combine(data, "config"))
            .SaveAsync(new NodeConfig { Panel = { ReconnectSeconds = 1 } }, "node").GetAwaiter().GetResult();
        return data;
    }

    /// <summary>Starts the node program on a free loopback port; answers its web address.</summary>
    private string StartNode(string data, params string[] arguments)
    {
        var port = TestNode.FreePort();
        // The executable is expected in the test output directory, with an .exe suffix on Windows.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ignite.exe" : "ignite"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // --no-update keeps the node from contacting an update endpoint. The caller's arguments
        // come after the fixed ones.
        foreach (var arg in new[] { "--data", data, "--port", port.ToString(), "--no-update" }.Concat(arguments))
            start.ArgumentList.Add(arg);
        var node = Process.Start(start)!;
        _nodes.Add(node);
        // Standard output is redirected but never read, so it is drained to keep a full pipe from
        // blocking the node.
        _ = node.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        return $"http://127.0.0.1:{port}/";
    }

    private static async Task StopAsync(Process node)
    {
        if (node.HasExited)
            return;
        // Kills the whole process tree and waits for it to exit, so the data folder is no longer
        // in use when it is deleted.
        node.Kill(entireProcessTree: true);
        await node.WaitForExitAsync();
    }

    /// <summary>Fails as many of the panel's next Register calls as <see cref="Failures"/> says; keeps the last caller.</summary>
    private sealed class FailingRegister : IHubFilter
    {
        public int Failures;
        public HubCallerContext? Caller { get; private set; }

        public ValueTask<object?> InvokeMethodAsync(HubInvocationContext call, Func<HubInvocationContext, ValueTask<object?>> next)
        {
            if (call.HubMethodName != "Register")
                return next(call);
            Caller = call.Context;
            // Decrement first, then compare. With Failures = 1, the first call goes to 0 and
            // throws, and the next goes to -1 and passes. With the default 0, every call passes.
            return Interlocked.Decrement(ref Failures) >= 0 ? throw new HubException("The panel is not ready.") : next(call);
        }
    }

    /// <summary>
    /// Wraps a synchronous probe so both kinds share one polling loop.
    /// </summary>
    private static Task<T> UntilAsync<T>(Func<T?> probe) where T : class => UntilAsync(() => Task.FromResult(probe()));

    /// <summary>The first answer the probe gives within 30 seconds, taking a refused connection as no answer yet.</summary>
    private static async Task<T> UntilAsync<T>(Func<Task<T?>> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                if (await probe() is { } found)
                    return found;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline) { }
            // A probe that keeps returning null ends in a TimeoutException once 30 seconds have
            // passed.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Nothing came within 30 seconds.");
            await Task.Delay(100);
        }
    }
}
