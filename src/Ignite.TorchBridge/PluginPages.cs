/*
 * Finds a loaded Torch plugin by its GUID id, checks that it implements an interface named
 * IIgniteWebUi, and calls that interface's DescribeUi or HandleUiAction through reflection.
 * Matching uses only the interface's simple name, so any namespace qualifies. Results are
 * serialized to a JsonElement with BridgeProtocol.PluginUiJson. A missing plugin, page, method or
 * return value, and any exception the plugin throws, all surface as an InvalidOperationException
 * with a readable message.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Ignite.Bridge;

namespace Ignite.TorchBridge
{
    /// <summary>
    /// Drives a plugin's own page. Resolved by name rather than by a shared
    /// reference, because both the plugin and this node copy its types, and two
    /// copies are not the same type.
    /// </summary>
    internal static class PluginPages
    {
        private const string Interface = "IIgniteWebUi";

        /// <summary>
        /// True for any plugin implementing an interface with that simple name, whatever its
        /// namespace.
        /// </summary>
        public static bool HasUi(ITorchPlugin plugin) => UiInterface(plugin) != null;

        public static JsonElement Describe(ITorchBase torch, string id)
        {
            var plugin = Find(torch, id);
            var method = Method(plugin, "DescribeUi");
            // DescribeUi is called with no arguments. A null return throws in Invoke rather than
            // serializing as null.
            return JsonSerializer.SerializeToElement(
                Invoke(plugin, method, new object[0]),
                BridgeProtocol.PluginUiJson);
        }

        public static JsonElement Act(ITorchBase torch, BridgePluginUiRequest request)
        {
            var plugin = Find(torch, request.Id);
            var method = Method(plugin, "HandleUiAction");
            // Single throws unless HandleUiAction takes exactly one parameter, and that exception
            // becomes a failed reply.
            var requestType = method.GetParameters().Single().ParameterType;

            // Round-trip through JSON so it works however the entry point's
            // request type is declared; only its shape on the wire is shared.
            var pluginRequest = JsonSerializer.Deserialize(
                JsonSerializer.Serialize(request, BridgeProtocol.Json), requestType,
                BridgeProtocol.Json);

            return JsonSerializer.SerializeToElement(
                Invoke(plugin, method, new[] { pluginRequest }), BridgeProtocol.PluginUiJson);
        }

        private static ITorchPlugin Find(ITorchBase torch, string id)
        {
            var provider = torch.Managers.GetManager<IPluginManager>();
            // A malformed id, a missing plugin manager and an unknown GUID all produce the same
            // error.
            if (!Guid.TryParse(id, out var guid) || provider == null ||
                !provider.Plugins.TryGetValue(guid, out var plugin))
            {
                throw new InvalidOperationException("That plugin is not loaded.");
            }
            if (UiInterface(plugin) == null)
            {
                throw new InvalidOperationException($"{plugin.Name} has no page.");
            }
            return plugin;
        }

        private static Type UiInterface(ITorchPlugin plugin) =>
            plugin.GetType().GetInterfaces().FirstOrDefault(i => i.Name == Interface);

        private static MethodInfo Method(ITorchPlugin plugin, string name)
        {
            // Looks up the method by name on the matched interface only, not on the plugin class.
            return UiInterface(plugin).GetMethod(name)
                   ?? throw new InvalidOperationException(
                       $"{plugin.Name}'s IgniteWebUi.cs has no {name}.");
        }

        private static object Invoke(ITorchPlugin plugin, MethodInfo method, object[] arguments)
        {
            try
            {
                return method.Invoke(plugin, arguments) ??
                       throw new InvalidOperationException(
                           $"{plugin.Name} returned nothing from {method.Name}.");
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the plugin's own message prefixed with its name, keeping the original
                // exception as the inner one.
                throw new InvalidOperationException(
                    $"{plugin.Name}: {ex.InnerException.Message}", ex.InnerException);
            }
        }
    }
}
