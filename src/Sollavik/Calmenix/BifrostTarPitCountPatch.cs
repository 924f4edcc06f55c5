/*
 * Harmony prefix on ZoneSystem.CountNrOfLocation: for locations TarPitGuardianSystem.IsAnomaly
 * flags, it counts location-list entries with the same location name and skips the original
 * method; all other locations run the original.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace Sollavik.Calmenix
{
    [HarmonyPatch(typeof(ZoneSystem), "CountNrOfLocation")]
    internal static class BifrostTarPitCountPatch
    {
        private static bool Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0,
                                    ref int __result)
        {
            if (!TarPitGuardianSystem.IsAnomaly(__0))
            {
                return true; // Let vanilla handle all other locations normally.
            }

            __result = __instance.GetLocationList().Count(value
                => value.m_location.m_name == __0.m_name);
            return false;
        }
    }
}
