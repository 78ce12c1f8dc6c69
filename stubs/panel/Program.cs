using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ignite.Protocol;
using Microsoft.AspNetCore.SignalR;

namespace IgnitePanelStandIn;

/// <summary>
/// Stands in for the Ignite panel, the remote server that commands nodes, which cannot be had here. It listens
/// on loopback only (<c>--port N</c>, default a free one) and keeps everything in memory:
/// <list type="bullet">
/// <item>the hub nodes dial, <c>/hubs/node</c> (<see cref="NodeHub"/>);</item>
/// <item>for whoever runs it: <c>GET /nodes</c> (the nodes and their last state reports and heartbeats),
/// <c>POST /nodes/{id}/commands</c> (an <c>ExecuteCommand</c> of any kind, answered with the node's result),
/// <c>GET /commands/{id}</c>, and <c>POST /nodes/{id}/state-report</c>, <c>/entitlements</c> and
/// <c>/disconnect</c>;</item>
/// <item>the pairing the node's <c>PanelPairing</c> runs: <c>POST /api/pairing</c> hands out a code,
/// <c>/pair/{code}</c> approves it, <c>GET /api/pairing/{token}</c> hands the node its secret once approved;
/// and with <c>--local</c> it writes the local panel file whose secret <c>POST /api/local/pair</c> takes.</item>
/// </list>
/// It grants only the free entitlement set.
/// </summary>
public static class Program
{
    /// <summary>What a panel user may do on a node, sent with a command that names no permissions.</summary>
    private static readonly string[] AllPermissions =
    [
        "instance.view", "instance.create", "instance.config.view", "instance.config.edit", "instance.logs",
        "players.view", "players.ban", "players.promote", "players.kick", "factions.view", "factions.manage",
        "plugins.view", "plugins.manage", "backups.view", "backups.create", "backups.restore", "instance.update",
        "instance.start", "instance.stop", "instance.restart", "instance.delete", "instance.console", "node.settings",
    ];

    public static async Task Main(string[] args)
    {
        var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
        var app = Build(port);
        await app.StartAsync();

        var url = app.Urls.First();
        if (args.Contains("--local"))
        {
            var path = LocalPanelFile.ResolvePath();
            new LocalPanelFile(url, PanelState.Tenant, app.Services.GetRequiredService<PanelState>().LocalSecret).Write(path);
            Console.WriteLine($"Wrote the local panel file {path}.");
        }
        Console.WriteLine($"Stand-in panel listening on {url} (nodes dial {url}/hubs/node). Ctrl+C stops it.");
        await app.WaitForShutdownAsync();
    }

