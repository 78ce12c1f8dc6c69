/*
 * Runs a hosted background service that dials out to a panel over SignalR, registers the node, and
 * then serves the panel's commands while reporting node state. ExecuteAsync waits for activation
 * when the link is off, builds the hub connection with credential headers, wires handlers and
 * connection events, then calls TryConnectAsync and stays in ReportLoopAsync. TryConnectAsync
 * keeps retrying connect plus RegisterAsync until registration succeeds, the node is rejected, or
 * the service stops. Each panel command enters ExecuteCommandAsync, which routes it to a
 * structured handler or to the console dispatcher, and every outcome goes back through
 * ReportResultAsync. The State property is shared by all these paths, and once it is Rejected,
 * reconnecting stops.
 */
using Ignite.Commands;
using Ignite.Configuration;
using Ignite.Core;
using Ignite.Core.Backups;
using Ignite.Core.Commands;
using Ignite.Core.Instances;
using Ignite.Core.Updates;
using Ignite.Game;
using Ignite.Node.Configuration;
using Ignite.Node.Updates;
using Ignite.Node.Web;
using Ignite.Protocol;
using Ignite.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ignite.Node.Agent;

/// <summary>
/// Keeps this node linked to an Ignite cloud panel.
///
/// The node dials OUT over a persistent SignalR connection and keeps it alive,
/// rather than the panel connecting in, so the panel never needs an inbound
/// route into the node's network.
///
/// When the link is disabled or has no URL, this agent logs once and waits
/// until it is activated.
/// </summary>
public sealed class PanelAgent : BackgroundService
{
    /// <summary>
    /// Node settings, read for URLs, credentials and timings; RegisterAsync also writes the issued
    /// secret back into it and saves it.
    /// </summary>
    private readonly NodeConfig _config;
    private readonly InstanceManager _instances;
    private readonly IgniteNodePaths _paths;
    private readonly CommandDispatcher _dispatcher;
    private readonly IConfigStore _configStore;
    private readonly BackupService _backups;
    private readonly GameUpdateService _gameUpdates;
    private readonly ILogger<PanelAgent> _logger;
    /// <summary>
    /// Null until ExecuteAsync builds it, and set back to null by StopAsync after disposal, so
    /// every user checks it or its State first.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Completed by Activate. RunContinuationsAsynchronously keeps the ExecuteAsync continuation
    /// off the thread that calls Activate, so Activate returns without running the whole connect
    /// sequence inline.
    /// </summary>
    private readonly TaskCompletionSource _activated;

