using HarmonyLib;
using System;

namespace PingIt;

/// <summary>
/// Sets the purchase cap of our two upgrades before the shop builds its item list:
/// once per player in the level (or once when upgrades are shared), and zero when
/// the upgrade is disabled in the config.
/// </summary>
[HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
internal static class UpgradeCap {
    private static readonly (string id, Func<bool> enabled)[] _ours = {
        ("PingAnywhere", () => PingIt.cfgPingAnywhereUpgrade.Value),
        ("PingInfo", () => PingIt.cfgPingInfoUpgrade.Value)
    };

    [HarmonyPrefix]
    private static void Prefix() {
        if (StatsManager.instance == null) {
            return;
        }
        // With shared upgrades one purchase serves everyone, so the cap is 1; otherwise one per
        // listed player, falling back to 1 when there is no player list.
        int cap = PingIt.HasSharedUpgradesPlus()
            ? 1
            : GameDirector.instance?.PlayerList?.Count ?? 1;
        foreach ((string id, Func<bool> enabled) in _ours) {
            // Skip ids the stats manager does not know, so a missing upgrade leaves the shop
            // untouched.
            if (!StatsManager.instance.itemDictionary.TryGetValue(id, out Item item) || item == null) {
                continue;
            }
            item.maxPurchase = true;
            // A cap of zero keeps a disabled upgrade out of the shop while the item itself stays
            // registered.
            item.maxPurchaseAmount = enabled() ? cap : 0;
        }
    }
}

/// <summary>
/// Gives both upgrades a display name in the stats manager's upgrade info once it has started.
/// </summary>
[HarmonyPatch(typeof(StatsManager), "Start")]
internal static class NameFix {
    [HarmonyPostfix]
    private static void Postfix(StatsManager __instance) {
        Add(__instance, "playerUpgradePingAnywhere", "Ping Anywhere");
        Add(__instance, "playerUpgradePingInfo", "Ping Info");
    }

    private static void Add(StatsManager sm, string key, string name) {
        // Existing entries are kept, so a name already registered is never overwritten.
        if (sm.upgradesInfo.ContainsKey(key)) return;
        sm.upgradesInfo[key] = new StatsManager.UpgradeInfo { displayName = name };
    }
}
