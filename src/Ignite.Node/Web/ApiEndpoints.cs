/*
 * Registers the node's HTTP API and the handlers behind it. Sign-in is mapped on its own; every
 * other route sits in one group whose filter authenticates the caller and stores it in the
 * request's items. Each handler first checks a permission against that caller with Refuse, then
 * finds the server by id, then does its work. The executor routes all pass through RunAsync, which
 * logs the change and turns expected exceptions into a 400 `{error}` answer. Any other exception
 * is left to propagate out of the handler.
 */
using Ignite.Commands;
using Ignite.Configuration;
using Ignite.Core;
using Ignite.Core.Backups;
using Ignite.Core.Commands;
using Ignite.Core.Instances;
using Ignite.Core.Updates;
using Ignite.Game;
using Ignite.Node.Agent;
using Ignite.Node.Configuration;
using Ignite.Protocol;
using Ignite.Security;

namespace Ignite.Node.Web;

/// <summary>
/// The node's web API under <c>/api</c>: signing in, running a node command, pairing with a panel, the games and creating a server, and one
/// route for each of the executors the panel uses too, with the same permission the panel's command needs.
/// Every route goes through <see cref="NodeAuthenticator"/>; answers are JSON, refusals <c>{error}</c>.
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// An extension method that maps every route and returns the same app, so the call can be
    /// chained in startup.
    /// </summary>
    public static WebApplication MapIgniteApi(this WebApplication app)
    {
        // Mapped on the app rather than on the group, so it escapes the Authenticate filter.
        // Inside the group, a caller without a session would get a 401 before they could ever sign
        // in.
        app.MapPost("/api/auth/login", Login);

        // The filter runs before each handler on this group and on groups nested under it, so
        // Caller(http) finds the WebCaller in Items in every one of them.
        var api = app.MapGroup("/api").AddEndpointFilter(Authenticate);
        api.MapPost("/auth/logout", Logout);
        // No Refuse here: any authenticated caller, including one who still must change the
        // password, can see who they are.
        api.MapGet("/auth/me", (HttpContext http) => Describe(Caller(http)));
        api.MapPost("/auth/password", ChangePasswordAsync);
        api.MapPost("/commands", RunCommandAsync);
        // Refuse answers null when the permission is held, so the ?? falls through to the list.
        // freshInstall is null for an adapter that offers no fresh install.
        api.MapGet("/adapters", (HttpContext http, InstanceManager instances) => Refuse(http, "instance.create")
            ?? Results.Json(instances.Adapters.Select(a => new { id = a.Id, displayName = a.DisplayName, freshInstall = a.FreshInstall?.Description })));
        api.MapPost("/adapters/{adapterId}/validate", ValidateAsync);

        // Answers the last view StartAsync or the background wait stored, so polling this route
        // follows a pairing from waiting to paired, expired or failed.
        api.MapGet("/pairing", (HttpContext http, PanelPairing pairing) =>
            Refuse(http, "node.settings") ?? Results.Json(pairing.Current));
        // A 404 rather than an empty body when FindLocalPanel finds no local panel file.
        api.MapGet("/pairing/local", (HttpContext http, PanelPairing pairing) =>
            Refuse(http, "node.settings") ?? (pairing.FindLocalPanel() is { } local
                ? Results.Json(local)
                : Error("There is no panel on this machine.", StatusCodes.Status404NotFound)));
        api.MapPost("/pairing", PairAsync);

        api.MapGet("/instances", ListInstances);
        api.MapPost("/instances", CreateInstanceAsync);

        // A nested group: every route under it gets the {id} route value and still passes through
        // the parent's Authenticate filter.
        var one = api.MapGroup("/instances/{id}");
        one.MapGet("", DetailAsync);
        one.MapGet("/settings", Settings);
        one.MapPut("/settings", UpdateSettingsAsync);
        one.MapGet("/worlds", WorldsAsync);
        // A blank message throws ArgumentException inside the act, and ActAsync answers that as a
        // 400 "Say what?" rather than a server error.
        one.MapPost("/chat", (HttpContext http, string id, ChatRequest body) =>
            ActAsync(http, id, "instance.console", (i, ct) => string.IsNullOrWhiteSpace(body.Message)
                ? throw new ArgumentException("Say what?")
                : i.SendChatAsync(body.Message, ct)));
        // The body is optional, so a kick without one passes a null reason.
        one.MapPost("/players/{playerId}/kick", (HttpContext http, string id, string playerId, ReasonRequest? body) =>
            ActAsync(http, id, "players.kick", (i, ct) => i.KickPlayerAsync(playerId, body?.Reason, ct)));
        one.MapPost("/players/{playerId}/ban", (HttpContext http, string id, string playerId, ReasonRequest? body) =>
            ActAsync(http, id, "players.ban", (i, ct) => i.BanPlayerAsync(playerId, body?.Reason, ct)));

        // The three config-section routes build one request type and differ only in whether a
        // section and values are given; ConfigSectionExecutor decides what each shape does.
        one.MapGet("/config-sections", (HttpContext http, string id) => ConfigSectionAsync(http, id, new()));
        one.MapGet("/config-sections/{section}", (HttpContext http, string id, string section) =>
            ConfigSectionAsync(http, id, new(section)));
        one.MapPut("/config-sections/{section}", (HttpContext http, string id, string section, Dictionary<string, string> values) =>
            ConfigSectionAsync(http, id, new(section, values)));

        // [AsParameters] binds the request's properties from the route and query string. The
        // executor is handed the server's log directories rather than the server itself.
        one.MapGet("/log-files", (HttpContext http, string id, [AsParameters] LogFileRequest request) =>
            RunAsync(http, id, request, async (i, r, ct) => await LogFileExecutor.ExecuteAsync(i.LogDirectories, r, ct), LogFileExecutor.IsExpected));

        // The HTTP verb and path pick the backup operation: GET uses the request's defaults, POST
        // makes a backup, and the restore and DELETE routes carry the backup's id.
        one.MapGet("/backups", (HttpContext http, string id) => BackupAsync(http, id, new()));
        one.MapPost("/backups", (HttpContext http, string id) => BackupAsync(http, id, new(BackupOperation.Backup)));
        one.MapPost("/backups/{backupId}/restore", (HttpContext http, string id, string backupId) =>
            BackupAsync(http, id, new(BackupOperation.Restore, backupId)));
        one.MapDelete("/backups/{backupId}", (HttpContext http, string id, string backupId) =>
            BackupAsync(http, id, new(BackupOperation.Delete, backupId)));

        one.MapGet("/update", (HttpContext http, string id) => GameUpdateAsync(http, id, new()));
        one.MapPost("/update/check", (HttpContext http, string id) => GameUpdateAsync(http, id, new(GameUpdateOperation.Check)));
        // force and now come from the query and default to false. For example, POST
        // /update?force=true builds an Update with force true and now false.
        one.MapPost("/update", (HttpContext http, string id, bool force = false, bool now = false) =>
            GameUpdateAsync(http, id, new(GameUpdateOperation.Update, force, now)));
        one.MapDelete("/update", (HttpContext http, string id) => GameUpdateAsync(http, id, new(GameUpdateOperation.Cancel)));

        // Every filter is optional. Paging defaults to offset 0, limit 100, ascending; for example
        // GET /entities?search=x&limit=20 asks for the Summary with offset 0 and limit 20.
        one.MapGet("/entities", (HttpContext http, string id, string? search, string? owner, string? kind, string? stat,
                double? min, double? max, string? sort, bool descending = false, int offset = 0, int limit = 100) =>
            EntitiesAsync(http, id, new(EntityOperation.Summary, search, owner, kind, stat, min, max, sort, descending, offset, limit)));
        // The body's Operation is overwritten with Apply, so a body naming another operation
        // cannot turn this POST into something else. The factions and known-players POSTs below do
        // the same.
        one.MapPost("/entities/apply", (HttpContext http, string id, EntityRequest request) =>
            EntitiesAsync(http, id, request with { Operation = EntityOperation.Apply }));

        one.MapGet("/factions", (HttpContext http, string id) => FactionsAsync(http, id, new()));
        one.MapPost("/factions", (HttpContext http, string id, FactionRequest request) =>
            FactionsAsync(http, id, request with { Operation = FactionOperation.Apply }));

        one.MapGet("/known-players", (HttpContext http, string id) => KnownPlayersAsync(http, id, new()));
        one.MapPost("/known-players", (HttpContext http, string id, KnownPlayerRequest request) =>
            KnownPlayersAsync(http, id, request with { Operation = KnownPlayerOperation.Apply }));

        // Each plugin route maps to one GamePluginOperation, with the plugin id taken from the
        // path where there is one.
        one.MapGet("/game-plugins", (HttpContext http, string id) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.List)));
        one.MapGet("/game-plugins/browse", (HttpContext http, string id, string? search) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.Browse, Search: search)));
        one.MapPost("/game-plugins/{pluginId}", (HttpContext http, string id, string pluginId) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.Install, pluginId)));
        one.MapDelete("/game-plugins/{pluginId}", (HttpContext http, string id, string pluginId) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.Remove, pluginId)));
        one.MapPut("/game-plugins/{pluginId}/enabled", (HttpContext http, string id, string pluginId, GamePluginEnabledRequest body) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.SetEnabled, pluginId, Enabled: body.Enabled)));
        one.MapGet("/game-plugins/{pluginId}/config", (HttpContext http, string id, string pluginId) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.GetConfig, pluginId)));
        one.MapPut("/game-plugins/{pluginId}/config", (HttpContext http, string id, string pluginId, Dictionary<string, string> values) =>
            GamePluginsAsync(http, id, new(GamePluginOperation.SaveConfig, pluginId, Values: values)));

        return app;
    }

    /// <summary>What a game's progress looks like to the panel and the web UI, or null when it is busy with nothing.</summary>
    public static object? ProgressView(GameProgress? progress) => progress is null
        ? null
        : new
        {
            activity = progress.Activity,
            percent = progress.Percent,
            steps = progress.Steps?.Select(s => new { label = s.Label, state = s.State.ToString().ToLowerInvariant() }),
        };

    // ---- Who is asking ----------------------------------------------------------------------

    private static async ValueTask<object?> Authenticate(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        // The authenticator is resolved from the request's services each time. With no caller, the
        // filter answers 401 and the handler never runs.
        if (http.RequestServices.GetRequiredService<NodeAuthenticator>().Authenticate(http) is not { } caller)
            return Error("Sign in, or send an API token as Authorization: Bearer <token>.", StatusCodes.Status401Unauthorized);

        // A user who must change the password can only do that, see who they are, or sign out.
        if (caller.MustChangePassword && !http.Request.Path.StartsWithSegments("/api/auth"))
            return Error("Change your password first.", StatusCodes.Status403Forbidden);

        // Stored under the type as its key; Caller reads it back from here, which is why handlers
        // must run behind this filter.
        http.Items[typeof(WebCaller)] = caller;
        // Only reached once the caller is known and allowed through, so the handler sees an
        // authenticated request.
        return await next(context);
    }

    /// <summary>
    /// The null-forgiving cast holds only for handlers behind the group's filter; Login never calls
    /// it.
    /// </summary>
    private static WebCaller Caller(HttpContext http) => (WebCaller)http.Items[typeof(WebCaller)]!;

    /// <summary>
    /// Permissions are sorted so the answer lists them in a stable order.
    /// </summary>
    private static object Describe(WebCaller caller) => new
    {
        name = caller.Name,
        role = caller.Role.Name,
        permissions = caller.Role.Permissions.Order(),
        mustChangePassword = caller.MustChangePassword,
    };

    /// <summary>
    /// Not behind the filter, so it takes the authenticator as an injected parameter instead of a
    /// stored caller.
    /// </summary>
    private static IResult Login(HttpContext http, NodeAuthenticator auth, LoginRequest body)
    {
        // SignIn answers a session token, or null for a wrong name or password, and both cases get
        // the same message.
        if (auth.SignIn(body.Name, body.Password) is not { } session)
            return Error("Wrong name or password.", StatusCodes.Status401Unauthorized);

        // HttpOnly keeps the token away from page scripts and Strict keeps it off cross-site
        // requests. Secure is set only for HTTPS requests, so signing in over plain HTTP still
        // keeps the cookie.
        http.Response.Cookies.Append(NodeAuthenticator.SessionCookie, session, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = http.Request.IsHttps,
        });
        // Looked up after a successful SignIn, so the user is taken to exist; the answer carries
        // whether a password change is due.
        var user = auth.FindUser(body.Name)!;
        return Results.Json(new { name = user.Name, role = user.Role, mustChangePassword = user.MustChangePassword });
    }

    /// <summary>
    /// A caller who signed in with an API token has no cookie, so nothing is revoked for them.
    /// </summary>
    private static IResult Logout(HttpContext http, SessionStore sessions)
    {
        if (http.Request.Cookies.TryGetValue(NodeAuthenticator.SessionCookie, out var session))
            sessions.Revoke(session);
        // Deleted whether or not a session was found, so the browser drops any stale cookie.
        http.Response.Cookies.Delete(NodeAuthenticator.SessionCookie);
        // An empty object keeps every answer JSON.
        return Results.Json(new { });
    }

    /// <summary>
    /// Runs behind the filter, which lets a caller who must change the password reach this route
    /// under /api/auth.
    /// </summary>
    private static async Task<IResult> ChangePasswordAsync(HttpContext http, NodeAuthenticator auth, NodeConfig config,
        IConfigStore store, ChangePasswordRequest body)
    {
        // The caller's name is looked up among the node's users; a caller who is not one of them
        // gets a 400.
        if (auth.FindUser(Caller(http).Name) is not { } user)
            return Error("Only a signed-in user has a password to change.");
        // The current password is checked again even though the caller is already authenticated.
        if (!NodeUsers.Verify(user, body.Current))
            return Error("The current password is wrong.");
        // A blank password, or one equal to the current one, is refused.
        if (string.IsNullOrWhiteSpace(body.New) || body.New == body.Current)
            return Error("Choose a new password.");

        NodeUsers.SetPassword(user, body.New);
        // Cleared before the save, so the one write carries both the new password and the cleared
        // flag.
        user.MustChangePassword = false;
        // Saved under the "node" name; if the request is aborted, the save is cancelled with it.
        await store.SaveAsync(config, "node", http.RequestAborted);
        return Results.Json(new { });
    }

    // ---- The node ---------------------------------------------------------------------------

    /// <summary>A node command, as typed at the console; the dispatcher checks the command's own permission.</summary>
    private static async Task<IResult> RunCommandAsync(HttpContext http, CommandDispatcher dispatcher, CommandRequest body)
    {
        // The caller's permissions are passed along, so the dispatcher checks each command's own
        // permission and this route needs none.
        var caller = Caller(http);
        // The output callback may be called from several threads, hence the lock around each Add.
        var output = new List<string>();
        var result = await dispatcher.ExecuteAsync(body.Command, CommandSource.WebUi, caller.Name, caller.Role.Permissions,
            body.InstanceId, (line, _) => { lock (output) output.Add(line); return Task.CompletedTask; }, http.RequestAborted);
        // A failed command still answers 200, with success false and its message.
        return Results.Json(new { success = result.Success, message = result.Message, output });
    }

    /// <summary>Starts pairing with a panel; the answer is where it stands, and polling GET /pairing follows it.</summary>
    private static async Task<IResult> PairAsync(HttpContext http, PanelPairing pairing, PairRequest body)
    {
        // Refused before StartAsync, so a caller without the permission cannot start a pairing.
        if (Refuse(http, "node.settings") is { } refused)
            return refused;
        var view = await pairing.StartAsync(body, http.RequestAborted);
        // Any view carrying an Error, such as "failed", answers 400; "waiting" and "paired" answer
        // 200.
        return Results.Json(view, statusCode: view.Error is null ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
    }

    private static async Task<IResult> ValidateAsync(HttpContext http, InstanceManager instances, string adapterId, ValidateRequest body)
    {
        if (Refuse(http, "instance.create") is { } refused)
            return refused;
        // An unknown adapter answers 404 here, while CreateInstanceAsync answers the same case
        // with 400.
        if (instances.GetAdapter(adapterId) is not { } adapter)
            return Error($"No adapter '{adapterId}' on this node.", StatusCodes.Status404NotFound);
        if (string.IsNullOrWhiteSpace(body.Path))
            return Error("Give the path of an install.");

        // The path is made absolute, relative to the node's working directory, before the adapter
        // inspects it.
        return Results.Json(await adapter.ValidateInstallationAsync(Path.GetFullPath(body.Path), http.RequestAborted));
    }

    /// <summary>
    /// With no snapshot yet, the counts fall back to 0 while simulation speed and memory stay null.
    /// </summary>
    private static IResult ListInstances(HttpContext http, InstanceManager instances) =>
        Refuse(http, "instance.view") ?? Results.Json(instances.Instances.Select(i => new
        {
            id = i.Id,
            name = i.Definition.Name,
            adapterId = i.Definition.AdapterId,
            state = i.State.ToString(),
            progress = ProgressView(i.Progress),
            playerCount = i.LastSnapshot?.PlayerCount ?? 0,
            maxPlayers = i.LastSnapshot?.MaxPlayers ?? 0,
            simulationSpeed = i.LastSnapshot?.SimulationSpeed,
            memoryBytes = i.LastSnapshot?.MemoryBytes,
            restartAttempts = i.RestartAttempts,
        }));

    /// <summary>Adds a server as the panel's CreateInstance does: the install checked first, started with the node.</summary>
    private static async Task<IResult> CreateInstanceAsync(HttpContext http, InstanceManager instances, IgniteNodePaths paths,
        CreateInstanceRequest body)
    {
        if (Refuse(http, "instance.create") is { } refused)
            return refused;
        // Both fields are checked before the adapter lookup, so a missing adapter id never reaches
        // GetAdapter.
        if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.AdapterId))
            return Error("Name and adapter are both required.");
        if (instances.GetAdapter(body.AdapterId) is not { } adapter)
            return Error($"No adapter '{body.AdapterId}' on this node.");
        var name = body.Name.Trim();
        // The name is trimmed before the duplicate check, so "Alpha " and "Alpha" count as one
        // name.
        if (instances.Resolve(name) is not null)
            return Error($"An instance named '{name}' already exists on this node.");

        // The install paths of the existing servers are passed along with the request, so the
        // preparation sees which folders other servers already use.
        var prepared = await InstallPreparation.PrepareAsync(adapter, name, body.InstallPath, body.FreshInstall, paths,
            instances.Instances.Select(i => i.Definition.InstallPath), http.RequestAborted);
        // An unusable install answers 400 with both the refusal and the validation errors.
        if (!prepared.IsUsable)
            return Results.Json(new { error = prepared.Refusal, errors = prepared.Validation.Errors }, statusCode: StatusCodes.Status400BadRequest);

        // The "N" format gives 32 hex digits with no dashes; the first 12 become the id, which
        // also names the server's data path.
        var id = Guid.NewGuid().ToString("N")[..12];
        // autoStart is true, so the new server is started as soon as it is added.
        var created = await instances.AddAsync(new GameInstanceDefinition
        {
            Id = id,
            Name = name,
            AdapterId = adapter.Id,
            InstallPath = prepared.InstallPath,
            DataPath = paths.DataPathFor(id),
            AdapterSettings = prepared.Settings,
        }, autoStart: true, http.RequestAborted);
        Logger(http).LogInformation("{Caller} created instance {Name} ({Id}) from the web API.", Caller(http).Name, name, id);

        return Results.Json(new
        {
            instanceId = created.Id,
            name = created.Definition.Name,
            adapterId = created.Definition.AdapterId,
            installPath = created.Definition.InstallPath,
            detectedVersion = prepared.Validation.Version,
            installWarnings = prepared.Validation.Warnings,
        });
    }

    // ---- One server -------------------------------------------------------------------------

    private static async Task<IResult> DetailAsync(HttpContext http, InstanceManager instances, string id, long? logCursor)
    {
        // The caller's permissions are passed so the detail can depend on them; logCursor comes
        // from the query string.
        if (Refuse(http, "instance.view") is { } refused)
            return refused;
        return instances.Get(id) is { } instance
            ? Results.Json(await InstanceViews.DetailAsync(instance, Caller(http).Role.Permissions, logCursor))
            : NoInstance(id);
    }

    /// <summary>
    /// GetAdapter may find nothing for the stored adapter id, and InstanceViews.Settings is handed
    /// that result as it is.
    /// </summary>
    private static IResult Settings(HttpContext http, InstanceManager instances, string id) =>
        Refuse(http, "instance.config.view")
        ?? (instances.Get(id) is { } instance
            ? Results.Json(InstanceViews.Settings(instance, instances.GetAdapter(instance.Definition.AdapterId)))
            : NoInstance(id));

    /// <summary>The worlds a setting whose choices come from "worlds" offers.</summary>
    private static async Task<IResult> WorldsAsync(HttpContext http, InstanceManager instances, string id) =>
        Refuse(http, "instance.config.view")
        ?? (instances.Get(id) is { } instance
            ? Results.Json(await instance.ListWorldsAsync(http.RequestAborted))
            : NoInstance(id));

    private static async Task<IResult> UpdateSettingsAsync(HttpContext http, InstanceManager instances, string id,
        Dictionary<string, string> values)
    {
        if (Refuse(http, "instance.config.edit") is { } refused)
            return refused;
        try
        {
            // An unknown id or a rejected change surfaces as an exception, caught below.
            await instances.UpdateSettingsAsync(id, values, http.RequestAborted);
        }
        catch (SettingsValidationException ex)
        {
            // Validation failures carry a per-setting error list alongside the message.
            return Results.Json(new { error = ex.Message, errors = ex.Errors }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (InvalidOperationException ex)
        {
            return Error(ex.Message);
        }

        // Logged only after a successful update; only the number of settings is logged, not their
        // values.
        Logger(http).LogInformation("{Caller} changed {Count} setting(s) of {Instance} from the web API.", Caller(http).Name, values.Count, id);
        // Answers the settings as they now stand, read again after the update.
        return Settings(http, instances, id);
    }

    /// <summary>Something done to a running server that answers nothing but whether it worked.</summary>
    private static async Task<IResult> ActAsync(HttpContext http, string id, string permission,
        Func<ManagedInstance, CancellationToken, Task> act)
    {
        // Permission first, then the server, so a caller without the permission learns nothing
        // about which ids exist.
        if (Refuse(http, permission) is { } refused)
            return refused;
        if (http.RequestServices.GetRequiredService<InstanceManager>().Get(id) is not { } instance)
            return NoInstance(id);
        try
        {
            await act(instance, http.RequestAborted);
            return Results.Json(new { });
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or TimeoutException or ArgumentException)
        {
            // Only these four exception types become a 400; any other propagates out of the
            // handler.
            return Error(ex.Message);
        }
    }

    private static Task<IResult> ConfigSectionAsync(HttpContext http, string id, ConfigSectionRequest request) =>
        RunAsync(http, id, request, async (i, r, ct) => await ConfigSectionExecutor.ExecuteAsync(i, r, ct), ConfigSectionExecutor.IsExpected);

    /// <summary>
    /// The backup executor is synchronous, so its result is wrapped in a finished task and the
    /// cancellation token is unused.
    /// </summary>
    private static Task<IResult> BackupAsync(HttpContext http, string id, BackupRequest request) =>
        RunAsync(http, id, request,
            (i, r, _) => Task.FromResult<object?>(BackupExecutor.Execute(http.RequestServices.GetRequiredService<BackupService>(), i, r)),
            BackupExecutor.IsExpected);

    private static Task<IResult> GameUpdateAsync(HttpContext http, string id, GameUpdateRequest request) =>
        RunAsync(http, id, request,
            async (i, r, ct) => await GameUpdateExecutor.ExecuteAsync(http.RequestServices.GetRequiredService<GameUpdateService>(), i, r, ct),
            GameUpdateExecutor.IsExpected);

    /// <summary>
    /// A server with no entity access throws inside execute, so the throw is answered as a refusal
    /// only if EntityExecutor.IsExpected accepts it.
    /// </summary>
    private static Task<IResult> EntitiesAsync(HttpContext http, string id, EntityRequest request) =>
        RunAsync(http, id, request,
            async (i, r, ct) => await EntityExecutor.ExecuteAsync(
                i.Entities ?? throw new InvalidOperationException("This server's backend cannot reach its entities."), r, ct),
            EntityExecutor.IsExpected);

    private static Task<IResult> FactionsAsync(HttpContext http, string id, FactionRequest request) =>
        RunAsync(http, id, request,
            async (i, r, ct) => await FactionExecutor.ExecuteAsync(
                i.Factions ?? throw new InvalidOperationException("This server's game has no factions Ignite can reach."), r, ct),
            FactionExecutor.IsExpected);

    private static Task<IResult> KnownPlayersAsync(HttpContext http, string id, KnownPlayerRequest request) =>
        RunAsync(http, id, request,
            async (i, r, ct) => await KnownPlayerExecutor.ExecuteAsync(
                i.KnownPlayers ?? throw new InvalidOperationException("This server's backend cannot list its players."), r, ct),
            KnownPlayerExecutor.IsExpected);

    /// <summary>
    /// Alone among these wrappers, it passes a describe function, which turns an expected exception
    /// into its own message.
    /// </summary>
    private static Task<IResult> GamePluginsAsync(HttpContext http, string id, GamePluginRequest request) =>
        RunAsync(http, id, request,
            (i, r, ct) => GamePluginExecutor.ExecuteAsync(
                i.GamePlugins ?? throw new InvalidOperationException("This server's backend has no plugin system Ignite can manage."), r, ct),
            GamePluginExecutor.IsExpected, GamePluginExecutor.Describe);

    /// <summary>
    /// One executor's request about one server, as the panel agent runs it: the request's permission, the
    /// server, the change logged, and the expected failures answered as refusals.
    /// </summary>
    private static async Task<IResult> RunAsync<TRequest>(HttpContext http, string id, TRequest request,
        Func<ManagedInstance, TRequest, CancellationToken, Task<object?>> execute,
        Func<Exception, bool> isExpected, Func<Exception, string>? describe = null) where TRequest : IInstanceRequest
    {
        // The permission comes from the request itself, so each operation of one executor can need
        // a different permission.
        if (Refuse(http, request.Permission) is { } refused)
            return refused;
        if (http.RequestServices.GetRequiredService<InstanceManager>().Get(id) is not { } instance)
            return NoInstance(id);
        // Logged before executing whenever the request names a change, so a change that then fails
        // is still in the log.
        if (request.Change is { } change)
            Logger(http).LogInformation("{Caller} on {Instance} from the web API: {Change}.", Caller(http).Name, id, change);

        try
        {
            // An executor that answers null gets {} back, so the body is always a JSON object.
            return Results.Json(await execute(instance, request, http.RequestAborted) ?? new { });
        }
        catch (SettingsValidationException ex)
        {
            // Caught before the isExpected filter, so validation errors keep their per-field list
            // whatever the executor counts as expected.
            return Results.Json(new { error = ex.Message, errors = ex.Errors }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex) when (isExpected(ex))
        {
            // describe, where given, supplies the text; otherwise the exception's own message is
            // sent.
            return Error(describe?.Invoke(ex) ?? ex.Message);
        }
    }

    // ---- Answers ----------------------------------------------------------------------------

    private static IResult? Refuse(HttpContext http, string permission) =>
        Caller(http).Role.Permissions.Satisfies(permission)
            ? null
            : Error($"You need the '{permission}' permission.", StatusCodes.Status403Forbidden);

    /// <summary>
    /// A 404 naming the id that was not found.
    /// </summary>
    private static IResult NoInstance(string id) => Error($"No instance '{id}'.", StatusCodes.Status404NotFound);

    /// <summary>
    /// Every refusal in this class comes through here as `{error}`, with 400 unless a status is
    /// given.
    /// </summary>
    private static IResult Error(string message, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// A logger is created on each call, under this class's full name as its category.
    /// </summary>
    private static ILogger Logger(HttpContext http) =>
        http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ApiEndpoints).FullName!);
}
