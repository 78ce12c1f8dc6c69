/*
 * Exercises the Torch plugin surface of a stopped instance. It covers Torch's own config section
 * and the listing of the Plugins folder. It also switches a plugin in Torch.cfg, restores it with
 * Reconcile after Torch drops the list, and removes plugins, which the bridge refuses.
 */
using Ignite.Game.SpaceEngineers;
using Ignite.Game.Torch.Plugins;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ignite.Game.Torch.Tests;

/// <summary>Torch's Plugins folder and Torch.cfg, on a stopped server.</summary>
public sealed class TorchPluginsTests
{
    [Fact]
    public async Task Plugins_are_scanned_switched_in_Torch_cfg_and_put_back_after_Torch_rewrites_it()
    {
        using var torch = new TorchFolder(withSave: false);
        var essentials = torch.PluginZip("Essentials", TorchFolder.Essentials);
        // A zip with no manifest, which the listing below leaves out.
        torch.PluginZip("Notes", null);
        var unpacked = Directory.CreateDirectory(Path.Combine(torch.Plugins, "IgniteBridge")).FullName;
        File.WriteAllText(Path.Combine(unpacked, "manifest.xml"), TorchFolder.Manifest("Ignite Bridge", TorchFolder.Bridge));
        var definition = torch.Definition();
        await using var instance = new TorchGameInstance(definition, NullLoggerFactory.Instance);
        var plugins = instance.GamePlugins;
        var folder = new TorchPluginFolder(torch.Root, definition.DataPath);

        // Torch's own settings, into a Torch.cfg that is not there yet.
        await instance.ConfigSections[0].SaveAsync(new Dictionary<string, string> { ["ChatName"] = "Ignite" });
        Assert.Equal("Ignite", (await instance.ConfigSections[0].ReadAsync()).Values["ChatName"]);

        // Essentials is installed but off and can be managed; the unpacked bridge is on and
        // cannot.
        Assert.Equal([("Essentials", false, true), ("Ignite Bridge", true, false)],
            (await plugins.ListInstalledAsync()).Select(p => (p.Name, p.Enabled, p.Managed)));
        await plugins.SetEnabledAsync(TorchFolder.Essentials.ToString(), true);
        Assert.Equal([TorchFolder.Essentials], folder.Registered());
        Assert.Equal("Ignite", XmlConfig.ValueOf(torch.TorchCfg, "ChatName"));

        File.WriteAllText(torch.TorchCfg, "<TorchConfig><Plugins /></TorchConfig>"); // as Torch saves it
        // Reconcile reports one change, mentioning Essentials, and registers it again; run a
        // second time it has nothing to do.
        Assert.Contains("Essentials", Assert.Single(folder.Reconcile()));
        Assert.Equal([TorchFolder.Essentials], folder.Registered());
        Assert.Empty(folder.Reconcile());

        await plugins.SetEnabledAsync(TorchFolder.Essentials.ToString(), false);
        Assert.Empty(folder.Registered());
        // The bridge cannot be removed; Essentials can, and its zip goes with it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => plugins.RemoveAsync(TorchFolder.Bridge.ToString()));
        await plugins.RemoveAsync(TorchFolder.Essentials.ToString());
        Assert.False(File.Exists(essentials));
        // The Notes zip is still on disk but, lacking a manifest, is not scanned.
        Assert.Equal(["Ignite Bridge"], folder.Scan().Select(p => p.Name));
    }
}
