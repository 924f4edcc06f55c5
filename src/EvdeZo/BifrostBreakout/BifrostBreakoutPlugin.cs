using BepInEx;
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

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
            _harmony = null;
        }
    }
}
