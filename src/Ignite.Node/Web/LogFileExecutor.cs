using Ignite.Protocol;

namespace Ignite.Node.Web;

/// <summary>
/// A server's own log files: lists the files in its log folders, or reads part of one. Only files inside
/// those folders can be read. Static, like the other executors.
/// </summary>
public static class LogFileExecutor
{
    /// <summary>What a read returns when the request names no length.</summary>
    private const int DefaultLength = 64 * 1024;

    /// <summary>The most one read returns.</summary>
    private const int MaxLength = 1024 * 1024;

    /// <summary>
    /// Without a file: every file, newest first. With one: <see cref="LogFileRequest.Length"/> bytes from
    /// <see cref="LogFileRequest.Offset"/>, or the end of the file where no offset is given.
    /// </summary>
    public static async Task<object> ExecuteAsync(IReadOnlyList<string> logDirectories, LogFileRequest request, CancellationToken ct)
    {
        // Missing folders are skipped. Files from every folder are merged newest first, so a name
        // found in two folders is listed twice, while a read goes to the first folder that has it.
        if (request.File is null)
        {
            return logDirectories.Where(Directory.Exists)
                .SelectMany(d => new DirectoryInfo(d).EnumerateFiles())
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new { file = f.Name, size = f.Length, modifiedAt = new DateTimeOffset(f.LastWriteTimeUtc) })
                .ToList();
        }

        var path = Find(logDirectories, request.File);
        // Sharing read, write and delete lets the file be read while the server is still writing
        // to it or rotating it.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Length defaults to 64 KiB and is kept between 0 and 1 MiB.
        var length = Math.Clamp(request.Length ?? DefaultLength, 0, MaxLength);
        // Without an offset the read takes the last length bytes: a 100000-byte file at the
        // default length starts at 34464. A file shorter than the length starts at 0, and an
        // offset past the end is pulled back to the end.
        var offset = Math.Clamp(request.Offset ?? stream.Length - length, 0, stream.Length);
        stream.Position = offset;

        // The buffer shrinks at the end of the file, so an offset at the end returns empty text
        // rather than failing the read.
        var buffer = new byte[Math.Min(length, stream.Length - offset)];
        // A read that starts or ends inside a multi-byte character decodes those bytes as
        // replacement characters.
        await stream.ReadExactlyAsync(buffer, ct);
        return new
        {
            file = Path.GetFileName(path),
            size = stream.Length,
            offset,
            length = buffer.Length,
            text = System.Text.Encoding.UTF8.GetString(buffer),
        };
    }

    /// <summary>
    /// ArgumentException comes from the name check in Find. FileNotFoundException is an
    /// IOException.
    /// </summary>
    public static bool IsExpected(Exception ex) => ex is ArgumentException or IOException or UnauthorizedAccessException;

    /// <summary>The named file in the first log folder that has it; a name reaching out of the folders is refused.</summary>
    private static string Find(IReadOnlyList<string> logDirectories, string file)
    {
        // Only a bare file name is accepted. Anything with a directory part, such as "../x.log" or
        // "sub/x.log", is refused.
        if (file != Path.GetFileName(file))
            throw new ArgumentException($"'{file}' is not a log file name.");

        // Folders are tried in list order, and the first one holding the file wins.
        return logDirectories.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists)
               ?? throw new FileNotFoundException($"This server has no log file '{file}'.");
    }
}
