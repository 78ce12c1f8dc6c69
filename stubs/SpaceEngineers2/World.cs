using System.Text.Json;

namespace SpaceEngineers2StandIn;

/// <summary>
/// A save: a folder under <c>&lt;appData&gt;/Saves</c> named after the world, holding <c>world.json</c> with the
/// scenario it was started from, the seed of its terrain, its player limit and when it was created and last
/// saved. Its terrain (a heightmap made from the seed, a megabyte) is not saved but sent whole in its snapshot.
/// </summary>
internal sealed class World
{
    private const string FileName = "world.json";
    private const int TerrainSide = 1024;

    private readonly Saved _saved;
    private readonly Lock _saving = new();

    private World(string folder, Saved saved)
    {
        Folder = folder;
        _saved = saved;
    }

    public string Folder { get; }
    public string Name => Path.GetFileName(Folder);
    public DateTimeOffset SavedAt => _saved.SavedAt;
    public int MaxPlayers => _saved.MaxPlayers;
    public long DiskSize => Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    public static World? Open(string saves, string name)
    {
        var folder = Path.Combine(saves, name);
        var path = Path.Combine(folder, FileName);
        return File.Exists(path) ? new World(folder, JsonSerializer.Deserialize<Saved>(File.ReadAllText(path))!) : null;
    }

    /// <summary>Every save in <paramref name="saves"/>.</summary>
    public static IEnumerable<World> All(string saves) =>
        Directory.Exists(saves)
            ? Directory.GetDirectories(saves).Select(d => Open(saves, Path.GetFileName(d))).OfType<World>()
            : [];

    /// <summary>The save written last, or <c>null</c> when there is none.</summary>
    public static World? Newest(string saves) => All(saves).MaxBy(w => w.SavedAt);

    /// <summary>A new world from a scenario, saved at once under a name of its own.</summary>
    public static World Create(string saves, string content)
    {
        var now = DateTimeOffset.Now;
        var world = new World(Path.Combine(saves, $"{content} {now:yyyy-MM-dd HHmmss}"),
            new Saved { Content = content, Seed = Random.Shared.Next(), CreatedAt = now });
        world.Save();
        return world;
    }

    public void Save()
    {
        lock (_saving)
        {
            _saved.SavedAt = DateTimeOffset.Now;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, FileName), JsonSerializer.Serialize(_saved));
        }
    }

    /// <summary>The world as a joining client gets it: its name, its save and its terrain.</summary>
    public byte[] Snapshot()
    {
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output))
        {
            writer.Write(Name);
            writer.Write(JsonSerializer.Serialize(_saved));
            writer.Write(Terrain(_saved.Seed));
        }
        return output.ToArray();
    }

    /// <summary>The world a <see cref="Snapshot"/> holds; throws when the bytes are not one, whole.</summary>
    public static World FromSnapshot(byte[] snapshot)
    {
        using var reader = new BinaryReader(new MemoryStream(snapshot));
        var name = reader.ReadString();
        var saved = JsonSerializer.Deserialize<Saved>(reader.ReadString())!;
        if (!reader.ReadBytes(TerrainSide * TerrainSide).AsSpan().SequenceEqual(Terrain(saved.Seed)))
            throw new InvalidDataException($"The snapshot of '{name}' does not hold its terrain whole.");
        return new World(name, saved);
    }

    private static byte[] Terrain(int seed)
    {
        var random = new Random(seed);
        double across = random.NextDouble() / 16, down = random.NextDouble() / 16;
        var terrain = new byte[TerrainSide * TerrainSide];
        for (var i = 0; i < terrain.Length; i++)
            terrain[i] = (byte)(128 + 100 * Math.Sin(i % TerrainSide * across) * Math.Cos(i / TerrainSide * down));
        return terrain;
    }

    private sealed class Saved
    {
        public string Content { get; set; } = "";
        public int Seed { get; set; }
        public int MaxPlayers { get; set; } = 8;
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset SavedAt { get; set; }
    }
}
