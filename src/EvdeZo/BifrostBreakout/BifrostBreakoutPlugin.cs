/*
 * Starts the plug-in and connects its gameplay systems to the game. Awake runs the config
 * migration first, binds the shared entries, and initializes each system in a fixed order. Only
 * after that does it apply the Harmony patches, so any patched game method that fires already
 * finds its systems initialized. The patch classes below are thin hooks: each forwards one game
 * event (location setup, character or piece start, death, default loadout) to the systems that
 * handle it. OnDestroy removes the patches first, then calls Shutdown on the systems in the
 * reverse of their start order, TerrainImpactSystem aside.
 */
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

        /// <summary>
        /// Kept so OnDestroy can unpatch under the same id that PatchAll used.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Runs before any Bind: a Bind writes the config file, and the migration then skips.
            PublicIdentityMigration.MigrateConfig(Config, Logger);
            // One entry is shared by several systems. The spawner, warband and stalker systems
            // receive the entry itself, while TerrainImpactSystem receives only the bool read here
            // during Awake.
            ConfigEntry<bool> debugLogging = Config.Bind("Debug", "DebugLogging", false, "Log extra diagnostics of the native spawner, warbands, Mistlands stalker and creature terrain impacts.");

            // The ranges in these descriptions are text only. No AcceptableValueRange is attached,
            // so the config file does not clamp these values.
            MountainStrongholdSystem.Initialize(
                Logger,
                Config.Bind("Mountain Strongholds", "Enabled", true, "Register three Dvergr guard-tower outposts in the Mountain for newly generated locations."),
                Config.Bind("Mountain Strongholds", "QuantityPerVariant", 20, "Placement requests per guard-tower variant (1-500)."),
                Config.Bind("Mountain Strongholds", "MinimumSeparation", 300f, "Minimum distance in metres between any two outposts (128-1000)."));
            MistTornadoSystem.Initialize(this, Logger);
            NativeWorldSpawnerSystem.Initialize(Logger, debugLogging);
            WarbandSystem.Initialize(
                Logger,
                Config.Bind("Warbands", "Enabled", true, "Qualifying leaders from the Bifrost spawner arrive with an escort."),
                Config.Bind("Warbands", "FollowersPerLeader", 2, "Followers of a generic warband before the leader's stars add more (1-12)."),
                Config.Bind("Warbands", "SpawnRadiusMin", 3f, "Minimum follower distance from the leader in metres (1-30)."),
                Config.Bind("Warbands", "SpawnRadiusMax", 8f, "Maximum follower distance from the leader in metres (2-50)."),
                debugLogging);
            VillagePopulationSystem.Initialize(Logger);
            MistlandsStalkerSystem.Initialize(this, Logger,
                Config.Bind("Mistlands Stalker", "Enabled", true, "A brief local shadow at the edge of view in the Mistlands."),
                debugLogging);
            // These systems take the whole ConfigFile and bind their own entries. That still
            // happens after the migration, as the comment above requires.
            WhiteWhaleSystem.Initialize(this, Logger, Config);
            ShorelineBonemawSystem.Initialize(this, Logger, Config);
            AmbientEncounterSystem.Initialize(this, Logger, Config);
            InfestedGreydwarfNestSystem.Initialize(this, Logger, Config);
            TarPitAnomalySystem.Initialize(Logger, Config);
            TarPitGuardianSystem.Initialize(Logger);
            SurfaceSeekerNestSystem.Initialize(Logger);
            SkyLeviathanPrototypeSystem.Initialize(this, Logger);
            SkygraveSystem.Initialize(this, Logger);
            DraugrVillageRitualSystem.Initialize(this, Logger);
            FortressSortieSystem.Initialize(this, Logger);
            // Before patching: the terrain patches' [HarmonyPrepare] read TerrainImpactSystem.Enabled.
            TerrainImpactSystem.Initialize(Logger, debugLogging.Value, Config);

            // The Harmony id is the plug-in GUID, so the patches applied here can be removed by
            // that same id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
            _harmony = null;
            // Shutdown runs in the reverse of the initialization order in Awake.
            FortressSortieSystem.Shutdown();
            DraugrVillageRitualSystem.Shutdown();
            SkygraveSystem.Shutdown();
            SkyLeviathanPrototypeSystem.Shutdown();
            SurfaceSeekerNestSystem.Shutdown();
            TarPitGuardianSystem.Shutdown();
            TarPitAnomalySystem.Shutdown();
            InfestedGreydwarfNestSystem.Shutdown();
            AmbientEncounterSystem.Shutdown();
            ShorelineBonemawSystem.Shutdown();
            WhiteWhaleSystem.Shutdown();
            MistlandsStalkerSystem.Shutdown();
            VillagePopulationSystem.Shutdown();
            WarbandSystem.Shutdown();
            NativeWorldSpawnerSystem.Shutdown();
            MistTornadoSystem.Shutdown();
            MountainStrongholdSystem.Shutdown();
        }
    }

    /// <summary>Registrations that extend the location list once the game has set it up.</summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
    internal static class ZoneSystemSetupLocationsBifrostPatch
    {
        /// <summary>
        /// As a postfix, this runs after the game has built its own location list, so each
        /// registration adds to that list.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance)
        {
            VillagePopulationSystem.Register(__instance);
            TarPitAnomalySystem.RegisterTarPitAnomalies(__instance);
            SurfaceSeekerNestSystem.RegisterLocation(__instance);
            SkygraveSystem.RegisterLocation(__instance);
        }
    }

    /// <summary>Per-creature set-up once a character has started, after the spawner tagged it.</summary>
    [HarmonyPatch(typeof(Character), "Start")]
    internal static class CharacterStartBifrostPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // The spawner finalizes its tag on the character before the warband check runs,
            // because warband leaders come from that spawner.
            NativeWorldSpawnerSystem.TryFinalizeSpawn(__instance);
            WarbandSystem.TryProcessLeader(__instance);
            WhiteWhaleSystem.TryInitializeCharacter(__instance);
            ShorelineBonemawSystem.TryInitializeCharacter(__instance);
            FortressSortieSystem.TryInitializeCharacter(__instance);
        }
    }

    /// <summary>Fortress gates are recognised as their pieces start.</summary>
    [HarmonyPatch(typeof(WearNTear), "Start")]
    internal static class WearNTearStartBifrostPatch
    {
        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance)
        {
            FortressSortieSystem.ObserveWearNTear(__instance);
        }
    }

    /// <summary>Death bookkeeping; a prefix, so a defeat key can be cleared before the game sets it.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathBifrostPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            WhiteWhaleSystem.OnCharacterDeath(__instance);
            DraugrVillageRitualSystem.OnCharacterDeath(__instance);
            FortressSortieSystem.OnCharacterDeath(__instance);
        }
    }

    /// <summary>A reloaded warband follower takes its forced weapon before its default items are given.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems))]
    internal static class HumanoidGiveDefaultItemsWarbandPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance)
        {
            WarbandSystem.PrepareFollowerLoadout(__instance);
        }
    }
}
