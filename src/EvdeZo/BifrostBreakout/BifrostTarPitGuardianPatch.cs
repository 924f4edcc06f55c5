/*
 * After the game spawns any zone location, passes the spawning ZoneSystem, the location, its
 * position, rotation, spawn mode and spawned-object list on to TarPitGuardianSystem.SpawnGuardian.
 */
using HarmonyLib;

namespace EvdeZo.BifrostBreakout {
    [HarmonyPatch(typeof(ZoneSystem),"SpawnLocation")]
    internal static class BifrostTarPitGuardianPatch {
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance,ZoneSystem.ZoneLocation __0,UnityEngine.Vector3 __2,UnityEngine.Quaternion __3,ZoneSystem.SpawnMode __4,System.Collections.Generic.List<UnityEngine.GameObject> __5){
            TarPitGuardianSystem.SpawnGuardian(__instance,__0,__2,__3,__4,__5);
        }
    }
}
