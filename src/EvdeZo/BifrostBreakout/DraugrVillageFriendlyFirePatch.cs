/*
 * Harmony patches that hook Valheim methods into the village ritual and fortress sortie systems.
 * Every object created by ZNetScene.CreateObject goes to the ritual setup, and its PrivateArea, if
 * any, goes to the sortie ward setup. The damage prefixes cancel WearNTear and Destructible damage
 * RPCs whenever the ritual system says to ignore that hit. WearNTear.Destroy notifies both systems
 * before the piece is removed.
 */
using HarmonyLib;

namespace EvdeZo.BifrostBreakout {

[HarmonyPatch(typeof(ZNetScene), "CreateObject")]
internal static class DraugrVillageRitualCreateObjectPatch {
    [HarmonyPostfix]
    static void Postfix(UnityEngine.GameObject __result) { DraugrVillageRitualSystem.ConfigureLoadedObject(__result); FortressSortieSystem.ConfigureWardInstance(__result != null ? __result.GetComponent<PrivateArea>() : null); }
}

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
internal static class DraugrVillageSpawnerFriendlyFirePatch {
    [HarmonyPrefix]
    static bool Prefix(Destructible __instance, HitData hit) {
        // Returning false from a Harmony prefix skips the original RPC_Damage, so an ignored hit
        // does no damage at all.
        return !DraugrVillageRitualSystem.IgnoreUndeadSpawnerDamage(__instance, hit);
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class DraugrVillageWardFriendlyFirePatch {
    [HarmonyPrefix]
    static bool Prefix(WearNTear __instance, HitData hit) {
        return !DraugrVillageRitualSystem.IgnoreUndeadWardDamage(__instance, hit);
    }
}

[HarmonyPatch(typeof(WearNTear), "Destroy")]
internal static class DraugrVillageWardDestroyedPatch {
    [HarmonyPrefix]
    static void Prefix(WearNTear __instance) {
        // As a prefix, this runs while the piece is still intact, so each handler can still read
        // its state.
        DraugrVillageRitualSystem.OnWearNTearDestroyed(__instance);
        FortressSortieSystem.ForgetGate(__instance);
        FortressSortieSystem.OnWearNTearDestroyed(__instance);
    }
}
}
