using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Ignite.Game.Torch.Installation;

/// <summary>
/// Points the assembly bindings of Torch.Server.exe.config at the versions this
/// server carries.
/// </summary>
/// <remarks>
/// The bridge is compiled against fixed versions of the strong-named assemblies it
/// references. The binding redirect moves their resolution to the version in the
/// server directory, so an update of the game or of Torch does not strand the
/// plugin. The redirect is written against Torch.Server.exe rather than against
/// the plugin, because the plugin is loaded inside that process.
/// </remarks>
public static class TorchBindingRedirects
{
    /// <summary>
    /// Assembly version parts are 16-bit, so this range takes in every version a reference can
    /// name, the compiled one included.
    /// </summary>
    private const string AnyVersion = "0.0.0.0-65535.65535.65535.65535";

    /// <summary>
    /// The runtime reads binding elements only in this namespace; "configuration" and "runtime"
    /// themselves stay unqualified.
    /// </summary>
    private static readonly XNamespace Asm =
        "urn:schemas-microsoft-com:asm.v1";

    /// <summary>
    /// Makes the bridge's references bind to the versions found in the server
    /// directory and the game binaries.
    /// </summary>
    /// <returns>One message per redirect written; empty when nothing changed.</returns>
    public static IReadOnlyList<string> Ensure(
        string root,
        string gameBinaries)
    {
        // Without the bridge there is nothing to redirect, and the config is left untouched.
        var bridge = Path.Combine(
            root, "Plugins", "IgniteBridge", "Ignite.TorchBridge.dll");
        if (!File.Exists(bridge))
            return [];

        // Order matters: the first directory holding a readable copy wins, so a copy in the server
        // root beats the one in the game binaries.
        var redirects = Needed(bridge, [root, gameBinaries]);
        if (redirects.Count == 0)
            return [];

        var config = Path.Combine(root, "Torch.Server.exe.config");
        // Whitespace is preserved on load and formatting disabled on save, so the existing layout
        // of the file survives the rewrite.
        var document = File.Exists(config)
            ? XDocument.Load(
                config, LoadOptions.PreserveWhitespace)
            : new XDocument(new XElement("configuration"));

        var updates = Apply(document, redirects);
        // The file is written only when a redirect was added or changed, so a repeated run leaves
        // it as it is.
        if (updates.Count > 0)
        {
            document.Save(config, SaveOptions.DisableFormatting);
        }

        return updates;
    }

    /// <summary>
    /// The strong-named assemblies the bridge references that one of the
    /// directories holds, each with the version the first such file defines.
    /// </summary>
    public static IReadOnlyList<Redirect> Needed(
        string bridgeAssembly,
        IReadOnlyList<string> directories)
    {
        var redirects = new List<Redirect>();

        foreach (var reference in References(bridgeAssembly))
        {
            // Only strong-named assemblies can be redirected.
            if (reference.PublicKeyToken is null)
                continue;

            // A file that cannot be read or defines no assembly yields null and the search moves
            // on to the next directory.
            var defined = directories
                .Select(directory => Path.Combine(directory, reference.Name + ".dll"))
                .Where(File.Exists)
                .Select(DefinedVersion)
                .FirstOrDefault(version => version is not null);
            if (defined is not null)
                redirects.Add(new Redirect(
                    reference.Name, reference.PublicKeyToken,
                    reference.Version, defined));
        }

        return redirects;
    }

