/*
 * Checks that TorchBindingRedirects.Ensure rewrites Torch.Server.exe.config so the bridge's
 * strong-named references resolve to what the install holds. A stale redirect is repointed, a
 * missing one added, and an unsigned reference ignored. Unrelated config is kept, and a second run
 * changes nothing.
 */
using System.Xml.Linq;
using Ignite.Game.Torch.Installation;

namespace Ignite.Game.Torch.Tests;

/// <summary>Torch.Server.exe.config's binding redirects for the bridge's references.</summary>
public sealed class TorchBindingRedirectsTests
{
    /// <summary>
    /// assemblyBinding declares this as its default namespace, so its descendants must be looked up
    /// with it, unlike startup.
    /// </summary>
    private static readonly XNamespace Asm = "urn:schemas-microsoft-com:asm.v1";

    [Fact]
    public void Redirects_are_added_or_repointed_only_for_strong_named_references_the_install_holds()
    {
        using var torch = new TorchFolder(withSave: false);
        var bridge = Directory.CreateDirectory(Path.Combine(torch.Plugins, "IgniteBridge")).FullName;
        File.Copy(Path.Combine(torch.BridgeBuild, "Ignite.TorchBridge.dll"), Path.Combine(bridge, "Ignite.TorchBridge.dll"));
        TorchFolder.Emit("System.Runtime", new Version(4, 2, 2, 0), torch.Root);
        TorchFolder.Emit("Ignite.Game.SpaceEngineers", new Version(2, 0, 0, 0), torch.Root); // not strong-named
        var config = Path.Combine(torch.Root, "Torch.Server.exe.config");
        File.WriteAllText(config, """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <startup><supportedRuntime version="v4.0" sku=".NETFramework,Version=v4.8" /></startup>
              <runtime>
                <assemblyBinding xmlns="urn:schemas-microsoft-com:asm.v1">
                  <dependentAssembly>
                    <assemblyIdentity name="Microsoft.Extensions.Logging.Abstractions" publicKeyToken="adb9793829ddae60" culture="neutral" />
                    <bindingRedirect oldVersion="9.0.0.0" newVersion="9.0.0.0" />
                  </dependentAssembly>
                </assemblyBinding>
              </runtime>
            </configuration>
            """);

        Assert.Equal(2, TorchBindingRedirects.Ensure(torch.Root, torch.Binaries).Count);

        var document = XDocument.Load(config);
        Assert.NotNull(document.Root!.Element("startup"));
        // ToDictionary throws on a repeated name, so this also proves no assembly got a second
        // dependentAssembly.
        var redirects = document.Descendants(Asm + "dependentAssembly").ToDictionary(
            d => (string)d.Element(Asm + "assemblyIdentity")!.Attribute("name")!,
            d => ((string?)d.Element(Asm + "bindingRedirect")!.Attribute("oldVersion"), (string?)d.Element(Asm + "bindingRedirect")!.Attribute("newVersion")));
        Assert.Equal(new Dictionary<string, (string?, string?)>
        {
            // Each redirect covers the whole version range, so any version the bridge asks for
            // binds to the one on disk.
            ["Microsoft.Extensions.Logging.Abstractions"] = ("0.0.0.0-65535.65535.65535.65535", "11.0.0.0"),
            ["System.Runtime"] = ("0.0.0.0-65535.65535.65535.65535", "4.2.2.0")
        }, redirects);
        // The second run finds every redirect already right and reports nothing.
        Assert.Empty(TorchBindingRedirects.Ensure(torch.Root, torch.Binaries));
    }
}
