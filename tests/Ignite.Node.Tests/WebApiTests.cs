/*
 * RunningNode is an xUnit class fixture that writes a node config and then starts the real node
 * executable on a free loopback port. The config turns anonymous loopback access off and adds a
 * viewer, ann, who must change her password. It reads the one-time bearer token from the banner on
 * standard output, drains the rest of the output, and waits until the web API answers. WebApiTests
 * and WebPageTests each take it as a class fixture, so every test in one class shares a single
 * node and HttpClient. DisposeAsync kills the node and deletes the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Ignite.Core.Configuration;
using Ignite.Node.Configuration;
using Ignite.Node.Web;
using Ignite.Tests;

namespace Ignite.Node.Tests;

/// <summary>
/// The node itself, started as its users start it on a fresh data folder and a loopback port, with anonymous
/// loopback access off and a user who must change the password; its one-time token is read from the banner.
/// </summary>
public sealed class RunningNode : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "ignite-web-" + Guid.NewGuid().ToString("N"));
    private Process _node = null!;

    /// <summary>
    /// Cookies are off so that a login in one test cannot carry into another test that shares the
    /// client; tests that need a session send the Cookie header by hand.
    /// </summary>
    public HttpClient Http { get; } = new(new HttpClientHandler { UseCookies = false });
    public string Token { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var port = TestNode.FreePort();
        var config = new NodeConfig();
        config.Web.AllowAnonymousLoopback = false;
        var ann = NodeUsers.Create("ann", "first-password", "viewer");
        // MustChangePassword is set before saving, so the node starts with ann already required to
        // change her password.
        ann.MustChangePassword = true;
        config.Web.Users.Add(ann);
        await new YamlConfigStore(Path.Combine(_data, "config")).SaveAsync(config, "node");

        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ignite.exe" : "ignite"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in new[] { "--data", _data, "--port", port.ToString(), "--no-update" })
            start.ArgumentList.Add(arg);
        _node = Process.Start(start)!;
        Http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");

        // The banner comes before the web API listens.
        while (Token.Length == 0 && await _node.StandardOutput.ReadLineAsync() is { } line)
            Token = Regex.Match(line, "ign_[A-Za-z0-9_-]+").Value;
        // The rest of its output is not read, so it must not fill the pipe.
        _ = _node.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

        // Any HTTP response counts as ready, even 401. Only a refused connection is retried, every
        // 100 ms until 30 seconds pass, and then the exception propagates.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var _ = await Http.GetAsync("api/auth/me");
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task DisposeAsync()
    {
        if (!_node.HasExited)
        {
            _node.Kill(entireProcessTree: true);
            await _node.WaitForExitAsync();
        }
        Http.Dispose();
        Directory.Delete(_data, true);
    }
}

/// <summary>
/// Each test here runs against the one node its RunningNode fixture started, so changes made by one
/// test are visible to the others.
/// </summary>
public sealed class WebApiTests(RunningNode node) : IClassFixture<RunningNode>
{
    [Fact]
    public async Task ACommandRunsWithTheBannersTokenAndIsRefusedWithoutOne()
    {
        Assert.StartsWith("ign_", node.Token);
        // The same content object is sent twice: once without credentials, and once with the token
        // in a Bearer header.
        var command = JsonContent.Create(new CommandRequest("status"));

        using var refused = await node.Http.PostAsync("api/commands", command);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/commands") { Content = command };
        request.Headers.Authorization = new("Bearer", node.Token);
        using var answered = await node.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var result = await answered.Content.ReadFromJsonAsync<CommandAnswer>();
        Assert.True(result!.Success, result.Message);
        // No instances have been created in this fixture's node, so status reports a total of 0.
        Assert.Contains("Instances : 0 total", result.Message);
    }

    [Fact]
    public async Task AUserWhoMustChangeThePasswordCanDoNothingElseUntilThen()
    {
        using var wrong = await node.Http.PostAsJsonAsync("api/auth/login", new LoginRequest("ann", "guess"));
        using var login = await node.Http.PostAsJsonAsync("api/auth/login", new LoginRequest("ann", "first-password"));
        // Keeps only the name=value part of the single Set-Cookie header and drops the attributes
        // that follow the first semicolon.
        var cookie = login.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

        Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null) =>
            node.Http.SendAsync(new HttpRequestMessage(method, path)
            {
                Headers = { { "Cookie", cookie } },
                Content = body is null ? null : JsonContent.Create(body),
            });

        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // Forbidden, not Unauthorized: the session is valid, but a pending password change blocks
        // other calls.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "api/instances")).StatusCode);
        // A wrong current password is refused with BadRequest, and the change is not made.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Send(HttpMethod.Post, "api/auth/password", new ChangePasswordRequest("guess", "second-password"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await Send(HttpMethod.Post, "api/auth/password", new ChangePasswordRequest("first-password", "second-password"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "api/instances")).StatusCode);
        // A viewer still may not change what the servers run.
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Send(HttpMethod.Post, "api/instances", new CreateInstanceRequest("x", "sim", FreshInstall: true))).StatusCode);
    }

    private sealed record CommandAnswer(bool Success, string? Message);
}
