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

        Assert.Equal("no-cache", page.Headers.CacheControl?.ToString());
        Assert.Contains("<script src=\"app.js\">", html);
        Assert.Contains("/api/", script);
    }
}
