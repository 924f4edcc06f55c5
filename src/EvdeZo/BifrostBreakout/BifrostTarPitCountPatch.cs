/*
 * Replaces the game's location count for Bifrost tar-pit locations with the number of placed
 * entries whose location name matches. All other locations go to the original method.
 */
using System.Linq;
using HarmonyLib;

namespace EvdeZo.BifrostBreakout {
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CountNrOfLocation))]
    internal static class BifrostTarPitCountPatch {
        [HarmonyPrefix]
        private static bool Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0, ref int __result) {
            if (!TarPitGuardianSystem.IsBifrostTarLocation(__0)) return true;
            __result = __instance.GetLocationList().Count(value => value.m_location.m_name == __0.m_name);
            return false;
        }
    }
}