    public PanelAgent(
        NodeConfig config,
        InstanceManager instances,
        IgniteNodePaths paths,
        CommandDispatcher dispatcher,
        IConfigStore configStore,
        BackupService backups,
        GameUpdateService gameUpdates,
        ILogger<PanelAgent> logger)
    {
        _config = config;
        _instances = instances;
        _paths = paths;
        _dispatcher = dispatcher;
        _configStore = configStore;
        _backups = backups;
        _gameUpdates = gameUpdates;
        _logger = logger;
        _activated = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>The panel's registration answer, if this node is paired.</summary>
    public AgentState State { get; private set; }

    /// <summary>
    /// Tenant and entitlements from the last accepted registration; an UpdateEntitlements message
    /// can later replace Entitlements.
    /// </summary>
    public string? TenantName { get; private set; }
    public EntitlementSet? Entitlements { get; private set; }
    /// <summary>
    /// Set when registration is refused or the panel sends Disconnect; it is never cleared here.
    /// </summary>
    public string? RejectionReason { get; private set; }

    /// <summary>
    /// TrySetResult makes repeated calls harmless; it only has an effect while ExecuteAsync is
    /// waiting in the offline branch.
    /// </summary>
    public void Activate() => _activated.TrySetResult();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The offline branch handles two cases: the link is disabled, or it is enabled with a
        // blank URL. Either way it waits for Activate and then continues with whatever
        // configuration is current at that point.
        if (!_config.Panel.Enabled || string.IsNullOrWhiteSpace(_config.Panel.Url))
        {
            if (_config.Panel.Enabled)
                _logger.LogWarning("Panel link is enabled but no URL is configured; staying offline.");
            else
                _logger.LogInformation(
                    "Panel link is disabled. Running standalone with no feature restrictions.");

            // Cancellation while waiting ends the service quietly instead of surfacing as an
            // error.
            try { await _activated.Task.WaitAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }

            _logger.LogInformation("Paired with {Panel}; connecting.", _config.Panel.Url);
        }

        // Trimming trailing slashes first keeps the path from doubling, so a base URL ending in
        // "/" still yields a single "/hubs/node".
        var hubUrl = _config.Panel.Url.TrimEnd('/') + "/hubs/node";

        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // Two ways to present a credential, and they are deliberately
                // not interchangeable. A node that already holds its credential
                // presents THAT; only a node without one presents its claim code.

                if (!string.IsNullOrWhiteSpace(_config.Panel.NodeSecret))
                    options.Headers["X-Ignite-Node-Secret"] = _config.Panel.NodeSecret;
                else if (!string.IsNullOrWhiteSpace(_config.Panel.ClaimCode))
                    options.Headers["X-Ignite-Claim"] = _config.Panel.ClaimCode;

                // The license key and node id are sent on every connection, whichever credential
                // header was chosen above.
                options.Headers["X-Ignite-License"] = _config.Panel.LicenseKey;
                options.Headers["X-Ignite-Node"] = _config.NodeId;
            })
            .WithAutomaticReconnect(new PanelRetryPolicy(
                TimeSpan.FromSeconds(_config.Panel.ReconnectSeconds)))
            .Build();

        // Handlers are registered before the first StartAsync, so no panel message can arrive
        // before its handler is in place.
        RegisterHandlers(_connection);

        // Only state and a log line change here; the client library is still retrying the
        // transport.
        _connection.Reconnecting += error =>
        {
            State = AgentState.Reconnecting;
            _logger.LogWarning(error, "Panel connection lost; reconnecting.");
            return Task.CompletedTask;
        };

        // An automatic reconnect restores the transport but not the node's registration.
        // TryConnectAsync sees the hub already connected, so it skips StartAsync and only
        // registers again.
        _connection.Reconnected += async _ =>
        {
            _logger.LogInformation("Panel connection re-established; re-registering.");
            await TryConnectAsync(stoppingToken);
        };

        // Raised when automatic reconnection gives up or the connection is stopped. After a fixed
        // delay a fresh connect-and-register cycle starts, unless the node was rejected.
        _connection.Closed += async error =>
        {
            // A rejected node stays off until it is restarted.
            if (State == AgentState.Rejected) return;
            State = AgentState.Reconnecting;
            _logger.LogWarning(error, "Panel connection closed.");
            await Task.Delay(TimeSpan.FromSeconds(_config.Panel.ReconnectSeconds), stoppingToken);
            await TryConnectAsync(stoppingToken);
        };

        // Returns only after a successful registration, a rejection, or cancellation; the report
        // loop then runs for the life of the service in every one of these cases.
        await TryConnectAsync(stoppingToken);
        // The loop also covers later reconnects, because it checks State and the hub state on
        // every tick instead of assuming the connection stays up.
        await ReportLoopAsync(stoppingToken);
    }

    /// <summary>
    /// Retries connect plus register at the configured interval. A rejection inside RegisterAsync
    /// sets State to Rejected and returns normally, so the method returns through the return after
    /// RegisterAsync, and the while condition also stops any later call.
    /// </summary>
    private async Task TryConnectAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && State != AgentState.Rejected)
        {
            try
            {
                // Connecting is shown during the attempt; RegisterAsync then moves it to
                // Registering and then to Connected or Rejected.
                State = AgentState.Connecting;
                _logger.LogInformation("Connecting to the panel at {Url}.", _config.Panel.Url);
                // Connected but not registered: only the registration is tried again.
                if (_connection!.State == HubConnectionState.Disconnected)
                    await _connection.StartAsync(ct);
                // Any failure here, whether transport, hub invocation or saving config, lands in
                // the general catch and is retried after the delay.
                await RegisterAsync(ct);
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack, because failed attempts repeat every
                // interval while the panel is unreachable.
                _logger.LogWarning(
                    "Could not reach the panel ({Message}); retrying in {Seconds}s.",
                    ex.Message, _config.Panel.ReconnectSeconds);
                // The wait honors cancellation so shutdown does not sit out a full retry interval.
                try { await Task.Delay(TimeSpan.FromSeconds(_config.Panel.ReconnectSeconds), ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// Sends the node's identity and capabilities, then acts on the panel's answer: it stops for
    /// good on refusal, or it stores any new secret and records tenant and entitlements.
    /// </summary>
    private async Task RegisterAsync(CancellationToken ct)
    {
        State = AgentState.Registering;

        // Hardware figures come from the runtime: the OS description, the logical processor count,
        // and the memory the GC reports as available. Adapters lists only the id of each adapter
        // the instance manager knows.
        var hello = new NodeHello
        {
            NodeId = _config.NodeId,
            NodeName = _config.NodeName,
            Version = NodeVersion.Current,
            LicenseKey = _config.Panel.LicenseKey,
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            CpuCount = Environment.ProcessorCount,
            TotalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            Adapters = _instances.Adapters.Select(a => a.Id).ToList()
        };

        // If StopAsync has already disposed and cleared the connection, registration is skipped
        // and State stays Registering.
        if (_connection is null) return;

        var registration = await _connection.InvokeAsync<NodeRegistration>(
            "Register", hello, ct);

        if (!registration.Accepted)
        {
            // Rejected is set before StopAsync so the Closed handler, which StopAsync raises, sees
            // it and returns without reconnecting.
            State = AgentState.Rejected;
            RejectionReason = registration.RejectionReason;
            _logger.LogError(
                "The panel refused this node: {Reason}. Fix the license or node registration, then restart.",
                registration.RejectionReason);

            // Stop reconnecting: a rejected node will be rejected again, and
            // hammering the panel with doomed registrations helps nobody.
            await _connection.StopAsync(ct);
            return;
        }

        // Hold on to whatever new credential the panel hands back.
        if (!string.IsNullOrEmpty(registration.NodeSecret) && registration.NodeSecret != _config.Panel.NodeSecret)
        {
            _config.Panel.NodeSecret = registration.NodeSecret;
            // Only a claim redeemed now has a new fingerprint; a secret handed over later keeps the old one.
            if (_config.Panel.ClaimCode.Length > 0)
                _config.Panel.RedeemedClaim = PanelConfig.Fingerprint(_config.Panel.ClaimCode);

            // The code itself is now spent and is better not kept on disk;
            // only its fingerprint is kept.
            _config.Panel.ClaimCode = "";
            // Saved under the "node" name; if saving throws, TryConnectAsync treats the whole
            // attempt as failed and retries.
            await _configStore.SaveAsync(_config, "node", ct);
            _logger.LogInformation("This node is now claimed; its credential has been saved.");
        }

        // Connected is only set after the secret is stored, so the report loop starts sending
        // state only for a fully registered node.
        State = AgentState.Connected;
        TenantName = registration.TenantName;
        Entitlements = registration.Entitlements;

        _logger.LogInformation(
            "Registered with tenant '{Tenant}' on the {Tier} plan.",
            registration.TenantName, registration.Entitlements.Tier);

        WarnAboutLimits(registration.Entitlements);
    }

    /// <summary>
    /// These are warnings only and enforce nothing. A MaxInstances of zero skips the count check.
    /// For example, with MaxInstances 3 and 5 local instances, the warning reports 5 against 3.
    /// </summary>
    private void WarnAboutLimits(EntitlementSet entitlements)
    {
        var instanceCount = _instances.Instances.Count;
        if (entitlements.MaxInstances > 0 && instanceCount > entitlements.MaxInstances)
        {
            _logger.LogWarning(
                "This node has {Total} instances but the {Tier} plan covers {Max}. " +
                "The panel will show the first {Max}; the rest still run locally.",
                instanceCount, entitlements.Tier, entitlements.MaxInstances, entitlements.MaxInstances);
        }

        if (entitlements.IsExpired)
            _logger.LogWarning(
                "The license expired on {Date}. Panel features are limited until it is renewed.",
                entitlements.ExpiresAt);
    }

    /// <summary>
    /// Each handler returns quickly or awaits only hub work; long command work is pushed off the
    /// receive path.
    /// </summary>
    private void RegisterHandlers(HubConnection connection)
    {
        // Commands are handed to the local CommandDispatcher with the panel
        // user's own permission set. They run in the background so the
        // handler returns at once; the result is reported when the work ends.
        connection.On<PanelCommand>("ExecuteCommand",
            command => { _ = Task.Run(() => ExecuteCommandAsync(command)); return Task.CompletedTask; });

        // Reported out of band rather than waiting for the next scheduled tick.
        connection.On("RequestStateReport", async () =>
            await ReportStateAsync(CancellationToken.None));

        // Replaces the stored entitlements and logs the tier, without re-running WarnAboutLimits.
        connection.On<EntitlementSet>("UpdateEntitlements", entitlements =>
        {
            Entitlements = entitlements;
            _logger.LogInformation(
                "Entitlements updated: now on the {Tier} plan.", entitlements.Tier);
        });

        // The panel-initiated stop is treated like a rejection: Rejected is set before StopAsync,
        // so the Closed handler and TryConnectAsync both refuse to reconnect.
        connection.On<string>("Disconnect", async reason =>
        {
            _logger.LogWarning("The panel asked this node to disconnect: {Reason}", reason);
            State = AgentState.Rejected;
            RejectionReason = reason;
            await connection.StopAsync();
        });
    }

    /// <summary>
    /// Routes one panel command and always tries to report a result for its CommandId, including
    /// the refusal and failure cases.
    /// </summary>
    private async Task ExecuteCommandAsync(PanelCommand command)
    {
        try
        {
            // The opt-out applies to every command kind, structured ones included, and the panel
            // still receives a failed result instead of silence.
            if (!_config.Panel.AcceptRemoteCommands)
            {
                await ReportResultAsync(command.CommandId, false,
                    "This node is configured to refuse remote commands.");
                return;
            }

            // Structured requests are answered directly; anything else goes
            // through the console command path.
            switch (command.Kind)
            {
                // Both config kinds share one handler, which chooses the required permission from
                // the kind.
                case PanelCommandKind.GetConfig:
                case PanelCommandKind.ApplyConfig:
                    await HandleConfigAsync(command);
                    return;
                case PanelCommandKind.Discover:
                    await HandleDiscoverAsync(command);
                    return;
                case PanelCommandKind.CreateInstance:
                    await HandleCreateAsync(command);
                    return;
                case PanelCommandKind.Detail:
                    await HandleDetailAsync(command);
                    return;
                case PanelCommandKind.GamePlugins:
                    // A null fallback makes a missing body an error for plugin requests, while the
                    // other kinds below fall back to a default request. This is also the only kind
                    // that passes its own describe function for expected exceptions.
                    await HandleInstanceRequestAsync<GamePluginRequest>(
                        command, null,
                        async (i, r) => await GamePluginExecutor.ExecuteAsync(
                            i.GamePlugins ?? throw new InvalidOperationException(
                                "This server's backend has no plugin system Ignite can manage."),
                            r, CancellationToken.None),
                        GamePluginExecutor.IsExpected,
                        GamePluginExecutor.Describe);
                    return;
                case PanelCommandKind.GetConfigSection:
                    // A missing body becomes an empty section request, which is then checked and
                    // run like any other.
                    await HandleInstanceRequestAsync<ConfigSectionRequest>(
                        command, new ConfigSectionRequest(),
                        async (i, r) => await ConfigSectionExecutor.ExecuteAsync(i, r, CancellationToken.None),
                        ConfigSectionExecutor.IsExpected);
                    return;
                case PanelCommandKind.GetLogFile:
                    await HandleInstanceRequestAsync<LogFileRequest>(
                        command, new LogFileRequest(),
                        async (i, r) => await LogFileExecutor.ExecuteAsync(
                            i.LogDirectories, r, CancellationToken.None),
                        LogFileExecutor.IsExpected);
                    return;
                case PanelCommandKind.Backup:
                    // The backup executor is synchronous, so its result is wrapped in a completed
                    // task to match the async execute signature.
                    await HandleInstanceRequestAsync<BackupRequest>(
                        command, new BackupRequest(BackupOperation.List),
                        (i, r) => Task.FromResult<object?>(
                            BackupExecutor.Execute(_backups, i, r)),
                        BackupExecutor.IsExpected);
                    return;
                case PanelCommandKind.GameUpdate:
                    await HandleInstanceRequestAsync<GameUpdateRequest>(
                        command,
                        new GameUpdateRequest(GameUpdateOperation.Info),
                        async (i, r) => await GameUpdateExecutor.ExecuteAsync(
                            _gameUpdates, i, r, CancellationToken.None),
                        GameUpdateExecutor.IsExpected);
                    return;
                case PanelCommandKind.GameData:
                    // A missing body falls back to a Summary request; the backend's entity access
                    // is checked inside execute so a missing one is reported.
                    await HandleInstanceRequestAsync<EntityRequest>(
                        command,
                        new EntityRequest(EntityOperation.Summary),
                        async (i, r) => await EntityExecutor.ExecuteAsync(
                            i.Entities ?? throw new InvalidOperationException(
                                "This server's backend cannot reach its entities."),
                            r, CancellationToken.None),
                        EntityExecutor.IsExpected);
                    return;
                case PanelCommandKind.Governance:
                    // The default request lists factions; an instance whose game has no faction
                    // access fails with a descriptive message.
                    await HandleInstanceRequestAsync<FactionRequest>(
                        command,
                        new FactionRequest(FactionOperation.List),
                        async (i, r) => await FactionExecutor.ExecuteAsync(
                            i.Factions ?? throw new InvalidOperationException(
                                "This server's game has no factions Ignite can reach."),
                            r, CancellationToken.None),
                        FactionExecutor.IsExpected);
                    return;
                case PanelCommandKind.KnownPlayers:
                    // The default request lists known players, which makes an empty payload behave
                    // as a read-only query.
                    await HandleInstanceRequestAsync<KnownPlayerRequest>(
                        command,
                        new KnownPlayerRequest(KnownPlayerOperation.List),
                        async (i, r) => await KnownPlayerExecutor.ExecuteAsync(
                            i.KnownPlayers ?? throw new InvalidOperationException(
                                "This server's backend cannot list its players."),
                            r, CancellationToken.None),
                        KnownPlayerExecutor.IsExpected);
                    return;
            }

            // Only kinds that no case handled reach this point, so every other kind is treated as
            // a console command line.
            _logger.LogInformation(
                "Panel command from {Invoker}: {Command}", command.Invoker, command.CommandLine);

            // Permissions are matched case-insensitively, and the invoker is prefixed with
            // "panel:", so a panel user "ops" runs as "panel:ops". InstanceId may be null and is
            // passed on as is.
            var result = await _dispatcher.ExecuteAsync(
                command.CommandLine,
                CommandSource.Panel,
                invoker: $"panel:{command.Invoker}",
                permissions: command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase),
                instanceId: command.InstanceId);

            await ReportResultAsync(command.CommandId, result.Success, result.Message);
        }
        catch (Exception ex)
        {
            // Reporting the failure is wrapped in its own try, because a lost connection here must
            // not raise from a fire-and-forget task.
            _logger.LogError(ex, "Panel command {Kind} failed.", command.Kind);
            try { await ReportResultAsync(command.CommandId, false, ex.Message); }
            catch (Exception reportEx) { _logger.LogDebug(reportEx, "Could not report a failed panel command."); }
        }
    }

    /// <summary>
    /// Answers one structured request/response request for an instance -
    /// the single place that owns the permission check, the JSON round trip,
    /// the logged change line, and the validation-error shape shared by
    /// every request/response command kind. A missing body falls back to the
    /// caller-supplied default.
    /// </summary>
    private async Task HandleInstanceRequestAsync<TRequest>(
        PanelCommand command,
        TRequest? fallback,
        Func<
            Ignite.Core.Instances.ManagedInstance, TRequest,
            Task<object?>> execute,
        Func<Exception, bool> isExpected,
        Func<Exception, string>? describe = null) where TRequest : class, IInstanceRequest
    {
        // The body is parsed first, so a request with no body still gets the fallback's permission
        // checked, not a blanket pass.
        var request = PanelJson.Read<TRequest>(command.Payload) ?? fallback;
        if (request is null)
        {
            await ReportResultAsync(command.CommandId, false, "No request was sent.");
            return;
        }

        // The permission check comes before the instance lookup, so a caller without the
        // permission gets a permission error, not a hint about which instances exist.
        if (!Permissions.Satisfies(command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase),
                request.Permission))
        {
            await ReportResultAsync(command.CommandId, false,
                $"You need the '{request.Permission}' permission.");
            return;
        }
        // A null InstanceId gives the same "No instance" reply as an unknown one, with an empty
        // name in the message.
        if (command.InstanceId is null
            || _instances.Get(command.InstanceId) is not { } instance)
        {
            await ReportResultAsync(command.CommandId, false,
                $"No instance '{command.InstanceId}'.");
            return;
        }

        // The change is logged before it runs, so attempts that later fail still leave a trace of
        // who asked for what.
        if (request.Change is { } change)
            _logger.LogInformation(
                "Panel {Kind} change from {Invoker} on {Instance}: {Change}.",
                command.Kind, command.Invoker, command.InstanceId, change);

        try
        {
            var response = await execute(instance, request);
            // A null response is sent as an empty JSON object, so a successful payload is never
            // empty.
            await ReportPayloadAsync(command.CommandId, true,
                PanelJson.Write(response ?? new { }));
        }
        catch (SettingsValidationException ex)
        {
            // Validation failures send a structured payload holding a message plus per-field
            // errors, not plain text.
            await ReportPayloadAsync(command.CommandId, false, PanelJson.Write(
                new { error = ex.Message, errors = ex.Errors }));
        }
        catch (Exception ex) when (isExpected(ex))
        {
            // Expected exceptions are reported without an error log. The caller's describe
            // function, when given, supplies the text; otherwise the exception message is used.
            await ReportResultAsync(command.CommandId, false, describe?.Invoke(ex) ?? ex.Message);
        }
        catch (Exception ex)
        {
            // Only unexpected exceptions are logged as errors, with their stack.
            _logger.LogError(ex, "Panel {Kind} request failed.", command.Kind);
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
    }

    /// <summary>
    /// Builds an instance's detail view for callers holding instance.view. It passes the caller's
    /// full permission set on to InstanceViews so the view can depend on it.
    /// </summary>
    private async Task HandleDetailAsync(PanelCommand command)
    {
        var held = command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!Permissions.Satisfies(held, "instance.view"))
        {
            await ReportResultAsync(command.CommandId, false,
                "You need the 'instance.view' permission.");
            return;
        }
        if (command.InstanceId is null
            || _instances.Get(command.InstanceId) is not { } instance)
        {
            await ReportResultAsync(command.CommandId, false,
                $"No instance '{command.InstanceId}'.");
            return;
        }

        try
        {
            // The log cursor is optional. It is read only when the payload is a JSON object with a
            // numeric "logCursor" and is otherwise left null. Malformed JSON throws and is
            // reported through the catch below.
            long? logCursor = null;
            if (!string.IsNullOrEmpty(command.Payload))
            {
                using var payload = System.Text.Json.JsonDocument.Parse(command.Payload);
                if (payload.RootElement.TryGetProperty("logCursor", out var cursor)
                    && cursor.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // GetInt64 throws for numbers that do not fit a long, such as 1.5, and the
                    // catch then reports that as a failure.
                    logCursor = cursor.GetInt64();
                }
            }

            await ReportPayloadAsync(command.CommandId, true,
                PanelJson.Write(await InstanceViews.DetailAsync(instance, held, logCursor)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Instance detail failed for {Instance}.", command.InstanceId);
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
    }

    /// <summary>
    /// Discovery requires instance.create because it exists to feed instance creation.
    /// </summary>
    private async Task HandleDiscoverAsync(PanelCommand command)
    {
        if (!Permissions.Satisfies(
                command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase),
                "instance.create"))
        {
            await ReportResultAsync(command.CommandId, false,
                "You need the 'instance.create' permission.");
            return;
        }

        // The payload here is the raw adapter id, not JSON; a null payload becomes "", which only
        // matches an adapter with an empty id.
        var adapterId = command.Payload ?? "";
        if (_instances.GetAdapter(adapterId) is not { } adapter)
        {
            await ReportResultAsync(command.CommandId, false, $"No adapter '{adapterId}' on this node.");
            return;
        }

        try
        {
            // CancellationToken.None is used because panel commands run detached from the service
            // token.
            var found = await adapter.DiscoverInstallationsAsync(CancellationToken.None);

            // Fresh-install support and this node's managed-games folder ride
            // along with the discovered installations.
            await ReportPayloadAsync(command.CommandId, true, PanelJson.Write(new
            {
                adapterId = adapter.Id,
                found = found.Select(f => new { path = f.Path, version = f.Version, source = f.Source }),
                freshInstall = adapter.FreshInstall?.Description,
                suggestedLocation = _paths.GameServicesDirectory
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Discovery failed for {Adapter}.", adapterId);
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
    }

    /// <summary>
    /// Validates a create request step by step and returns at the first failure. It then prepares
    /// the install, adds the instance and starts it, and reports its details.
    /// </summary>
    private async Task HandleCreateAsync(PanelCommand command)
    {
        if (!Permissions.Satisfies(
                command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase),
                "instance.create"))
        {
            await ReportResultAsync(command.CommandId, false,
                "You need the 'instance.create' permission.");
            return;
        }

        try
        {
            var request = PanelJson.Read<InstanceCreateRequest>(command.Payload);
            if (request is null
                || string.IsNullOrWhiteSpace(request.Name)
                || string.IsNullOrWhiteSpace(request.AdapterId))
            {
                await ReportResultAsync(command.CommandId, false, "Name and adapter are both required.");
                return;
            }

            if (_instances.GetAdapter(request.AdapterId) is not { } adapter)
            {
                await ReportResultAsync(command.CommandId, false,
                    $"No adapter '{request.AdapterId}' on this node.");
                return;
            }

            // Names are compared case-insensitively, so "Alpha" blocks a new "alpha".
            if (_instances.Instances.Any(i =>
                    string.Equals(i.Definition.Name, request.Name, StringComparison.OrdinalIgnoreCase)))
            {
                await ReportResultAsync(command.CommandId, false,
                    $"An instance named '{request.Name}' already exists on this node.");
                return;
            }

            // The same install preparation the node's own interface uses.
            var prepared = await InstallPreparation.PrepareAsync(
                adapter, request.Name.Trim(), request.InstallPath, request.FreshInstall,
                _paths, _instances.Instances.Select(i => i.Definition.InstallPath),
                CancellationToken.None);
            if (!prepared.IsUsable)
            {
                // With no validation errors only the refusal is sent. Otherwise they are appended,
                // so refusal "Invalid install" with errors ["a", "b"] becomes "Invalid install a;
                // b". The null-forgiving operator assumes a refusal is set whenever the install is
                // unusable.
                await ReportResultAsync(command.CommandId, false,
                    prepared.Validation.Errors.Count == 0
                        ? prepared.Refusal!
                        : $"{prepared.Refusal} {string.Join("; ", prepared.Validation.Errors)}");
                return;
            }

            // A "N" GUID is 32 hex digits without dashes; the first 12 become the id, which also
            // names the data path below.
            var id = Guid.NewGuid().ToString("N")[..12];
            var definition = new GameInstanceDefinition
            {
                Id = id,
                Name = request.Name.Trim(),
                AdapterId = adapter.Id,
                InstallPath = prepared.InstallPath,
                DataPath = _paths.DataPathFor(id),
                AdapterSettings = prepared.Settings,
            };

            // The instance is started as soon as it is added, so the panel gets a result only
            // after AddAsync completes.
            var created = await _instances.AddAsync(definition, autoStart: true,
                CancellationToken.None);

            _logger.LogInformation("Panel created instance {Name} ({Id}) for {Invoker}.",
                created.Definition.Name, id, command.Invoker);

            await ReportPayloadAsync(command.CommandId, true, PanelJson.Write(new
            {
                instanceId = created.Id,
                name = created.Definition.Name,
                adapterId = created.Definition.AdapterId,
                installPath = created.Definition.InstallPath,
                detectedVersion = prepared.Validation.Version,
                // Install warnings are reported, not hidden.
                installWarnings = prepared.Validation.Warnings
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Panel instance creation failed.");
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
    }

    /// <summary>
    /// Serves both reading and applying settings. The apply kind needs the edit permission and the
    /// read kind the view permission, and both reply with the current settings view.
    /// </summary>
    private async Task HandleConfigAsync(PanelCommand command)
    {
        var held = command.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var needed = command.Kind == PanelCommandKind.ApplyConfig
            ? "instance.config.edit"
            : "instance.config.view";

        if (!Permissions.Satisfies(held, needed))
        {
            await ReportResultAsync(command.CommandId, false, $"You need the '{needed}' permission.");
            return;
        }

        // Only existence is checked here; DescribeSettings looks the instance up again later.
        if (command.InstanceId is null || _instances.Get(command.InstanceId) is null)
        {
            await ReportResultAsync(command.CommandId, false, $"No instance '{command.InstanceId}'.");
            return;
        }

        try
        {
            if (command.Kind == PanelCommandKind.ApplyConfig)
            {
                // A missing body becomes an empty dictionary, so an apply with no values still
                // goes through UpdateSettingsAsync and then returns the view.
                var settings = PanelJson.Read<Dictionary<string, string>>(command.Payload) ?? new();

                // A panel-driven change is a configuration change like any
                // other, so say so in the log.
                _logger.LogInformation(
                    "Panel settings change from {Invoker} on {Instance}: {Count} value(s).",
                    command.Invoker, command.InstanceId, settings.Count);
                // Runs only for ApplyConfig; a GetConfig falls straight through to the description
                // below.
                await _instances.UpdateSettingsAsync(command.InstanceId, settings, CancellationToken.None);
            }

            // The view is rebuilt after any update, so an apply returns the settings as they now
            // stand.
            await ReportPayloadAsync(command.CommandId, true,
                DescribeSettings(command.InstanceId));
        }
        catch (SettingsValidationException ex)
        {
            // Specific errors travel to the panel UI so it can put them next
            // to the offending fields instead of showing a single error page.
            await ReportPayloadAsync(command.CommandId, false, PanelJson.Write(
                new { error = ex.Message, errors = ex.Errors }));
        }
        catch (InvalidOperationException ex)
        {
            // An expected, user-facing refusal - no point logging it as an error.
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Panel settings request failed.");
            await ReportResultAsync(command.CommandId, false, ex.Message);
        }
    }

    private string DescribeSettings(string instanceId)
    {
        // The null-forgiving operator relies on HandleConfigAsync having found the instance just
        // before.
        var instance = _instances.Get(instanceId)!;
        var adapter = _instances.GetAdapter(instance.Definition.AdapterId);

        // The same view the local interface shows, assembled in one place.
        return PanelJson.Write(InstanceViews.Settings(instance, adapter));
    }

    /// <summary>
    /// A payload result carries no output text; the panel reads the JSON payload instead.
    /// </summary>
    private Task ReportPayloadAsync(string commandId, bool success, string payload)
        => ReportResultAsync(commandId, success, null, payload);

    /// <summary>
    /// The one place that sends command outcomes. When the hub is not connected, the result is
    /// dropped without error, and a failed send is only logged at debug level.
    /// </summary>
    private async Task ReportResultAsync(string commandId, bool success, string? output, string? payload = null)
    {
        if (_connection?.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("ReportCommandResult", new PanelCommandResult
            {
                CommandId = commandId,
                NodeId = _config.NodeId,
                Success = success,
                Output = output,
                Payload = payload,
                CompletedAt = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not report the command result; the panel may have disconnected.");
        }
    }

    /// <summary>
    /// Publishes the node's instance state and a heartbeat every 15 seconds
    /// while the panel connection is up.
    /// </summary>
    private async Task ReportLoopAsync(CancellationToken ct)
    {
        // The first tick arrives 15 seconds after the loop starts, not at once; a cancellation
        // while waiting ends the loop through the token.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));

        while (await timer.WaitForNextTickAsync(ct))
        {
            // Both checks are needed: the hub can be connected while the node is still
            // registering, and then nothing is sent.
            if (State == AgentState.Connected && _connection?.State == HubConnectionState.Connected)
            {
                try
                {
                    await ReportStateAsync(ct);

                    // The heartbeat goes after the state report, so a failed state report skips
                    // that tick's heartbeat as well.
                    await _connection.InvokeAsync("Heartbeat", new NodeHeartbeat
                    {
                        NodeId = _config.NodeId,
                        Timestamp = DateTimeOffset.UtcNow,
                        RunningInstances = _instances.Instances.Count(i => i.State.IsLive()),
                        TotalInstances = _instances.Instances.Count,
                        TotalPlayers = _instances.Instances.Sum(i => i.LastSnapshot?.PlayerCount ?? 0)
                    }, ct);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Panel report failed; will retry on the next tick.");
                }
            }
        }
    }

    /// <summary>
    /// Sends every instance in a single ReportState call. Fields from the last snapshot stay null,
    /// or zero for player counts, when no snapshot exists yet.
    /// </summary>
    private async Task ReportStateAsync(CancellationToken ct)
    {
        if (_connection?.State != HubConnectionState.Connected) return;

        // The node's full instance picture, in one round trip.
        var report = new NodeStateReport
        {
            NodeId = _config.NodeId,
            Timestamp = DateTimeOffset.UtcNow,
            Instances = _instances.Instances.Select(i => new InstanceState
            {
                InstanceId = i.Id,
                Name = i.Definition.Name,
                AdapterId = i.Definition.AdapterId,
                State = i.State.ToString(),
                SimulationSpeed = i.LastSnapshot?.SimulationSpeed,
                TickTimeMs = i.LastSnapshot?.TickTimeMs,
                PlayerCount = i.LastSnapshot?.PlayerCount ?? 0,
                MaxPlayers = i.LastSnapshot?.MaxPlayers ?? 0,
                MemoryBytes = i.LastSnapshot?.MemoryBytes,
                CpuPercent = i.LastSnapshot?.CpuPercent,
                UptimeSeconds = (long?)i.LastSnapshot?.Uptime?.TotalSeconds,
                RestartAttempts = i.RestartAttempts,
                Players = i.LastSnapshot?.Players.Select(p => p.Name).ToList() ?? [],
                // The ports the game serves, with how each one is probed.
                Endpoints = i.PublicEndpoints.Select(e => new InstanceEndpoint(
                    e.Port,
                    e.Udp ? "udp" : "tcp",
                    e.Purpose,
                    e.Probe switch
                    {
                        GameEndpointProbe.SteamQuery => "steam-query",
                        GameEndpointProbe.TcpConnect => "tcp",
                        _ => "none",
                    })).ToList(),
            }).ToList()
        };

        await _connection.InvokeAsync("ReportState", report, ct);
    }

    /// <summary>
    /// Disposes the connection before the base stop cancels the service token, then clears the
    /// field so later reports and registrations see null and skip their work.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
            _connection = null;
        }
        await base.StopAsync(cancellationToken);
    }
}
