using System.Xml;
using System.Xml.Linq;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// Reading and writing the game's XML files.
/// </summary>
public static class XmlConfig
{
    /// <summary>
    /// Why the files are not safe to write, or <c>null</c> when they are.
    /// </summary>
    /// <remarks>
    /// The server holds these values in memory while a world is loaded and writes
    /// its own copy back when it saves, so a file changed while it is running is
    /// replaced by the next save.
    /// </remarks>
    public static string? Unavailable(GameServerState state) => state switch
    {
        GameServerState.Stopped or GameServerState.Crashed or GameServerState.Faulted =>
            null,
        _ =>
            $"The server is {state}. The server holds these in memory while a world is loaded and writes " +
            "its own copy back when it saves, so stop it before changing them."
    };

    public static XDocument Load(string path, LoadOptions options = LoadOptions.None)
    {
        // The file is shared for writing and deleting, so a read still opens while the game holds
        // it open or replaces it.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return XDocument.Load(stream, options);
    }

    public static string? ValueOf(string path, string name)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // This takes the first element with that local name anywhere in the document. A
            // missing file, an unreadable file or an absent element all give null.
            return Load(path).Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }
        catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The element at a slash-separated path beneath <paramref name="root"/>.
    /// Names are matched without their namespace, so
    /// <c>SectorSettings/ProceduralSettings/Seed</c>.
    /// </summary>
    public static XElement? Find(XElement root, string key)
    {
        var current = root;
        foreach (var part in key.Split('/'))
        {
            current = current.Elements().FirstOrDefault(e => e.Name.LocalName == part);
            // If any step of the path has no match, the answer is null rather than a partial
            // result.
            if (current is null)
                return null;
        }
        return current;
    }

    /// <summary>
    /// Writes values onto the elements they name, keeping everything else as it is.
    /// </summary>
    /// <remarks>
    /// An existing file keeps its own whitespace and indentation and only has the
    /// text replaced. A value that is not already there is refused, unless
    /// <paramref name="create"/> allows adding it directly beneath the root.
    /// </remarks>
    public static void Write(
        string path, XName rootName, IReadOnlyDictionary<string, string> values, bool create)
    {
        // When there is no file, a new document with rootName is started and every key is created
        // beneath it.
        var document = File.Exists(path)
            ? Load(path, LoadOptions.PreserveWhitespace)
            : new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(rootName));

        var root = document.Root!;

        foreach (var (key, value) in values)
        {
            var element = Find(root, key);
            if (element is null)
            {
                // Only a key directly beneath the root can be created. A missing nested path is
                // refused even with create set.
                if (!create || key.Contains('/'))
                    throw new InvalidOperationException($"'{key}' is not in {Path.GetFileName(path)}.");

                element = new XElement(root.Name.Namespace + key);
                root.Add(element);
            }
            element.Value = value;
        }

        // A refused key throws before this point, so the file is saved only when every value was
        // placed.
        document.Save(path);
    }
}
