using System.IO;
using System.Linq;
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
        foreach (var kv in prefabs) Assert.Equal(kv.Key + "Ping", kv.Value.name);
        Assert.Equal("ScootPing", scootPingPrefab.name);
        Assert.True(Upgrades.PlayerUpgrades.ContainsKey("PingAnywhere"));
        Assert.True(Upgrades.PlayerUpgrades.ContainsKey("PingInfo"));
        Assert.True(NetworkedEvent.ByName.ContainsKey("PingIt_TriggerPing"));
        Assert.Equal(new[] { "PlayerDeathHead.OnDestroy", "PlayerDeathHead.Start", "ShopManager.GetAllItemsFromStatsManager", "StatsManager.Start" },
            HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).Order());
    }
}
