/*
 * Harmony postfix on ZoneSystem.SpawnLocation that, after the original method has run, passes the
 * zone system, the location, the Vector3 argument, the spawn mode and the GameObject list to
 * TarPitGuardianSystem.SpawnGuardian.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Sollavik.Calmenix
{
    [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
    internal static class BifrostTarPitGuardianPatch
    {
        private static void Postfix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0,
                                     Vector3 __2, ZoneSystem.SpawnMode __4,
                                     List<GameObject> __5)
        {
            TarPitGuardianSystem.SpawnGuardian(__instance, __0, __2, __4, __5);
        }
    }
}
