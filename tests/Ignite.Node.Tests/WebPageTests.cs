/*
 * Tests the page the node serves at its root and the API calls its forms make, on the shared
 * RunningNode of this class. The second test sets the fixture's bearer token as a default header
 * and posts as the page would. It reads either success or the error text the page shows from the
 * refusal body.
 */
using System.Net;
using System.Net.Http.Json;
using Ignite.Node.Web;

namespace Ignite.Node.Tests;

/// <summary>The node's web page, shipped in wwwroot beside the executable and served at the root of the node.</summary>
public sealed class WebPageTests(RunningNode node) : IClassFixture<RunningNode>
{
    [Fact]
    public async Task TheNodeAnswersItsRootWithThePageAndItsScript()
    {
        using var page = await node.Http.GetAsync("");
        var html = await page.Content.ReadAsStringAsync();
        var script = await node.Http.GetStringAsync("app.js");

        // no-cache makes browsers check again before using a stored copy of the page.
        Assert.Equal("no-cache", page.Headers.CacheControl?.ToString());
        Assert.Contains("<script src=\"app.js\">", html);
        Assert.Contains("/api/", script);
    }

    /// <summary>What the page's New form and its Say box send, and the refusals they show.</summary>
    [Fact]
    public async Task TheNewFormAddsSimsBesideEachOtherAndTheRefusalsAreShown()
    {
        // This changes the shared client's default headers, so any later request in this class
        // also sends the token.
        node.Http.DefaultRequestHeaders.Authorization = new("Bearer", node.Token);
        async Task<(HttpStatusCode Status, string? Error)> Post(string path, object body)
        {
            using var answer = await node.Http.PostAsJsonAsync(path, body);
            // A refusal body is read as {"error": ...}; a successful answer yields null, so each
            // result compares as one tuple.
            return (answer.StatusCode, answer.IsSuccessStatusCode ? null : (await answer.Content.ReadFromJsonAsync<Refusal>())!.Error);
        }

        Assert.Contains("<form id=\"new\"", await node.Http.GetStringAsync(""));
        // The sim adapter must offer a fresh install, because the creates below ask for one.
        Assert.Contains(await node.Http.GetFromJsonAsync<Adapter[]>("api/adapters") ?? [], a => a is { Id: "sim", FreshInstall: not null });

        // Both take the sim's default port; only their launch would clash.
        Assert.Equal((HttpStatusCode.OK, null), await Post("api/instances", new CreateInstanceRequest("alpha", "sim", FreshInstall: true)));
        Assert.Equal((HttpStatusCode.OK, null), await Post("api/instances", new CreateInstanceRequest("beta", "sim", FreshInstall: true)));
        Assert.Equal((HttpStatusCode.BadRequest, "Name and adapter are both required."),
            await Post("api/instances", new CreateInstanceRequest("", "sim", FreshInstall: true)));
        Assert.Equal((HttpStatusCode.BadRequest, "An instance named 'alpha' already exists on this node."),
            await Post("api/instances", new CreateInstanceRequest("alpha", "sim", FreshInstall: true)));

        var servers = await node.Http.GetFromJsonAsync<Server[]>("api/instances");
        // The names are sorted before comparing, so the order the node lists instances in does not
        // matter.
        Assert.Equal(["alpha", "beta"], servers!.Select(s => s.Name).Order());
        // A message of only whitespace is refused with "Say what?" before anything reaches the
        // server.
        Assert.Equal((HttpStatusCode.BadRequest, "Say what?"), await Post($"api/instances/{servers[0].Id}/chat", new ChatRequest(" ")));
    }

    private sealed record Adapter(string Id, string DisplayName, string? FreshInstall);
    private sealed record Server(string Id, string Name);
    private sealed record Refusal(string Error);
}
