/*
 * Lists loaded Torch plugins by their Guid and reads or writes their settings through reflection.
 * Describe and Apply both find a plugin by id, take the first Persistent<T> held on it, and work
 * on that wrapper's Data object, whose public read-write properties of a supported kind become the
 * fields. Apply parses every incoming value before setting any, then calls the wrapper's Save.
 * Values travel as invariant-culture text: Text writes them and TryParse reads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.Views;
using Ignite.Bridge;

namespace Ignite.TorchBridge
{
    /// <summary>
    /// The loaded plugins and their settings, for the node's plugin page. Torch has no settings contract of its
    /// own; a plugin keeps its settings in a <see cref="Persistent{T}"/>, held in a field or property, whose
    /// object's plain read-write properties (switches, numbers, choices, text) are the settings shown and
    /// changed here. Anything else on it is counted as unsupported and left alone.
    /// </summary>
    internal static class PluginSettings
    {
        /// <summary>
        /// Includes non-public instance members, so settings held in private fields are found too.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Only the ids are filled in for each plugin.
        /// </summary>
        public static object List(ITorchBase torch) => new BridgePluginList
        {
            Plugins = Loaded(torch).Keys.Select(id => new BridgePluginInfo { Id = id.ToString() }).ToList()
        };

        public static object Describe(ITorchBase torch, string id)
        {
            // Find throws for an id that is not a Guid or whose plugin is not loaded.
            var plugin = Find(torch, id);
            var settings = SettingsOf(plugin);
            if (settings == null)
                return new BridgePluginConfig { Error = plugin.Name + " keeps no settings Ignite can show." };

            var data = Data(settings);
            // Path and Data are read by name through reflection, because the Persistent type's
            // generic argument differs from plugin to plugin.
            var config = new BridgePluginConfig { Location = (string)settings.GetType().GetProperty("Path").GetValue(settings) };
            // Indexers are excluded, because GetValue without index arguments would throw for
            // them.
            foreach (var property in data.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                         .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var kind = KindOf(property.PropertyType);
                // A property of an unsupported type is only counted; it gets no field and no
                // value.
                if (kind == null)
                {
                    config.Unsupported++;
                    continue;
                }
                // The Display attribute supplies the label, description and group; without it the
                // label is the property name.
                var display = property.GetCustomAttribute<DisplayAttribute>();
                config.Fields.Add(new BridgeSettingField
                {
                    Key = property.Name,
                    Label = display?.Name ?? property.Name,
                    Kind = kind,
                    Description = display?.Description,
                    Group = display?.GroupName,
                    Choices = property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType).ToList() : new List<string>()
                });
                // Values are keyed by property name, the same key Apply looks up.
                config.Values[property.Name] = Text(property.GetValue(data));
            }
            return config;
        }

        /// <summary>Sets the values given and saves the plugin's settings file: all of them, or, on the first bad one, none.</summary>
        /// <returns>null when saved; otherwise what is wrong.</returns>
        public static string Apply(ITorchBase torch, string id, Dictionary<string, string> values)
        {
            var plugin = Find(torch, id);
            var settings = SettingsOf(plugin);
            if (settings == null) return plugin.Name + " keeps no settings Ignite can change.";

            var data = Data(settings);
            var changes = new List<KeyValuePair<PropertyInfo, object>>();
            // The first pass only parses. Nothing is set until every key and value has been
            // checked.
            foreach (var pair in values)
            {
                var property = data.GetType().GetProperty(pair.Key, BindingFlags.Instance | BindingFlags.Public);
                // A key must name a public, writable property of a supported kind; otherwise Apply
                // stops with nothing set.
                if (property == null || !property.CanWrite || KindOf(property.PropertyType) == null)
                    return $"{plugin.Name} has no setting '{pair.Key}'.";
                if (!TryParse(pair.Value, property.PropertyType, out var value))
                    return $"'{pair.Value}' is not a value {pair.Key} can take.";
                changes.Add(new KeyValuePair<PropertyInfo, object>(property, value));
            }

            // This is reached only after every value has parsed.
            foreach (var change in changes) change.Key.SetValue(data, change.Value);
            // Save is invoked with a single null argument, which matches a one-parameter Save.
            settings.GetType().GetMethod("Save").Invoke(settings, new object[] { null });
            return null;
        }

        /// <summary>
        /// Without a plugin manager the dictionary is empty, so List returns no plugins and Find
        /// reports every id as not loaded.
        /// </summary>
        private static IReadOnlyDictionary<Guid, ITorchPlugin> Loaded(ITorchBase torch) =>
            torch.Managers.GetManager<IPluginManager>()?.Plugins ?? new Dictionary<Guid, ITorchPlugin>();

        private static ITorchPlugin Find(ITorchBase torch, string id)
        {
            if (!Guid.TryParse(id, out var guid) || !Loaded(torch).TryGetValue(guid, out var plugin))
                throw new InvalidOperationException("That plugin is not loaded.");
            return plugin;
        }

        /// <summary>The plugin's first field or property holding a <see cref="Persistent{T}"/>, or null.</summary>
        private static object SettingsOf(ITorchPlugin plugin)
        {
            // The loop walks base types with DeclaredOnly because private members declared on a
            // base class are not returned when the derived type is searched. Within each type,
            // fields are searched before properties.
            for (var type = plugin.GetType(); type != null; type = type.BaseType)
            {
                var held = type.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => IsPersistent(f.FieldType))
                               .Select(f => f.GetValue(plugin))
                           .Concat(type.GetProperties(Members | BindingFlags.DeclaredOnly)
                               .Where(p => IsPersistent(p.PropertyType) && p.GetIndexParameters().Length == 0)
                               .Select(p => p.GetValue(plugin)))
                           .FirstOrDefault(value => value != null);
                // A holder whose value is still null is skipped, and the search goes on.
                if (held != null) return held;
            }
            return null;
        }

        /// <summary>
        /// Only a direct Persistent&lt;T&gt; matches; a type derived from it does not.
        /// </summary>
        private static bool IsPersistent(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Persistent<>);

        private static object Data(object settings) =>
            settings.GetType().GetProperty("Data").GetValue(settings)
            ?? throw new InvalidOperationException("The plugin's settings are not loaded.");

        /// <summary>The wire's kind for a property type, or null for one the page cannot edit.</summary>
        private static string KindOf(Type type)
        {
            // Bool and enum are tested before the type code is read, because an enum reports its
            // underlying integer's code and would otherwise be labelled "integer".
            if (type == typeof(bool)) return "boolean";
            if (type.IsEnum) return "choice";
            if (type == typeof(string)) return "text";
            // Char, DateTime, nullable types and classes all reach default and cannot be edited.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return "integer";
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return "number";
                default:
                    return null;
            }
        }

        private static string Text(object value)
        {
            // Bool is written as lowercase "true" or "false", which bool.TryParse reads back.
            // Numbers use invariant culture, so 1.5 stays "1.5".
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            // Null is treated as empty text. A string property then stores an empty string, while
            // a number fails with a FormatException.
            text = text ?? "";
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out var flag)) return false;
                value = flag;
                return true;
            }
            if (type.IsEnum)
            {
                // Names are matched ignoring case, so "fast" selects Fast. Numeric text is
                // rejected, because only names are compared.
                var name = Enum.GetNames(type).FirstOrDefault(n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (name == null) return false;
                value = Enum.Parse(type, name);
                return true;
            }
            try
            {
                // Out-of-range text fails here; for example, "300" for a byte throws
                // OverflowException, and the method returns false.
                value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // Only format and overflow errors mean "bad value"; any other exception propagates
                // to the caller.
                return false;
            }
        }
    }
}
