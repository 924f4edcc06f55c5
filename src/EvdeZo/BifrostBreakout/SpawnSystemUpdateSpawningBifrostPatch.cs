/*
 * Before each SpawnSystem.UpdateSpawning, a Harmony prefix passes that spawn system to
 * NativeWorldSpawnerSystem.EnsureRegistered.
 */
namespace EvdeZo.BifrostBreakout
{
    [HarmonyLib.HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class SpawnSystemUpdateSpawningBifrostPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(SpawnSystem __instance) => NativeWorldSpawnerSystem.EnsureRegistered(__instance);
    }
}
