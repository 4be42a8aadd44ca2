/*
 * Checks plugin start-up against a freshly built world. World.New runs the plugin's start. The
 * first test then reads back the start log, the bound config values and the written config file,
 * the loaded ping prefabs, the registered upgrades and network event, and the exact set of patched
 * game methods. The second test calls the private LoadBundle on the live plugin instance through
 * reflection, so its finally block must restore the bundle file and the console and load again;
 * otherwise later tests in the same process would start without prefabs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using REPOLib.Modules;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void AwakeBindsConfigLoadsPrefabsRegistersAndPatches()
    {
        World.New();
        Assert.Contains("[Info: Ping It!] Ping nanobots initiated, 25m range", World.StartLog);
        Assert.Equal(25f, cfgRange.Value);
        Assert.Equal(3f, cfgTextSize.Value);
        string file = File.ReadAllText(World.ConfigFile);
        Assert.Contains("Range = 25", file);
        Assert.Contains("Ping Key = MiddleMouse", file);
        Assert.Contains("Debug Logging = False", file);
        // Each prefab is named after its dictionary key plus "Ping", so key Valuable must hold
        // ValuablePing.
        foreach (var kv in prefabs) Assert.Equal(kv.Key + "Ping", kv.Value.name);
        Assert.Equal("ScootPing", scootPingPrefab.name);
        Assert.True(Upgrades.PlayerUpgrades.ContainsKey("PingAnywhere"));
        Assert.True(Upgrades.PlayerUpgrades.ContainsKey("PingInfo"));
        Assert.True(NetworkedEvent.ByName.ContainsKey("PingIt_TriggerPing"));
        // The names are sorted so that Harmony's reporting order does not matter; any extra or
        // missing patch fails the comparison.
        Assert.Equal(new[] { "PlayerDeathHead.OnDestroy", "PlayerDeathHead.Start", "ShopManager.GetAllItemsFromStatsManager", "StatsManager.Start" },
            HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).Order());
        }

    [Fact]
    public void MissingBundleIsLoggedAndMissingCartAndCosmeticPrefabsFallBack()
    {
        var s = World.New();
        var plugin = UnityEngine.Object.FindObjectOfType<PingIt.PingIt>();
        var load = typeof(PingIt.PingIt).GetMethod("LoadBundle", BindingFlags.Instance | BindingFlags.NonPublic);
        string bundle = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "pingbundle");
        string original = File.ReadAllText(bundle);
        var console = Console.Out;
        var log = new StringWriter();
        try
        {
            File.Delete(bundle);
            // The error log goes to standard output, so it is captured by swapping Console.Out for
            // the StringWriter.
            Console.SetOut(log);
            load.Invoke(plugin, null);
            Assert.Contains("[Error: Ping It!] bundle missing at " + bundle, log.ToString());
            // as after a first load with no bundle: the game's own discover graphic is used
            prefabs.Clear();
            s.Run("look 0 0.5 6");
            Assert.Contains("highlight on Clock: Valuable Discover Graphic(Clone), 15.0s left", s.Run("ping"));
            // Writing back every line except those starting with CartPing and CosmeticPing leaves
            // a bundle that lacks just those two prefabs.
            File.WriteAllLines(bundle, original.Split('\n').Where(l => !l.StartsWith("CartPing") && !l.StartsWith("CosmeticPing")));
            load.Invoke(plugin, null);
            // Cart borrows the Item prefab and Cosmetic borrows the Valuable prefab, each as the
            // very same object.
            Assert.Same(prefabs[global::PingIt.PingTarget.Item], prefabs[global::PingIt.PingTarget.Cart]);
            Assert.Same(prefabs[global::PingIt.PingTarget.Valuable], prefabs[global::PingIt.PingTarget.Cosmetic]);
        }
        finally
        {
            Console.SetOut(console);
            File.WriteAllText(bundle, original);
            load.Invoke(plugin, null);
        }
    }
}
