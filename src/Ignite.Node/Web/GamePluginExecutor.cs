using System.Net.Http;
using Ignite.Core.Instances;
using Ignite.Game;
using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// Carries out the game plugin requests one server's adapter answers. It is stateless so a
/// test drives it with a fake manager and no node.
/// </summary>
public static class GamePluginExecutor
{
    /// <returns>
    /// The view to send back, or null for a request that is only acted on. The dispatcher
    /// wraps it in an Ok that has no data, which the panel takes as a success.
    /// </returns>
    public static async Task<object?> ExecuteAsync(
        IGamePluginManager plugins,
        GamePluginRequest request,
        CancellationToken ct)
    {
        // Remove, SetEnabled and SaveConfig return null. Every other operation returns a view.
        switch (request.Operation)
        {
            case GamePluginOperation.List:
                return new { displayName = plugins.DisplayName, plugins = await plugins.ListInstalledAsync(ct) };
            case GamePluginOperation.Browse:
                return await plugins.BrowseAsync(request.Search, ct);
            case GamePluginOperation.Install:
                return await plugins.InstallAsync(PluginId(request), ct);
            case GamePluginOperation.Remove:
                await plugins.RemoveAsync(PluginId(request), ct);
                return null;
            case GamePluginOperation.SetEnabled:
                await plugins.SetEnabledAsync(
                    PluginId(request),
                    request.Enabled ?? throw new ArgumentException("Say whether to enable or disable it."),
                    ct);
                return null;
            case GamePluginOperation.GetConfig:
                return InstanceViews.Describe(await plugins.GetConfigAsync(PluginId(request), ct));

            // The same checks as a server's settings.
            case GamePluginOperation.SaveConfig:
                // A request without values is still validated and saved, as an empty set.
                await SaveConfigAsync(plugins, PluginId(request), request.Values ?? new Dictionary<string, string>(), ct);
                return null;

            // An operation value outside the known cases, such as an unrecognised number, lands
            // here and counts as expected.
            default:
                throw new ArgumentException($"Unknown operation '{request.Operation}'.");
        }
    }

    private static async Task SaveConfigAsync(
        IGamePluginManager plugins,
        string pluginId,
        Dictionary<string, string> values,
        CancellationToken ct)
    {
        // The current config is fetched for its schema. If it is unavailable, the save is refused
        // before anything is written.
        GameSettingsView view = await plugins.GetConfigAsync(pluginId, ct);
        if (view.Unavailable is { } why)
            throw new InvalidOperationException(why);

        // Validation comes before the save, so values it throws on are never written.
        InstanceViews.Validate(view.Schema, values, "this plugin's");
        await plugins.SaveConfigAsync(pluginId, values, ct);
    }

    /// <summary>
    /// Whether an exception is something this executor and the install's own code produce on
    /// purpose, so the dispatcher logs it quietly. Anything else is a bug and keeps its trace.
    /// </summary>
    public static bool IsExpected(Exception ex) => ex is
        ArgumentException or InvalidOperationException or IOException or
        UnauthorizedAccessException or TimeoutException or InvalidDataException or
        HttpRequestException or SettingsValidationException;

    /// <summary>The message to show for an exception, saying so where the catalogue could not be reached.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        HttpRequestException => "The plugin catalogue could not be reached: " + ex.Message,
        _ => ex.Message,
    };

    /// <summary>
    /// A blank or whitespace id throws ArgumentException, which IsExpected treats as quiet.
    /// </summary>
    private static string PluginId(GamePluginRequest request) =>
        !string.IsNullOrWhiteSpace(request.PluginId)
            ? request.PluginId
            : throw new ArgumentException("No plugin was named.");
}
