namespace Ignite.Game.SE1;

/// <summary>
/// Where the host's files come from, and keeping the server folder's copy of them current.
/// </summary>
public static class Se1HostFiles
{
    /// <summary>
    /// The host build shipped beside <c>ignite.exe</c>, in its <c>se1-host</c> folder.
    /// Null when this node was built without one.
    /// </summary>
    public static string? Shipped()
    {
        // The host counts as shipped only when its executable is in the folder; a folder without
        // it is treated as no host at all.
        var folder = Path.Combine(AppContext.BaseDirectory, "se1-host");
        return File.Exists(Path.Combine(folder, Se1Layout.HostExe)) ? folder : null;
    }

    /// <summary>
    /// Whether every file it ships is already there and is the same bytes - so a host
    /// that was edited, or an older deployment, is updated rather than assumed good.
    /// </summary>
    public static bool IsCurrent(string root, string source)
    {
        // Only the top-level files of the source are compared, and an empty source folder counts
        // as current.
        return Directory.EnumerateFiles(source)
            .All(file =>
            {
                // Files are matched by name alone, so the server folder must be flat like the
                // source.
                var installed = Path.Combine(root, Path.GetFileName(file));
                return File.Exists(installed) && SameBytes(file, installed);
            });
    }

    /// <summary>
    /// Copies the host over. Returns what was written, so a startup log can say so.
    /// </summary>
    public static IReadOnlyList<string> Install(string root, string source)
    {
        var copied = new List<string>();
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var target = Path.Combine(root, Path.GetFileName(file));
            // Files that are already identical are left alone, so an unchanged host writes nothing
            // and the returned list is empty.
            if (File.Exists(target) && SameBytes(file, target))
            {
                continue;
            }

            File.Copy(file, target, overwrite: true);
            copied.Add(Path.GetFileName(file));
        }

        return copied;
    }

    private static bool SameBytes(string a, string b)
    {
        // These files run to several megabytes, and a comparison that runs on
        // every start is better without the allocation.
        var left = new FileInfo(a);
        var right = new FileInfo(b);
        // Equal lengths are required before reading, which also guarantees the second file can
        // always supply as many bytes as the first just gave.
        if (left.Length != right.Length)
        {
            return false;
        }

        using var fa = left.OpenRead();
        using var fb = right.OpenRead();
        Span<byte> ba = stackalloc byte[8192];
        Span<byte> bb = stackalloc byte[8192];
        while (true)
        {
            // A read may return fewer bytes than the buffer holds, so the other file is read for
            // exactly that count to keep the two streams in step.
            var read = fa.Read(ba);
            if (read == 0)
            {
                return true;
            }

            fb.ReadExactly(bb[..read]);
            if (!ba[..read].SequenceEqual(bb[..read]))
            {
                return false;
            }
        }
    }
}
