using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Ignite.Game.SpaceEngineers;

namespace Ignite.Game.Torch.Plugins;

/// <summary>
/// A Torch install's plugins: the zips and unpacked folders in <c>Plugins</c>, the ones Torch.cfg's
/// <c>&lt;Plugins&gt;</c> list tells Torch to load, and the state Ignite wants each in. Torch rewrites
/// its config itself (its own UI, its updater), so what Ignite wants is kept under the server's data
/// folder and put back before every start.
/// </summary>
public sealed class TorchPluginFolder
{
    private readonly string _installPath;
    private readonly string _wantedPath;

    public TorchPluginFolder(string installPath, string dataPath)
    {
        _installPath = installPath;
        // What Ignite wants is kept outside the install, so Torch rewriting its own config cannot
        // change it.
        _wantedPath = Path.Combine(dataPath, "torch-plugins.json");
    }

    public string PluginsPath => Path.Combine(_installPath, "Plugins");

    private string ConfigPath => Path.Combine(_installPath, "Torch.cfg");

    /// <summary>Every plugin in the Plugins folder: zips and unpacked folders that carry a manifest.</summary>
    public IReadOnlyList<TorchPluginFile> Scan()
    {
        if (!Directory.Exists(PluginsPath))
            return [];

        var found = new List<TorchPluginFile>();
        // Only top-level .zip files are matched, which skips .download files that are still being
        // written.
        foreach (var zip in Directory.EnumerateFiles(PluginsPath, "*.zip"))
        {
            try
            {
                using var archive = ZipFile.OpenRead(zip);
                var entry = archive.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName, "manifest.xml", StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                    continue;
                using var stream = entry.Open();
                // A manifest without a Guid means the file is not counted as a plugin.
                if (ReadManifest(stream) is var (id, name, version))
                    found.Add(new TorchPluginFile(id, name, version, true, zip));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // A zip still being written or not a zip at all is not a plugin.
            }
        }

        // A folder counts only when it has manifest.xml at its top level.
        foreach (var folder in Directory.EnumerateDirectories(PluginsPath))
        {
            var manifest = Path.Combine(folder, "manifest.xml");
            if (!File.Exists(manifest))
                continue;
            using var stream = File.OpenRead(manifest);
            if (ReadManifest(stream) is var (id, name, version))
                found.Add(new TorchPluginFile(id, name, version, false, folder));
        }
        return found;
    }

    /// <summary>The plugins Torch.cfg tells Torch to load.</summary>
    public IReadOnlySet<Guid> Registered()
    {
        // Having no Torch.cfg, or no Plugins list in it, means nothing is registered. Entries that
        // are not GUIDs are ignored.
        var list = File.Exists(ConfigPath) ? XmlConfig.Find(XmlConfig.Load(ConfigPath).Root!, "Plugins") : null;
        return list is null
            ? new HashSet<Guid>()
            : list.Elements().Select(e => Guid.TryParse(e.Value, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty).ToHashSet();
    }

    /// <summary>Adds the plugin to Torch.cfg's list, or takes it off; Torch.cfg is made when there is none yet.</summary>
    public void SetRegistered(Guid id, bool registered)
    {
        var document = File.Exists(ConfigPath)
            ? XmlConfig.Load(ConfigPath, LoadOptions.PreserveWhitespace)
            : new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("TorchConfig"));
        var root = document.Root!;
        var list = XmlConfig.Find(root, "Plugins");
        if (list is null)
        {
            // Created in the root's namespace, like the rest of the config.
            list = new XElement(root.Name.Namespace + "Plugins");
            root.Add(list);
        }

        var entries = list.Elements().Where(e => Guid.TryParse(e.Value, out var listed) && listed == id).ToList();
        // When the file is already in the requested state it is not rewritten. Unregistering
        // removes every duplicate entry.
        if ((entries.Count > 0) == registered)
            return;

        if (registered)
            list.Add(new XElement(list.Name.Namespace + "guid", id.ToString()));
        else
            entries.ForEach(e => e.Remove());
        document.Save(ConfigPath);
    }

    /// <summary>Records whether Ignite wants the plugin loaded; <c>null</c> forgets it.</summary>
    public void Want(Guid id, bool? enabled)
    {
        // A missing or unreadable file starts from empty, so a corrupt file is replaced by one
        // holding only this entry.
        var wanted = Wanted();
        if (enabled is { } value)
            wanted[id] = value;
        else
            wanted.Remove(id);

        Directory.CreateDirectory(Path.GetDirectoryName(_wantedPath)!);
        File.WriteAllText(_wantedPath, JsonSerializer.Serialize(wanted));
    }

    /// <summary>
    /// Puts Torch.cfg's list back to what Ignite wants for every plugin zip still in the folder,
    /// and says what it changed.
    /// </summary>
    public IEnumerable<string> Reconcile()
    {
        var wanted = Wanted();
        var registered = Registered();
        var changes = new List<string>();
        foreach (var plugin in Scan().Where(p => p.IsZip))
        {
            // Only plugins with a recorded choice are touched; the rest stay as Torch.cfg has
            // them. Unpacked folders are skipped.
            if (!wanted.TryGetValue(plugin.Id, out var enabled) || registered.Contains(plugin.Id) == enabled)
                continue;
            SetRegistered(plugin.Id, enabled);
            changes.Add($"Torch.cfg had {plugin.Name} {(enabled ? "off" : "on")}; turned it {(enabled ? "on" : "off")} again, as it is set in Ignite.");
        }
        return changes;
    }

    /// <summary>The name, id and version a Torch <c>manifest.xml</c> gives, or <c>null</c> where it gives no id.</summary>
    public static (Guid Id, string Name, string Version)? ReadManifest(Stream manifest)
    {
        XElement root;
        try
        {
            root = XDocument.Load(manifest).Root!;
        }
        catch (XmlException)
        {
            return null;
        }

        // Matched by local name, so a namespace on the manifest does not matter; the first match
        // is used.
        string? Value(string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
        return Guid.TryParse(Value("Guid"), out var id)
            ? (id, Value("Name") is { Length: > 0 } name ? name : id.ToString(), Value("Version") ?? "")
            : null;
    }

    private Dictionary<Guid, bool> Wanted()
    {
        try
        {
            // A file that holds JSON null also gives an empty record.
            return File.Exists(_wantedPath)
                ? JsonSerializer.Deserialize<Dictionary<Guid, bool>>(File.ReadAllText(_wantedPath)) ?? []
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>One plugin in Torch's Plugins folder, as its manifest names it.</summary>
/// <param name="IsZip">A zip, which loads only when Torch.cfg lists it; an unpacked folder always loads.</param>
public sealed record TorchPluginFile(Guid Id, string Name, string Version, bool IsZip, string Path);
