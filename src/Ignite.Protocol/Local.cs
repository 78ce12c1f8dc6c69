using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ignite.Protocol;

/// <summary>sent by the panel when embedding; never contains remote panel auth</summary>
public sealed record LocalPairRequest(string Secret, string NodeName, string OperatingSystem, string Version);

/// <summary>makes embedded pairing idempotent while pairing credentials are still valid</summary>
public sealed record LocalPairCheckRequest(string Secret);

/// <summary>the local panel connection handed by the generic embed/launch contract</summary>
public sealed record LocalPanelFile(string Url, string Tenant, string Secret)
{
    /// <summary>
    /// A non-empty value of this variable overrides the default path, and an empty value falls back
    /// to it.
    /// </summary>
    public const string PathVariable = "IGNITE_LOCAL_PANEL_FILE";
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>the one path contract documented in docs/protocol.md</summary>
    public static string ResolvePath() =>
        Environment.GetEnvironmentVariable(PathVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create),
                "Ignite", "local-panel.json");

    /// <summary>null means absent or corrupt and should therefore be rewritten</summary>
    public static LocalPanelFile? TryRead(string path)
    {
        // Only I/O, permission and JSON errors become null; any other exception reaches the
        // caller.
        try
        {
            if (!File.Exists(path)) return null;
            var file = JsonSerializer.Deserialize<LocalPanelFile>(File.ReadAllText(path), Json);
            // Tenant is not checked, but an empty Url or Secret counts as absent.
            if (file is { Url.Length: > 0, Secret.Length: > 0 }) return file;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        return null;
    }

    public void Write(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, so the final move stays within one directory.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        // Owner-only permissions are set before the move, so the secret never appears at the final
        // path with wider access.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Move-with-overwrite is atomic on both Windows and POSIX, unlike delete-then-move.
        File.Move(temporary, path, overwrite: true);
    }
}
