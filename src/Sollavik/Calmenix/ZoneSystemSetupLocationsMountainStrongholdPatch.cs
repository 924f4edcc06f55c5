/*
 * Runs after ZoneSystem.SetupLocations, so MountainStrongholdSystem.RegisterMountainOutposts gets
 * the zone system only once that method's own location setup has finished.
 */
using HarmonyLib;
using EvdeZo.BifrostBreakout;
using UnityEngine;

namespace Sollavik.Calmenix
{
    [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
    internal static class ZoneSystemSetupLocationsMountainStrongholdPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance)
        {
            MountainStrongholdSystem.RegisterMountainOutposts(__instance);
        }
    }
}