    /// <summary>
    /// Points each configured redirect at the version the redirect names now and
    /// adds the ones that are missing; <paramref name="redirects"/> must point at
    /// the new version.
    /// </summary>
    public static IReadOnlyList<string> Apply(
        XDocument config,
        IReadOnlyList<Redirect> redirects)
    {
        var updates = new List<string>();
        var root = config.Root;
        // A document without a root is given an empty configuration element to build into.
        if (root is null)
        {
            root = new XElement("configuration");
            config.Add(root);
        }

        foreach (var redirect in redirects)
        {
            // Looked up again each pass, because an earlier redirect may have created the element.
            var runtime = root.Element("runtime");
            var version = redirect.To.ToString();
            // Matched on name alone, case-insensitively, across every assemblyBinding. The first
            // match is the one updated, and its publicKeyToken and culture are left as they are.
            var existing = runtime?
                .Elements(Asm + "assemblyBinding")
                .Elements(Asm + "dependentAssembly")
                .FirstOrDefault(d =>
                    string.Equals(
                        d.Element(Asm + "assemblyIdentity")?.Attribute("name")?.Value,
                        redirect.Name, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                // No redirect at all, and the versions match: the runtime binds the
                // library to exactly what it would anyway, so writing one would
                // only record what is already true.
                if (redirect.From == redirect.To)
                    continue;

                if (runtime is null)
                {
                    runtime = new XElement("runtime");
                    root.Add(runtime);
                }

                var assemblyBinding = runtime.Element(Asm + "assemblyBinding");
                if (assemblyBinding is null)
                {
                    assemblyBinding = new XElement(Asm + "assemblyBinding");
                    runtime.Add(assemblyBinding);
                }

                // The identity carries the token read from the bridge's reference, so it names the
                // same key the bridge was compiled against.
                assemblyBinding.Add(new XElement(Asm + "dependentAssembly",
                    new XElement(Asm + "assemblyIdentity",
                        new XAttribute("name", redirect.Name),
                        new XAttribute("publicKeyToken", redirect.PublicKeyToken),
                        new XAttribute("culture", "neutral")),
                    new XElement(Asm + "bindingRedirect",
                        new XAttribute("oldVersion", AnyVersion),
                        new XAttribute("newVersion", version))));
                updates.Add(
                    $"Torch.Server.exe.config: redirected {redirect.Name} to {version}, the version " +
                    $"this install has. The bridge was built against {redirect.From}.");
                continue;
            }

            var binding = existing.Element(Asm + "bindingRedirect");
            // Rewritten when the redirect element is missing, names another target, or has an old
            // range that leaves out the compiled version. The target is compared as text, so any
            // other spelling of the same version is rewritten too.
            if (binding is null ||
                (string?)binding.Attribute("newVersion") != version ||
                !Covers((string?)binding.Attribute("oldVersion"), redirect.From))
            {
                if (binding is null)
                {
                    binding = new XElement(Asm + "bindingRedirect");
                    existing.Add(binding);
                }

                // A specific old version is the one thing worth replacing rather
                // than covering: it names the version the bridge was compiled
                // against, so keeping it would leave every later one bound away.
                binding.SetAttributeValue("oldVersion", AnyVersion);
                binding.SetAttributeValue("newVersion", version);
                updates.Add(
                    $"Torch.Server.exe.config: pointed the {redirect.Name} redirect at {version}, the " +
                    $"version this install has, covering the bridge's {redirect.From}.");
            }
        }

        return updates;
    }

    /// <summary>
    /// False for a missing, blank or unparseable range. That sends Apply on to rewrite the range as
    /// AnyVersion.
    /// </summary>
    private static bool Covers(string? range, Version version)
    {
        if (string.IsNullOrWhiteSpace(range))
            return false;

        // Binding ranges are "low-high", both inclusive; a single version means
        // exactly that one.
        var parts = range.Split('-', 2, StringSplitOptions.TrimEntries);
        if (!Version.TryParse(parts[0], out var low))
            return false;
        if (parts.Length == 1)
            return low == version;

        return Version.TryParse(parts[1], out var high) &&
               low <= version && version <= high;
    }

    /// <summary>The assembly references recorded in an assembly's metadata.</summary>
    public static IReadOnlyList<Reference> References(string assemblyPath) =>
        ReadMetadata(assemblyPath, reader => reader.AssemblyReferences
            .Select(reader.GetAssemblyReference)
            .Select(reference => new Reference(
                reader.GetString(reference.Name),
                reference.Version,
                Token(reader.GetBlobBytes(reference.PublicKeyOrToken), reference.Flags)))
            .ToList()) ?? [];

    /// <summary>Version of the assembly a file defines; <c>null</c> when it defines none.</summary>
    public static Version? DefinedVersion(string assemblyPath) =>
        ReadMetadata(assemblyPath, reader => reader.IsAssembly
            ? reader.GetAssemblyDefinition().Version
            : null);

    private static string? Token(byte[] blob, AssemblyFlags flags)
    {
        // An empty blob means the reference is not strong-named, and Needed skips it.
        if (blob.Length == 0)
            return null;

        var bytes = blob;
        if ((flags & AssemblyFlags.PublicKey) != 0)
        {
            // The token is the last eight bytes of the SHA-1 of the public key,
            // reversed; a reference naming the key itself is reduced the same way.
            bytes = SHA1.HashData(blob)[^8..];
            Array.Reverse(bytes);
        }

        // Sixteen lowercase hex digits, the form written into publicKeyToken.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static T? ReadMetadata<T>(
        string path,
        Func<MetadataReader, T> read)
        where T : class
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var peReader = new PEReader(stream);
            // A PE with no metadata, such as a native DLL, counts as no assembly. Errors of any
            // other type propagate.
            return peReader.HasMetadata
                ? read(peReader.GetMetadataReader())
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            // One file being unreadable must not stop the others from being
            // checked.
            return null;
        }
    }

    /// <summary>
    /// An assembly reference the bridge declares: its name, the version it
    /// expects, and the token of the key it is signed with; <c>null</c> when it
    /// is not strong-named.
    /// </summary>
    public sealed record Reference(
        string Name, Version? Version, string? PublicKeyToken);

    /// <summary>
    /// Binds an assembly to the version the server directory contains rather than
    /// to the one the bridge was built against.
    /// </summary>
    public sealed record Redirect(
        string Name, string PublicKeyToken, Version From, Version To);
}
