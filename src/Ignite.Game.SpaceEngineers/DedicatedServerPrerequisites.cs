using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Ignite.Game.SpaceEngineers;

/// <summary>
/// A package this machine needs and does not have.
/// </summary>
/// <param name="Name">What it is, in words fit for the console.</param>
/// <param name="Url">Where to get it.</param>
public sealed record MissingPrerequisite(string Name, string Url)
{
    /// <summary>Everything the console shows when the check fails.</summary>
    public string Message => Name +
        " is not installed on this machine, and the dedicated server needs it. " +
        "Install it from " + Url + ", then start again.";
}

/// <summary>
/// The packages the dedicated server cannot run without, whether Torch or the Ignite host runs it:
/// .NET Framework 4.8 and the Visual C++ 2019 (version 14.2x) x64 runtime.
/// </summary>
public static class DedicatedServerPrerequisites
{
    /// <summary>Where to get .NET Framework 4.8 from Microsoft.</summary>
    public const string NetFrameworkUrl = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

    /// <summary>Where to get the Visual C++ 2019 x64 runtime from Microsoft.</summary>
    public const string VcRuntimeUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    /// <summary>
    /// Release 528040 is .NET Framework 4.8 itself, and anything above it is a later .NET Framework, which is
    /// upward compatible, so the machine owes us nothing more.
    /// </summary>
    public const int NetFramework48Release = 528040;

    /// <summary>
    /// Visual C++ 2019 is version 14.20 and up; later runtimes keep major version 14 with a higher minor.
    /// </summary>
    public const int Vc2019Minor = 20;

    private const string NetFrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
    private const string VcRuntimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

    /// <summary>What is missing, read from the machine we are running on.</summary>
    public static IReadOnlyList<MissingPrerequisite> Missing()
    {
        // Off Windows there is nothing to check.
        return OperatingSystem.IsWindows() ? Missing(ReadRegistry) : [];
    }

    /// <summary>What is missing, read through <paramref name="read"/>: (key, value name, view) -> value.</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<MissingPrerequisite> Missing(Func<string, string, RegistryView, object?> read)
    {
        var missing = new List<MissingPrerequisite>();

        // The 64-bit view is read first and the 32-bit view is the fallback. A missing or
        // non-numeric Release counts as not installed.
        var framework = AsInt(read(NetFrameworkKey, "Release", RegistryView.Registry64))
                        ?? AsInt(read(NetFrameworkKey, "Release", RegistryView.Registry32));
        if (framework is null || framework.Value < NetFramework48Release)
            missing.Add(new(".NET Framework 4.8", NetFrameworkUrl));

        // A qualifying runtime in either registry view is enough.
        var vc = HasVcRuntime(read, RegistryView.Registry64) || HasVcRuntime(read, RegistryView.Registry32);
        if (!vc)
            missing.Add(new("The Visual C++ 2019 runtime (x64)", VcRuntimeUrl));

        return missing;
    }

    [SupportedOSPlatform("windows")]
    private static bool HasVcRuntime(Func<string, string, RegistryView, object?> read, RegistryView view)
    {
        // Installed must read exactly 1. A missing value fails the check.
        if (AsInt(read(VcRuntimeKey, "Installed", view)) is not 1)
            return false;
        if (AsInt(read(VcRuntimeKey, "Major", view)) is not { } major ||
            AsInt(read(VcRuntimeKey, "Minor", view)) is not { } minor)
        {
            return false;
        }
        // For example, 14.29 passes, 14.16 fails, and any 15.x passes.
        return major > 14 || major == 14 && minor >= Vc2019Minor;
    }

    /// <summary>
    /// Registry DWORDs come back as int, QWORDs as long and REG_SZ values as string. Any other type
    /// reads as absent.
    /// </summary>
    private static int? AsInt(object? value) => value switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var i) => i,
        _ => null,
    };

    [SupportedOSPlatform("windows")]
    private static object? ReadRegistry(string key, string value, RegistryView view)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var sub = hive.OpenSubKey(key);
            // A missing subkey also gives null, so an absent key and an absent value look the
            // same.
            return sub?.GetValue(value);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or System.Security.SecurityException or IOException) // Not readable by this user: say it is absent.
        {
            return null;
        }
    }
}
