/*
 * Edits the mod list in a world's save as XML, in the order Load, Apply, Save. Load reads
 * Sandbox_config.sbc, or the checkpoint file when that is absent, keeping whitespace. Mods and the
 * edits in Apply find the list by local names only: the first Mods child of the root, and its
 * ModItem children. Apply parses and de-duplicates ids, then adds, removes or moves items in the
 * in-memory document. Save writes it to a temporary file and swaps that into place, keeping a
 * backup.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// The list of mods enabled for one world, which is the list the server loads on its next start.
///
/// It is one of the lists in the world's save: <c>Mods</c>, in the same <c>ModItem</c> shape as
/// the <c>Mods</c> list in the launcher's own configuration. Each item holds the Steam id of the
/// mod and, when someone gave it one, a name to show.
///
/// The editor keeps every element and attribute it does not recognise, so the save comes back with
/// the whitespace, the attribute order and the namespace it was written with. Those belong to the
/// game's loader; Ignite only changes the list.
/// </summary>
public sealed class WorldMods
{
    public const string ConfigFile = "Sandbox_config.sbc";

    readonly XDocument _document;

    WorldMods(string path, XDocument document)
    {
        Path = path;
        _document = document;
    }

    public string Path { get; }

    public static WorldMods Load(string worldPath)
    {
        // The config file is preferred; the checkpoint is the fallback.
        var path = System.IO.Path.Combine(worldPath, ConfigFile);
        if (!File.Exists(path))
            path = System.IO.Path.Combine(worldPath, WorldSave.CheckpointFile);
        if (!File.Exists(path))
            throw new InvalidOperationException(
                $"There is no {ConfigFile} or Sandbox.sbc in {worldPath}.");

        try
        {
            // Preserving whitespace lets untouched parts be written back as they were read.
            return new WorldMods(path, XmlConfig.Load(path, LoadOptions.PreserveWhitespace));
        }
        catch (XmlException ex)
        {
            // Wrapping the XmlException lets callers that only catch InvalidOperationException
            // report which file was unreadable.
            throw new InvalidOperationException(
                $"{System.IO.Path.GetFileName(path)} could not be read: {ex.Message}", ex);
        }
    }

    XElement Root => _document.Root
        ?? throw new InvalidOperationException($"{System.IO.Path.GetFileName(Path)} is empty.");

    /// <summary>
    /// Local-name matching works whatever namespace the save uses; only direct children of the root
    /// count, and the first match wins.
    /// </summary>
    XElement? Collection => Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Mods");

    IEnumerable<XElement> Items =>
        Collection?.Elements().Where(e => e.Name.LocalName == "ModItem") ?? [];

    public IReadOnlyList<GameMod> Mods()
    {
        var mods = new List<GameMod>();
        // Items with no PublishedFileId, or a blank one, are skipped; an empty FriendlyName
        // becomes null.
        mods.AddRange(Items
            .Select(e => new GameMod(IdOf(e) ?? "", NullIfEmpty(e.Attribute("FriendlyName")?.Value)))
            .Where(m => m.Id.Length > 0));
        return mods;
    }

    public string Apply(GameModChange change)
    {
        // Distinct runs on the parsed ids, so repeats count once; an empty list is refused.
        var ids = change.Ids.Select(WorkshopId.Parse).Distinct().ToList();
        if (ids.Count == 0)
            throw new InvalidOperationException("No mod was named.");

        return change.Action switch
        {
            "add" => Add(ids, change.Names),
            "remove" => Remove(ids),
            "move" => Move(ids, change.Position),
            var action => throw new InvalidOperationException(
                $"'{action}' is not something Ignite can do to a mod list.")
        };
    }

    string Add(List<string> ids, IReadOnlyDictionary<string, string>? names)
    {
        var present = Items.Select(IdOf).ToHashSet();
        var added = ids.Where(id => !present.Contains(id)).ToList();
        // Unlike Remove, adding nothing new is not an error.
        if (added.Count == 0)
            return ids.Count == 1 ? "That mod is already on the list." : "Those mods are already on the list.";

        // A missing Mods list is created under the root, in the root's namespace.
        var list = Collection ?? Add(Root, "Mods");
        // New elements take the list's namespace so they match the existing items.
        var xml = list.Name.Namespace;
        foreach (var id in added)
        {
            // For an id 123, the item gets Name "123.sbm", PublishedFileId "123" and service
            // "Steam".
            var item = new XElement(xml + "ModItem",
                new XElement(xml + "Name", id + ".sbm"),
                new XElement(xml + "PublishedFileId", id),
                new XElement(xml + "PublishedServiceName", "Steam"));
            // FriendlyName is set only when a non-empty name is given for that id.
            if (names != null && names.GetValueOrDefault(id) is { Length: > 0 } name)
                item.SetAttributeValue("FriendlyName", name);
            list.Add(item);
        }

        var already = ids.Count - added.Count;
        // For three ids of which two are new, this reads "Added 2 mods; 1 already on the list."
        return $"Added {Count(added.Count)}" + (already > 0 ? $"; {already} already on the list" : "")
            + ". The server loads them on its next start.";
    }

    string Remove(List<string> ids)
    {
        var removed = Items.Where(e => ids.Contains(IdOf(e) ?? "")).ToList();
        if (removed.Count == 0)
            throw new InvalidOperationException(ids.Count == 1
                ? "That mod is not on the list."
                : "None of those mods are on the list.");

        foreach (var item in removed)
            item.Remove();
        return $"Removed {Count(removed.Count)}. The server stops loading them on its next start.";
    }

    string Move(List<string> ids, int? position)
    {
        if (ids.Count != 1)
            throw new InvalidOperationException("Move one mod at a time.");
        // The pattern also rejects null, zero and negative positions.
        if (position is not >= 1)
            throw new InvalidOperationException("Say where to move it, counting from 1.");

        var items = Items.ToList();
        var item = items.FirstOrDefault(e => IdOf(e) == ids[0])
            ?? throw new InvalidOperationException("That mod is not on the list.");

        // The position is clamped to the list: with four items, position 10 gives index 3 (last),
        // and position 2 gives index 1.
        var target = Math.Min(position.Value, items.Count) - 1;
        // A list with one item always returns here, so the remaining list below is never empty.
        if (items.IndexOf(item) == target)
            return "It is already there.";

        item.Remove();
        var remaining = Items.ToList();
        // With four items and the first moved to position 4, three remain and the target index is
        // 3, so the item goes after the last of them.
        if (target >= remaining.Count)
            remaining[^1].AddAfterSelf(item);
        else
            remaining[target].AddBeforeSelf(item);
        // Reports the clamped position, not the one asked for.
        return $"Moved to {target + 1} of {items.Count}.";
    }

    public void Save()
    {
        // The temporary file sits beside the save, on the same volume, which File.Replace needs.
        var temp = Path + ".ignite-tmp";
        // No indentation is added, so the preserved whitespace is the only layout; UTF-8 is
        // written without a byte order mark.
        using (var writer = System.Xml.XmlWriter.Create(temp, new XmlWriterSettings
               {
                   Indent = false,
                   Encoding = new UTF8Encoding(false)
               }))
        {
            _document.Save(writer);
        }
        // Swaps the temporary file into Path and keeps the previous file under the backup suffix.
        File.Replace(temp, Path, Path + WorldSave.BackupSuffix);
    }

    static string? IdOf(XElement item) =>
        NullIfEmpty(item.Elements().FirstOrDefault(e => e.Name.LocalName == "PublishedFileId")?.Value.Trim());

    static string Count(int n) => n == 1 ? "1 mod" : $"{n} mods";

    static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    static XElement Add(XElement parent, string name)
    {
        var created = new XElement(parent.Name.Namespace + name);
        parent.Add(created);
        return created;
    }
}
