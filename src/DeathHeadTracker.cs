/*
 * Keeps PingIt._deathHeads in step with live PlayerDeathHead objects: Harmony postfixes add each
 * head after Start and remove it after OnDestroy.
 */
using HarmonyLib;

namespace PingIt;

/// <summary>
/// Tracks live player death heads.
/// </summary>
[HarmonyPatch(typeof(PlayerDeathHead))]
internal static class DeathHeadTracker {
    [HarmonyPatch("Start")]
    [HarmonyPostfix]
    private static void OnStart(PlayerDeathHead __instance) {
        PingIt._deathHeads.Add(__instance);
    }

    [HarmonyPatch("OnDestroy")]
    [HarmonyPostfix]
    private static void OnDestroy(PlayerDeathHead __instance) {
        PingIt._deathHeads.Remove(__instance);
    }
}
