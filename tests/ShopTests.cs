/*
 * Covers the two player upgrades in the shop and how the master client shares the upgrade toggles.
 * The "shop" command lists shop items with their purchase caps and also shows the room and player
 * properties the master writes. A cap is 2 in this world, drops to 1 without a player list or when
 * the plugin entry added in the third test is present, and drops to 0 when the upgrade is off. A
 * client reads both toggles from room properties when the master reports the plugin, and treats
 * both upgrades as owned when it does not.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class ShopTests
{
    [Fact]
    public void ShopListsBothCappedPerPlayerAndLeavesOutPingInfoWhenOff()
    {
        var s = World.New();
        string shop = s.Run("shop");
        Assert.Contains("shop item PingAnywhere, cap 2", shop);
        Assert.Contains("shop item PingInfo, cap 2", shop);
        bool was = cfgPingInfoUpgrade.Value;
        try
        {
            cfgPingInfoUpgrade.Value = false;
            shop = s.Run("shop");
            Assert.Contains("shop item PingAnywhere, cap 2", shop);
            Assert.DoesNotContain("shop item PingInfo", shop);
            // Turning the upgrade off hides it by setting its maximum purchase to 0, while it
            // stays in the item dictionary.
            Assert.Equal(0, Upgrades.PlayerUpgrades["PingInfo"].Item.maxPurchaseAmount);
            Assert.True(StatsManager.instance.itemDictionary.ContainsKey("PingInfo"));
            // Off means free: labels show without buying.
            s.Run("look 0 0.5 6");
            s.Run("ping");
            // The clock's value label, $1,200, shows without PingInfo having been bought.
            Assert.Contains("label \"$1,200\"", s.Run("wait 0.1"));
        }
        finally
        {
            cfgPingInfoUpgrade.Value = was;
        }
    }

    [Fact]
    public void MasterPushesTogglesAndFlagAgainOnlyOnChange()
    {
        var s = World.New();
        string shop = s.Run("shop");
        Assert.Contains("room property pingit_pa_upgrade = True", shop);
        Assert.Contains("room property pingit_pi_upgrade = True", shop);
        // The master writes both toggles as room properties and a PingIt player property.
        Assert.Contains("player property PingIt = 1.3.0", shop);
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        // After the properties are cleared, nothing is pushed again while the toggles stay
        // unchanged.
        props.Clear();
        s.Run("wait 0.1");
        Assert.Empty(props);
        bool was = cfgPingInfoUpgrade.Value;
        try
        {
            // Changing one toggle pushes both values again, the unchanged one included.
            cfgPingInfoUpgrade.Value = false;
            s.Run("wait 0.05");
            Assert.Equal(true, props["pingit_pa_upgrade"]);
            Assert.Equal(false, props["pingit_pi_upgrade"]);
        }
        finally
        {
            cfgPingInfoUpgrade.Value = was;
        }
    }

    [Fact]
    public void CapIsOneWithoutListOrWhenSharedAndZeroWhenOff()
    {
        var s = World.New();
        var director = GameDirector.instance;
        var list = director.PlayerList;
        var flags = BindingFlags.NonPublic | BindingFlags.Static;
        // The plugin caches whether the other plugin is present; resetting the checked flag makes
        // it look again.
        FieldInfo seen = typeof(PingIt.PingIt).GetField("_sharedUpgradesMODchecked", flags);
        FieldInfo shared = typeof(PingIt.PingIt).GetField("_sharedUpgradesMOD", flags);
        object seenWas = seen.GetValue(null), sharedWas = shared.GetValue(null);
        bool paWas = cfgPingAnywhereUpgrade.Value;
        try
        {
            // With no player list the cap is 1.
            director.PlayerList = null;
            Assert.Contains("PingInfo, cap 1", s.Run("shop"));
            // With no game director at all the cap is also 1, and the shop still lists.
            GameDirector.instance = null;
            Assert.Contains("PingInfo, cap 1", s.Run("shop"));
            GameDirector.instance = director;
            director.PlayerList = list;
            // A plugin registered under this id makes both caps 1.
            Chainloader.PluginInfos["Vippy.SharedUpgradesPlus"] = new PluginInfo();
            seen.SetValue(null, false);
            string shop = s.Run("shop");
            Assert.Contains("PingAnywhere, cap 1", shop);
            Assert.Contains("PingInfo, cap 1", shop);
            cfgPingAnywhereUpgrade.Value = false;
            // Turning the upgrade off drops it from the shop list entirely.
            Assert.DoesNotContain("PingAnywhere", s.Run("shop"));
        }
        finally
        {
            GameDirector.instance = director;
            director.PlayerList = list;
            Chainloader.PluginInfos.Remove("Vippy.SharedUpgradesPlus");
            seen.SetValue(null, seenWas);
            shared.SetValue(null, sharedWas);
            cfgPingAnywhereUpgrade.Value = paWas;
        }
    }

    [Fact]
    public void UnknownIdLeavesShopUntouched()
    {
        var s = World.New();
        var gun = new Item { name = "Gun" };
        StatsManager.instance.itemDictionary.Remove("PingInfo");
        StatsManager.instance.itemDictionary["Gun"] = gun;
        string shop = s.Run("shop");
        Assert.Contains("shop item PingAnywhere, cap 2", shop);
        Assert.Contains("shop item Gun", shop);
        Assert.DoesNotContain("PingInfo", shop);
        // With PingInfo missing from the dictionary the shop lists only what is there, and the
        // unrelated Gun keeps maxPurchase false.
        Assert.False(gun.maxPurchase);
    }

    [Fact]
    public void NamesAreAddedButAnExistingNameIsKept()
    {
        World.New();
        var level = StatsManager.instance;
        Assert.Equal("Ping Anywhere", level.upgradesInfo["playerUpgradePingAnywhere"].displayName);
        var go = new GameObject("Stats");
        try
        {
            var sm = go.AddComponent<StatsManager>();
            sm.upgradesInfo["playerUpgradePingAnywhere"] = new StatsManager.UpgradeInfo { displayName = "Mine" };
            // One frame runs the new manager's Start, which is where the names are added.
            Host.RunFrame(Session.Frame);
            // An existing entry keeps its own name; only the missing one is filled in.
            Assert.Equal("Mine", sm.upgradesInfo["playerUpgradePingAnywhere"].displayName);
            Assert.Equal("Ping Info", sm.upgradesInfo["playerUpgradePingInfo"].displayName);
        }
        finally
        {
            Object.Destroy(go);
            StatsManager.instance = level;
        }
    }

    [Fact]
    public void ClientTakesTheRoomsTogglesOverItsConfig()
    {
        var s = World.New();
        var room = PhotonNetwork.CurrentRoom;
        bool was = cfgPingInfoUpgrade.Value;
        try
        {
            // The teammate becomes master and reports the plugin through its player property.
            room.MasterClientId = 2;
            Level.Mate.CustomProperties["PingIt"] = "1.3.0";
            room.CustomProperties["pingit_pa_upgrade"] = false;
            room.CustomProperties["pingit_pi_upgrade"] = true;
            // Local config says PingInfo is off, which would make it free, but the room's true
            // wins.
            cfgPingInfoUpgrade.Value = false;
            s.Run("look 0 0 3");
            // Ping Anywhere is free by the room, Ping Info must be bought by the room.
            Assert.Contains("LocationPing", s.Run("ping"));
            Assert.DoesNotContain("label", s.Run("wait 0.1"));
        }
        finally
        {
            cfgPingInfoUpgrade.Value = was;
            Level.Mate.CustomProperties.Remove("PingIt");
            room.MasterClientId = 1;
        }
    }

    [Fact]
    public void MasterWithoutThePlugInMakesBothUpgradesOwned()
    {
        var s = World.New();
        // This master has no plugin property, so both upgrades count as owned: the spot is sent
        // and a label shows without buying anything.
        PhotonNetwork.CurrentRoom.MasterClientId = 2;
        try
        {
            s.Run("look 0 0 3");
            Assert.Contains("LocationPing", s.Run("ping"));
            Assert.Contains("label \"", s.Run("wait 0.1"));
        }
        finally
        {
            PhotonNetwork.CurrentRoom.MasterClientId = 1;
        }
    }
}
