using System.Text.Json;

namespace SpaceEngineers2StandIn;

/// <summary>
/// A save: a folder under <c>&lt;appData&gt;/Saves</c> named after the world, holding <c>world.json</c> with the
/// scenario it was started from and when it was created and last saved.
/// </summary>
internal sealed class World
{
    private const string FileName = "world.json";

    private readonly Saved _saved;

    private World(string folder, Saved saved)
    {
        Folder = folder;
        _saved = saved;
    }

    public string Folder { get; }
    public string Name => Path.GetFileName(Folder);

    public static World? Open(string saves, string name)
    {
        var folder = Path.Combine(saves, name);
        var path = Path.Combine(folder, FileName);
        return File.Exists(path) ? new World(folder, JsonSerializer.Deserialize<Saved>(File.ReadAllText(path))!) : null;
    }

    /// <summary>The save written last, or <c>null</c> when there is none.</summary>
    public static World? Newest(string saves) =>
        Directory.Exists(saves)
            ? Directory.GetDirectories(saves)
                .Where(d => File.Exists(Path.Combine(d, FileName)))
                .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, FileName)))
                .Select(d => Open(saves, Path.GetFileName(d)))
                .FirstOrDefault()
            : null;

    /// <summary>A new world from a scenario, saved at once under a name of its own.</summary>
    public static World Create(string saves, string content)
    {
        var now = DateTimeOffset.Now;
        var world = new World(Path.Combine(saves, $"{content} {now:yyyy-MM-dd HHmmss}"),
            new Saved { Content = content, CreatedAt = now });
        world.Save();
        return world;
    }

    public void Save()
    {
        _saved.SavedAt = DateTimeOffset.Now;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, FileName), JsonSerializer.Serialize(_saved));
    }

    private sealed class Saved
    {
        public string Content { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset SavedAt { get; set; }
    }
}