    /// <param name="filter">Also sees each hub call, for a test that stands in for the panel failing.</param>
    public static WebApplication Build(int port, IHubFilter? filter = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSingleton<PanelState>();
        // Node answers (a detail view with its log and chat lines) go well past the default 32 KB.
        builder.Services.AddSignalR(o =>
        {
            o.MaximumReceiveMessageSize = 16 * 1024 * 1024;
            if (filter is not null)
                o.AddFilter(filter);
        });
        // Whoever drives the stand-in may name the command kind; the hub still sends it as its number.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var app = builder.Build();
        var panel = app.Services.GetRequiredService<PanelState>();
        var hub = app.Services.GetRequiredService<IHubContext<NodeHub>>();
        app.MapHub<NodeHub>("/hubs/node");

        app.MapGet("/nodes", () => panel.Nodes.Values.Where(n => n.NodeId is not null).Select(n => new
        {
            n.NodeId, n.NodeName, connected = n.ConnectionId is not null, n.Heartbeat, n.State,
        }));

        app.MapPost("/nodes/{nodeId}/commands", async (string nodeId, CommandOrder order) =>
        {
            if (panel.Connected(nodeId) is not { } node)
                return NoNode(nodeId);
            var command = new PanelCommand
            {
                CommandId = Guid.NewGuid().ToString("N"),
                Kind = order.Kind,
                InstanceId = order.InstanceId,
                // A JSON string is sent as its text (Discover takes a bare adapter id), anything else as JSON.
                Payload = order.Payload is { ValueKind: JsonValueKind.String } text ? text.GetString() : order.Payload?.GetRawText(),
                CommandLine = order.CommandLine ?? "",
                Invoker = "stand-in user",
                Permissions = order.Permissions ?? AllPermissions,
            };
            var result = panel.Results[command.CommandId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await hub.Clients.Client(node.ConnectionId!).SendAsync("ExecuteCommand", command);
            try
            {
                return Results.Json(View(await result.Task.WaitAsync(TimeSpan.FromSeconds(60))));
            }
            catch (TimeoutException)
            {
                return Results.Json(new { command.CommandId, pending = true }, statusCode: StatusCodes.Status202Accepted);
            }
        });
        app.MapGet("/commands/{commandId}", (string commandId) =>
            !panel.Results.TryGetValue(commandId, out var result) ? Results.Json(new { error = $"No command '{commandId}'." }, statusCode: 404)
            : result.Task.IsCompleted ? Results.Json(View(result.Task.Result))
            : Results.Json(new { commandId, pending = true }, statusCode: StatusCodes.Status202Accepted));

        app.MapPost("/nodes/{nodeId}/state-report", (string nodeId) => SendAsync(nodeId, "RequestStateReport"));
        app.MapPost("/nodes/{nodeId}/entitlements", (string nodeId) => SendAsync(nodeId, "UpdateEntitlements", EntitlementSet.Free));
        app.MapPost("/nodes/{nodeId}/disconnect", (string nodeId, DisconnectOrder? order) =>
            SendAsync(nodeId, "Disconnect", order?.Reason ?? "Disconnected from the stand-in panel."));

        app.MapPost("/api/pairing", (HttpContext http, PairingStart start) =>
        {
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            var pairing = panel.Pairings[code] = new PanelPairingCode(code, Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow.AddMinutes(10), start.NodeName);
            return new { code, approveUrl = $"{http.Request.Scheme}://{http.Request.Host}/pair/{code}", pairing.ExpiresAt, pairing.PollToken };
        });
        app.MapGet("/pair/{code}", (string code) => Results.Content(
            $"<form method=post><p>Pair the node {WebUtility.HtmlEncode(Waiting(code)?.NodeName ?? "?")} that shows the code " +
            $"{WebUtility.HtmlEncode(code)} with the tenant '{PanelState.Tenant}'?</p><button>Approve</button></form>", "text/html"));
        app.MapPost("/pair/{code}", (string code) =>
        {
            if (Waiting(code) is not { } pairing)
                return Results.Json(new { error = $"No pairing code '{code}' is waiting." }, statusCode: 404);
            pairing.Approved ??= panel.Add();
            return Results.Content($"Approved: the node showing {code} is paired with the tenant '{PanelState.Tenant}'.");
        });
        app.MapGet("/api/pairing/{token}", (string token) =>
            panel.Pairings.Values.FirstOrDefault(p => p.PollToken == token) is not { } pairing
                ? Results.Json(new { error = "No such pairing." }, statusCode: 404)
                : Results.Json(pairing.Approved is { } node ? new PairingAnswer("approved", PanelState.Tenant, node.Secret)
                    : new PairingAnswer(pairing.ExpiresAt < DateTimeOffset.UtcNow ? "expired" : "pending")));

        app.MapPost("/api/local/pair", (LocalPairRequest request) =>
        {
            if (request.Secret != panel.LocalSecret)
                return Results.Json(new { error = "That is not this panel's local pairing secret." }, statusCode: 403);
            var node = panel.Add();
            node.NodeName = request.NodeName;
            return Results.Json(new PairingAnswer("approved", PanelState.Tenant, node.Secret));
        });

        return app;

        PanelPairingCode? Waiting(string code) =>
            panel.Pairings.TryGetValue(code, out var pairing) && pairing.ExpiresAt > DateTimeOffset.UtcNow ? pairing : null;

        async Task<IResult> SendAsync(string nodeId, string method, object? argument = null)
        {
            if (panel.Connected(nodeId) is not { } node)
                return NoNode(nodeId);
            var client = hub.Clients.Client(node.ConnectionId!);
            await (argument is null ? client.SendAsync(method) : client.SendAsync(method, argument));
            return Results.Json(new { sent = method });
        }
    }

    private static IResult NoNode(string nodeId) => Results.Json(new { error = $"No node '{nodeId}' is connected." }, statusCode: 404);

    /// <summary>A node's result, with its JSON payload as JSON rather than as a string.</summary>
    private static object View(PanelCommandResult r) => new
    {
        r.CommandId, r.Success, r.Output,
        payload = r.Payload is null ? (object?)null : JsonSerializer.Deserialize<JsonElement>(r.Payload),
        r.CompletedAt,
    };
}

/// <summary>A command for a node, as whoever runs the stand-in asks for it.</summary>
public sealed record CommandOrder(
    PanelCommandKind Kind = PanelCommandKind.Command,
    string? InstanceId = null,
    JsonElement? Payload = null,
    string? CommandLine = null,
    string[]? Permissions = null);

public sealed record DisconnectOrder(string? Reason);

/// <summary>What a node asking for a pairing code says of itself.</summary>
public sealed record PairingStart(string? NodeId, string? NodeName);

/// <summary>Where a pairing stands: pending, expired, or approved with the node's credential.</summary>
public sealed record PairingAnswer(string Status, string? Tenant = null, string? NodeSecret = null);
