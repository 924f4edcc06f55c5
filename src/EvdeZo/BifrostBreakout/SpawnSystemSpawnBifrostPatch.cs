/*
 * Harmony patch on SpawnSystem.Spawn. The prefix moves spawn points for ocean-growth spawn data to
 * just above the water surface. The transpiler inserts a call to
 * NativeWorldSpawnerSystem.TagSpawned right after the method's first store into local 0, passing
 * argument 1 and that local.
 */
namespace EvdeZo.BifrostBreakout
{
    [HarmonyLib.HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class SpawnSystemSpawnBifrostPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(SpawnSystem.SpawnData __0, ref UnityEngine.Vector3 __1)
        {
            // The position is passed by ref, so the new height changes where Spawn places the
            // object; for example, a water level of 30 gives y 30.5.
            if (NativeWorldSpawnerSystem.IsOceanGrowth(__0) && ZoneSystem.instance != null)
                __1.y = ZoneSystem.instance.m_waterLevel + 0.5f;
        }

        [HarmonyLib.HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            // The first Stloc_0 is taken to be where the instantiated object is stored. If none is
            // found, it throws instead of inserting the call at an unverified place.
            HarmonyLib.CodeMatcher match = new HarmonyLib.CodeMatcher(instructions)
                .MatchStartForward(new HarmonyLib.CodeMatch(System.Reflection.Emit.OpCodes.Stloc_0));

            if (!match.IsValid)
                throw new System.InvalidOperationException("Bifrost could not locate the instantiated-object local in SpawnSystem.Spawn. The native world-spawn marker patch needs updating for this Valheim build.");

            return match.Advance(1)
                .InsertAndAdvance(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1))
                .InsertAndAdvance(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_0))
                .InsertAndAdvance(HarmonyLib.CodeInstruction.Call(typeof(NativeWorldSpawnerSystem), nameof(NativeWorldSpawnerSystem.TagSpawned)))
                .InstructionEnumeration();
        }
    }
}
