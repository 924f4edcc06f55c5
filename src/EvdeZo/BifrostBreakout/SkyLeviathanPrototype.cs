/*
 * Harmony patches feed game events into SkyLeviathanPrototypeSystem: world startup, every
 * networked object the scene creates, and each location spawn that succeeds. Three prefixes on
 * Leviathan return false for marked instances, which makes Harmony skip the game's own
 * FixedUpdate, OnHit and Leave for them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Awake))]
internal static class SkyLeviathanWorldLifecyclePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        SkyLeviathanPrototypeSystem.OnZoneSystemAwake();
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class SkyLeviathanCreateObjectPatch
{
    [HarmonyPostfix]
    private static void Postfix(GameObject __result)
    {
        // Legacy egg removal runs first, so ConfigureLoadedObject only sees the object after any
        // cleanup.
        SkyLeviathanInfestation.RemoveLegacyEggIfPresent(__result, null);
        SkyLeviathanPrototypeSystem.ConfigureLoadedObject(__result);
    }
}

[HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
internal static class SkyLeviathanLocationProxySpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(LocationProxy __instance, bool __result)
    {
        // __result holds the original SpawnLocation return value, so proxies whose spawn failed
        // are left unconfigured.
        if (__result)
        {
            SkyLeviathanPrototypeSystem.ConfigureLocationProxy(__instance);
        }
    }
}

[HarmonyPatch(typeof(Leviathan), nameof(Leviathan.FixedUpdate))]
internal static class SkyLeviathanFixedUpdatePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Leviathan __instance)
    {
        // Returning false skips the original FixedUpdate for marked Leviathans, while unmarked
        // ones get true and run normally.
        return !SkyLeviathanPrototypeSystem.IsMarkedLeviathan(__instance);
    }
}

[HarmonyPatch(typeof(Leviathan), nameof(Leviathan.OnHit))]
internal static class SkyLeviathanOnHitPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Leviathan __instance)
    {
        return !SkyLeviathanPrototypeSystem.IsMarkedLeviathan(__instance);
    }
}

[HarmonyPatch(typeof(Leviathan), nameof(Leviathan.Leave))]
internal static class SkyLeviathanLeavePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Leviathan __instance)
    {
        return !SkyLeviathanPrototypeSystem.IsMarkedLeviathan(__instance);
    }
}
