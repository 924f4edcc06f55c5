using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EvdeZo.BifrostBreakout
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BifrostBreakoutPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "EvdeZo.BifrostBreakout";
        internal const string PluginName = "Bifrost Breakout";
        internal const string PluginVersion = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            // Runs before any Bind: a Bind writes the config file, and the migration then skips.
            PublicIdentityMigration.MigrateConfig(Config, Logger);
            ConfigEntry<bool> debugLogging = Config.Bind("Debug", "DebugLogging", false, "Log extra diagnostics of the Mistlands stalker and creature terrain impacts.");

            MountainStrongholdSystem.Initialize(
                Logger,
                Config.Bind("Mountain Strongholds", "Enabled", true, "Register three Dvergr guard-tower outposts in the Mountain for newly generated locations."),
                Config.Bind("Mountain Strongholds", "QuantityPerVariant", 20, "Placement requests per guard-tower variant (1-500)."),
                Config.Bind("Mountain Strongholds", "MinimumSeparation", 300f, "Minimum distance in metres between any two outposts (128-1000)."));
            MistTornadoSystem.Initialize(this, Logger);
            VillagePopulationSystem.Initialize(Logger);
            MistlandsStalkerSystem.Initialize(this, Logger,
                Config.Bind("Mistlands Stalker", "Enabled", true, "A brief local shadow at the edge of view in the Mistlands."),
                debugLogging);
            // Before patching: the terrain patches' [HarmonyPrepare] read TerrainImpactSystem.Enabled.
            TerrainImpactSystem.Initialize(Logger, debugLogging.Value, Config);

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
            _harmony = null;
            MistlandsStalkerSystem.Shutdown();
            VillagePopulationSystem.Shutdown();
            MistTornadoSystem.Shutdown();
            MountainStrongholdSystem.Shutdown();
        }
    }

    /// <summary>Registrations that extend the location list once the game has set it up.</summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
    internal static class ZoneSystemSetupLocationsBifrostPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance)
        {
            VillagePopulationSystem.Register(__instance);
        }
    }
}
