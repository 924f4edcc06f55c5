/*
 * Adds a fixed table of extra creature entries to the game's own world spawner and tags what they
 * spawn so a level is rolled once. A Harmony prefix on SpawnSystem.UpdateSpawning calls
 * EnsureRegistered, which builds one SpawnData per definition and attaches them as a
 * SpawnSystemList recorded on a marker component. A transpiler on SpawnSystem.Spawn calls
 * TagSpawned on each new object, writing the template ID and a flag into its ZDO when the
 * SpawnData is one of these entries. TryFinalizeSpawn later reads those keys, rolls a level and
 * sets a second flag so the roll happens only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Sollavik.Calmenix;

internal static class NativeWorldSpawnerSystem
{
    /// <summary>
    /// ZDO key holding the definition's TemplateId; TryFinalizeSpawn reads it back to find the
    /// definition again.
    /// </summary>
    internal const string SpawnTemplateIdKey = "spawn_template_id";
    /// <summary>
    /// ZDO flag set by TagSpawned; TryFinalizeSpawn ignores any character without it.
    /// </summary>
    private const string NativeSpawnMarkerKey = "Sollavik.Calmenix.NativeWorldSpawn";
    /// <summary>
    /// ZDO flag set after the level roll, so a later TryFinalizeSpawn on the same ZDO does not roll
    /// again.
    /// </summary>
    private const string NativeLevelMarkerKey = "Sollavik.Calmenix.NativeWorldSpawnLevelApplied";

    /// <summary>
    /// Biome masks are bitwise unions, so one SpawnData can cover several biomes; the later masks
    /// build on this one, e.g. AllLand is this set plus Plains and Mistlands.
    /// </summary>
    private static readonly Heightmap.Biome CommonLand = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.AshLands;
    private static readonly Heightmap.Biome WolfLand = CommonLand | Heightmap.Biome.Plains;
    private static readonly Heightmap.Biome MistlandsLand = CommonLand | Heightmap.Biome.Mistlands;
    private static readonly Heightmap.Biome WraithLand = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands;
    private static readonly Heightmap.Biome AllLand = WolfLand | Heightmap.Biome.Mistlands;
    private static readonly Heightmap.Biome MountainPlains = Heightmap.Biome.Mountain | Heightmap.Biome.Plains;
    private static readonly Heightmap.Biome LandHatchling = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands;
    private static readonly Heightmap.Biome LandVolture = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

    /// <summary>
    /// Arguments are positional and map to Define's parameters in order; a trailing string sets
    /// RequiredGlobalKey and a trailing false (or day: false) makes the entry spawn at night only,
    /// since SpawnAtNight is always true.
    /// </summary>
    private static readonly NativeSpawnDefinition[] Definitions =
    {
        Define(9000, "CalmeNix_Common_Greydwarf", "BIFROST BREAKOUT Common - Greydwarf", "Greydwarf", CommonLand, 18f, 180f, 2, 10f, 1, 2, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f),
        Define(9001, "CalmeNix_Common_Skeleton", "BIFROST BREAKOUT Common - Skeleton", "Skeleton", CommonLand, 15f, 240f, 2, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: false),
        Define(9002, "CalmeNix_Common_Draugr", "BIFROST BREAKOUT Common - Draugr", "Draugr", CommonLand, 12f, 300f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f),
        Define(9003, "CalmeNix_Common_Blob", "BIFROST BREAKOUT Common - Blob", "Blob", CommonLand, 10f, 360f, 1, 20f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f),
        Define(9004, "CalmeNix_Common_Surtling", "BIFROST BREAKOUT Common - Surtling", "Surtling", CommonLand, 0.8f, 420f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f),
        Define(9005, "CalmeNix_Common_Wolf", "BIFROST BREAKOUT Common - Wolf", "Wolf", WolfLand, 10f, 300f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 1, 2, 25f),
        Define(9006, "CalmeNix_Common_CharredTwitcher", "BIFROST BREAKOUT Common - Charred Twitcher", "Charred_Twitcher", CommonLand, 0.6f, 480f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),

        Define(9010, "CalmeNix_Dangerous_Bjorn", "BIFROST BREAKOUT Dangerous - Bear", "Bjorn", CommonLand, 5f, 600f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f),
        Define(9011, "CalmeNix_Dangerous_Troll", "BIFROST BREAKOUT Dangerous - Troll", "Troll", MistlandsLand, 4f, 720f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f),
        Define(9012, "CalmeNix_Dangerous_Abomination", "BIFROST BREAKOUT Dangerous - Abomination", "Abomination", MistlandsLand, 3f, 900f, 1, 30f, 1, 1, 3f, 0f, 1f, 1000f, 0f, 35f, 1, 2, 50f),
        Define(9013, "CalmeNix_Dangerous_Fuling", "BIFROST BREAKOUT Dangerous - Fuling", "Goblin", CommonLand, 5f, 600f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9014, "CalmeNix_Dangerous_Lox", "BIFROST BREAKOUT Dangerous - Lox", "Lox", MistlandsLand, 3f, 900f, 3, 100f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9015, "CalmeNix_Dangerous_Deathsquito", "BIFROST BREAKOUT Dangerous - Deathsquito", "Deathsquito", CommonLand, 4f, 600f, 1, 30f, 1, 1, 3f, 1f, 1f, 1000f, 0f, 99f, 1, 1, 0f, "defeated_bonemass"),
        Define(9016, "CalmeNix_Dangerous_Wraith", "BIFROST BREAKOUT Dangerous - Wraith", "Wraith", WraithLand, 4f, 720f, 1, 20f, 1, 1, 3f, 50f, 1f, 1000f, 0f, 35f, 1, 2, 50f, "defeated_bonemass", false),
        Define(9017, "CalmeNix_Dangerous_StoneGolem", "BIFROST BREAKOUT Dangerous - Stone Golem", "StoneGolem", MistlandsLand, 2f, 900f, 1, 10f, 1, 1, 4f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9018, "CalmeNix_Dangerous_Seeker", "BIFROST BREAKOUT Dangerous - Seeker", "Seeker", MistlandsLand, 4f, 720f, 1, 30f, 1, 1, 6f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9019, "CalmeNix_Dangerous_Asksvin", "BIFROST BREAKOUT Dangerous - Asksvin", "Asksvin", MistlandsLand, 0.3f, 900f, 1, 25f, 1, 1, 10f, 0.5f, 1f, 1000f, 0f, 45f, 1, 1, 0f),
        Define(9020, "CalmeNix_Dangerous_CharredMelee", "BIFROST BREAKOUT Dangerous - Charred Warrior", "Charred_Melee", CommonLand, 0.3f, 900f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),

        Define(9030, "CalmeNix_Apex_Unbjorn", "BIFROST BREAKOUT Apex - Vile", "Unbjorn", CommonLand, 2f, 1200f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: false),
        Define(9031, "CalmeNix_Apex_SeekerBrute", "BIFROST BREAKOUT Apex - Seeker Soldier", "SeekerBrute", MistlandsLand, 2f, 1200f, 1, 40f, 1, 1, 12f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9032, "CalmeNix_Apex_Gjall", "BIFROST BREAKOUT Apex - Gjall", "Gjall", AllLand, 2f, 1200f, 1, 50f, 1, 1, 3f, 6f, 1f, 1000f, 0f, 90f, 1, 1, 0f, "defeated_bonemass"),
        Define(9034, "CalmeNix_Apex_Morgen", "BIFROST BREAKOUT Apex - Morgen", "Morgen_NonSleeping", MistlandsLand, 0.2f, 1200f, 1, 15f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9040, "CalmeNix_Mountain_DvergrPatrol", "BIFROST BREAKOUT Mountain Stronghold - Dvergr Patrol", "Dverger", Heightmap.Biome.Mountain, 30f, 300f, 2, 35f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, "defeated_bonemass"),
        Define(9041, "CalmeNix_Mountain_WolfAlpha", "BIFROST BREAKOUT Mountain Warband - Wolf Alpha", "Wolf", MountainPlains, 12f, 600f, 6, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 2, 2, 0f),
        Define(9042, "CalmeNix_Mountain_FenringHunt", "BIFROST BREAKOUT Mountain Warband - Fenring Hunting Party", "Fenring", MountainPlains, 8f, 900f, 2, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f),
        Define(9043, "CalmeNix_Apex_GhostSquad", "BIFROST BREAKOUT Apex - Ghost Archer Squad", "Ghost", CommonLand, 2f, 1200f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 3, 3, 0f),
        Define(9044, "CalmeNix_Apex_GoblinBruteWarband", "BIFROST BREAKOUT Apex - Fuling Berserker Warband", "GoblinBrute", WolfLand, 2f, 1200f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9045, "CalmeNix_Ocean_Deathsquito", "BIFROST BREAKOUT Ocean - Deathsquito", "Deathsquito", Heightmap.Biome.Ocean, 8f, 600f, 1, 30f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, "defeated_bonemass"),
        Define(9046, "CalmeNix_Ocean_Wraith", "BIFROST BREAKOUT Ocean - Wraith", "Wraith", Heightmap.Biome.Ocean, 8f, 720f, 1, 20f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, "defeated_bonemass", false),
        Define(9047, "CalmeNix_Ocean_Hatchling", "BIFROST BREAKOUT Ocean - Drake", "Hatchling", Heightmap.Biome.Ocean, 8f, 720f, 1, 10f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, "defeated_bonemass"),
        Define(9048, "CalmeNix_Ocean_Gjall", "BIFROST BREAKOUT Ocean - Gjall", "Gjall", Heightmap.Biome.Ocean, 4f, 1200f, 1, 50f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, "defeated_bonemass"),
        Define(9049, "CalmeNix_Ocean_Volture", "BIFROST BREAKOUT Ocean - Volture", "Volture", Heightmap.Biome.Ocean, 0.8f, 900f, 1, 10f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, "defeated_bonemass"),
        Define(9050, "CalmeNix_Plains_FulingReinforcements", "BIFROST BREAKOUT Plains - Fuling Reinforcements", "Goblin", Heightmap.Biome.Plains, 10f, 600f, 2, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f),
        Define(9051, "CalmeNix_Land_Hatchling", "BIFROST BREAKOUT Land Flyer - Drake", "Hatchling", LandHatchling, 4f, 720f, 1, 10f, 1, 1, 3f, 10f, 1f, 1000f, 0f, 99f, 1, 2, 25f, "defeated_bonemass"),
        Define(9052, "CalmeNix_Land_Volture", "BIFROST BREAKOUT Land Flyer - Volture", "Volture", LandVolture, 0.4f, 900f, 1, 10f, 1, 1, 3f, 5f, 1f, 1000f, 0f, 99f, 1, 1, 0f, "defeated_bonemass")
    };

    /// <summary>
    /// Maps each SpawnData built by BuildSpawnData back to its definition so TagSpawned can tell
    /// these entries apart from the game's own.
    /// </summary>
    private static readonly Dictionary<SpawnSystem.SpawnData, NativeSpawnDefinition> DefinitionsBySpawnData = new();
    /// <summary>
    /// Keyed by TemplateId with ordinal comparison; filled by Initialize and read by
    /// TryFinalizeSpawn.
    /// </summary>
    private static readonly Dictionary<string, NativeSpawnDefinition> DefinitionsByTemplate = new(StringComparer.Ordinal);
    private static ManualLogSource _log;

    /// <summary>
    /// Must run before TryFinalizeSpawn, or the template lookup is empty and no level is rolled.
    /// </summary>
    internal static void Initialize(ManualLogSource log)
    {
        _log = log;
        DefinitionsByTemplate.Clear();
        // Dictionary.Add throws on a repeated key, so every TemplateId in Definitions must be
        // unique; the Clear above lets a second Initialize call rebuild without throwing.
        foreach (var definition in Definitions) DefinitionsByTemplate.Add(definition.TemplateId, definition);
    }

    /// <summary>
    /// Clears both lookups, so TagSpawned and TryFinalizeSpawn do nothing afterwards; nulling the
    /// log turns the ?. log calls into no-ops.
    /// </summary>
    internal static void Shutdown()
    {
        DefinitionsBySpawnData.Clear();
        DefinitionsByTemplate.Clear();
        _log = null;
    }

    /// <summary>
    /// Called on each spawn update; it either returns early or adds exactly one list, so
    /// registration is retried until it succeeds.
    /// </summary>
    internal static void EnsureRegistered(SpawnSystem system)
    {
        if (system == null || system.m_spawnLists == null) return;

        var marker = system.GetComponent<BifrostNativeSpawnListMarker>();
        // Already registered when the marker's list is still in this spawner's lists; if that list
        // was removed, a new one is built and added.
        if (marker != null && marker.List != null && system.m_spawnLists.Contains(marker.List)) return;

        var spawnData = BuildSpawnData();
        // BuildSpawnData returns an empty list when the scene or any prefab is missing, so a
        // partial table is never attached and the next update tries again.
        if (spawnData.Count != Definitions.Length) return;

        var list = system.gameObject.AddComponent<SpawnSystemList>();
        list.m_spawners = spawnData;
        system.m_spawnLists.Add(list);

        // The marker is reused when present, so one spawner carries at most one marker component.
        if (marker == null) marker = system.gameObject.AddComponent<BifrostNativeSpawnListMarker>();
        marker.List = list;
        // Kept so the marker's OnDestroy can drop these entries from the SpawnData lookup.
        marker.SpawnData = spawnData;
        _log?.LogInfo("Registered one native Bifrost world-spawner list with " + spawnData.Count + " supplemental entries.");
    }

    /// <summary>
    /// Null input is ignored; entries not present in the lookup are skipped by Dictionary.Remove.
    /// </summary>
    internal static void RemoveSpawnData(IEnumerable<SpawnSystem.SpawnData> spawnData)
    {
        if (spawnData == null) return;
        foreach (SpawnSystem.SpawnData data in spawnData) DefinitionsBySpawnData.Remove(data);
    }

    /// <summary>
    /// Runs inside SpawnSystem.Spawn for every spawn, so anything not built by BuildSpawnData
    /// returns at the lookup without touching the object.
    /// </summary>
    internal static void TagSpawned(SpawnSystem.SpawnData spawnData, GameObject instance)
    {
        if (spawnData == null || instance == null || !DefinitionsBySpawnData.TryGetValue(spawnData, out var definition)) return;

        var view = instance.GetComponent<ZNetView>();
        // Only the owner of a valid ZNetView writes the tags; otherwise the spawn stays untagged
        // and is logged.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            _log?.LogWarning("Native Bifrost spawn " + definition.TemplateId + " could not be tagged because its ZDO was not owner-valid.");
            return;
        }

        ZDO zdo = view.GetZDO();
        if (zdo == null) return;
        zdo.Set(SpawnTemplateIdKey, definition.TemplateId);
        zdo.Set(NativeSpawnMarkerKey, true);
    }

    /// <summary>
    /// Does nothing unless the character's ZDO carries the spawn flag and lacks the level flag, so
    /// repeated calls roll at most once per ZDO.
    /// </summary>
    internal static void TryFinalizeSpawn(Character character)
    {
        if (character == null) return;
        var view = character.GetComponent<ZNetView>();
        // Only the ZDO owner may roll and write the level.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;

        ZDO zdo = view.GetZDO();
        if (zdo == null || !zdo.GetBool(NativeSpawnMarkerKey) || zdo.GetBool(NativeLevelMarkerKey)) return;

        // A missing key yields an empty string, which is looked up like any other value and
        // returns early if not found.
        string templateId = zdo.GetString(SpawnTemplateIdKey, string.Empty);
        if (!DefinitionsByTemplate.TryGetValue(templateId, out NativeSpawnDefinition definition)) return;

        character.SetLevel(RollLevel(definition));
        // Set after SetLevel so the early return above skips this ZDO on any later call.
        zdo.Set(NativeLevelMarkerKey, true);
    }

    /// <summary>
    /// Builds all entries or none: a missing prefab undoes the lookup entries already added and
    /// returns an empty list.
    /// </summary>
    private static List<SpawnSystem.SpawnData> BuildSpawnData()
    {
        // Without a ZNetScene no prefab can be resolved, so an empty list signals EnsureRegistered
        // to retry.
        if (ZNetScene.instance == null) return new List<SpawnSystem.SpawnData>();

        var spawnData = new List<SpawnSystem.SpawnData>(Definitions.Length);
        foreach (NativeSpawnDefinition definition in Definitions)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(definition.PrefabName);
            if (prefab == null)
            {
                _log?.LogError("Native Bifrost spawn " + definition.TemplateId + " is missing prefab " + definition.PrefabName + ". Registration will retry.");
                // Removes the SpawnData objects created earlier in this pass from
                // DefinitionsBySpawnData, so failed attempts leave no stale lookup entries.
                RemoveSpawnData(spawnData);
                return new List<SpawnSystem.SpawnData>();
            }

            // Each object is a fresh instance, so it serves as a distinct key in
            // DefinitionsBySpawnData; radius, center distance, forest and environment fields are
            // fixed here, not taken from the definition.
            var data = new SpawnSystem.SpawnData
            {
                m_name = definition.Name,
                m_prefab = prefab,
                m_enabled = true,
                m_biome = definition.Biomes,
                m_biomeArea = Heightmap.BiomeArea.Everything,
                m_spawnChance = definition.SpawnChance,
                m_spawnInterval = definition.SpawnInterval,
                m_maxSpawned = definition.MaxSpawned,
                m_spawnDistance = definition.SpawnDistance,
                m_spawnRadiusMin = 0f,
                m_spawnRadiusMax = 0f,
                m_groupSizeMin = definition.GroupSizeMin,
                m_groupSizeMax = definition.GroupSizeMax,
                m_groupRadius = definition.GroupRadius,
                m_spawnAtDay = definition.SpawnAtDay,
                m_spawnAtNight = definition.SpawnAtNight,
                m_inForest = true,
                m_outsideForest = true,
                m_minAltitude = definition.MinAltitude,
                m_maxAltitude = definition.MaxAltitude,
                m_minTilt = definition.MinTilt,
                m_maxTilt = definition.MaxTilt,
                m_minDistanceFromCenter = 0f,
                m_maxDistanceFromCenter = 0f,
                m_groundOffset = definition.GroundOffset,
                m_huntPlayer = false,
                m_requiredGlobalKey = definition.RequiredGlobalKey,
                m_requiredEnvironments = new List<string>(),
                m_minLevel = definition.MinLevel,
                m_maxLevel = definition.MaxLevel,
                m_overrideLevelupChance = definition.LevelUpChance,
                m_levelUpMinCenterDistance = 0f
            };
            spawnData.Add(data);
            // Registered as it is built; if a later prefab is missing the cleanup above removes it
            // again.
            DefinitionsBySpawnData.Add(data, definition);
        }

        return spawnData;
    }

    /// <summary>
    /// Starts at MinLevel (at least 1) and steps up while a roll in 0 to 100 is at or under
    /// LevelUpChance, stopping at the first miss or at MaxLevel.
    /// </summary>
    private static int RollLevel(NativeSpawnDefinition definition)
    {
        int level = Mathf.Max(1, definition.MinLevel);
        // Clamped so a MaxLevel below the start never lowers it. Example: Greydwarf has MinLevel
        // 2, MaxLevel 3, chance 50, so it returns 2 or 3; Wolf Alpha has 2 and 2 and returns 2
        // without rolling.
        int max = Mathf.Max(level, definition.MaxLevel);
        while (level < max && UnityEngine.Random.Range(0f, 100f) <= definition.LevelUpChance) level++;
        return level;
    }

    /// <summary>
    /// Takes the table's arguments in order and passes them to the constructor unchanged; the last
    /// two parameters take their default values when a row omits them.
    /// </summary>
    private static NativeSpawnDefinition Define(
        int id,
        string templateId,
        string name,
        string prefabName,
        Heightmap.Biome biomes,
        float spawnChance,
        float spawnInterval,
        int maxSpawned,
        float spawnDistance,
        int groupSizeMin,
        int groupSizeMax,
        float groupRadius,
        float groundOffset,
        float minAltitude,
        float maxAltitude,
        float minTilt,
        float maxTilt,
        int minLevel,
        int maxLevel,
        float levelUpChance,
        string requiredGlobalKey = "",
        bool day = true)
    {
        return new NativeSpawnDefinition(id, templateId, name, prefabName, biomes, spawnChance, spawnInterval, maxSpawned, spawnDistance,
            groupSizeMin, groupSizeMax, groupRadius, groundOffset, minAltitude, maxAltitude, minTilt, maxTilt, minLevel, maxLevel,
            levelUpChance, requiredGlobalKey, day);
    }

    /// <summary>
    /// Immutable once constructed; only the constructor assigns its fields.
    /// </summary>
    private sealed class NativeSpawnDefinition
    {
        internal readonly int Id;
        internal readonly string TemplateId, Name, PrefabName;
        internal readonly Heightmap.Biome Biomes;
        internal readonly float SpawnChance, SpawnInterval, SpawnDistance, GroupRadius, GroundOffset, MinAltitude, MaxAltitude, MinTilt, MaxTilt, LevelUpChance;
        internal readonly int MaxSpawned, GroupSizeMin, GroupSizeMax, MinLevel, MaxLevel;
        internal readonly string RequiredGlobalKey;
        /// <summary>
        /// SpawnAtNight has no parameter and is always true, so entries differ only in whether they
        /// also spawn by day.
        /// </summary>
        internal readonly bool SpawnAtDay, SpawnAtNight;

        internal NativeSpawnDefinition(int id, string templateId, string name, string prefabName, Heightmap.Biome biomes,
            float spawnChance, float spawnInterval, int maxSpawned, float spawnDistance, int groupSizeMin, int groupSizeMax,
            float groupRadius, float groundOffset, float minAltitude, float maxAltitude, float minTilt, float maxTilt,
            int minLevel, int maxLevel, float levelUpChance, string requiredGlobalKey, bool spawnAtDay)
        {
            Id = id; TemplateId = templateId; Name = name; PrefabName = prefabName; Biomes = biomes;
            SpawnChance = spawnChance; SpawnInterval = spawnInterval; MaxSpawned = maxSpawned; SpawnDistance = spawnDistance;
            GroupSizeMin = groupSizeMin; GroupSizeMax = groupSizeMax; GroupRadius = groupRadius; GroundOffset = groundOffset;
            MinAltitude = minAltitude; MaxAltitude = maxAltitude; MinTilt = minTilt; MaxTilt = maxTilt; MinLevel = minLevel;
            MaxLevel = maxLevel; LevelUpChance = levelUpChance; RequiredGlobalKey = requiredGlobalKey;
            SpawnAtDay = spawnAtDay; SpawnAtNight = true;
        }
    }
}

/// <summary>
/// Sits on the spawner's GameObject and remembers the list EnsureRegistered added, letting later
/// updates detect that registration is already done.
/// </summary>
internal sealed class BifrostNativeSpawnListMarker : MonoBehaviour
{
    internal SpawnSystemList List;
    internal List<SpawnSystem.SpawnData> SpawnData;

    /// <summary>
    /// Drops this list's SpawnData from the lookup when the component is destroyed, so TagSpawned
    /// ignores those entries from then on.
    /// </summary>
    private void OnDestroy() => NativeWorldSpawnerSystem.RemoveSpawnData(SpawnData);
}

[HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
internal static class SpawnSystemUpdateSpawningBifrostPatch
{
    /// <summary>
    /// Runs before every UpdateSpawning, so registration happens lazily once the spawner and scene
    /// exist.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(SpawnSystem __instance) => NativeWorldSpawnerSystem.EnsureRegistered(__instance);
}

[HarmonyPatch(typeof(SpawnSystem), "Spawn")]
internal static class SpawnSystemSpawnBifrostPatch
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Finds the first stloc.0 in Spawn; the inserted call relies on local 0 holding the
        // spawned GameObject at that point.
        CodeMatcher matcher = new CodeMatcher(instructions).MatchForward(false, new CodeMatch(OpCodes.Stloc_0));
        if (!matcher.IsValid)
        {
            // Failing loudly stops Harmony from applying a patch that would pass the wrong values
            // into TagSpawned.
            throw new InvalidOperationException("Bifrost could not locate the instantiated-object local in SpawnSystem.Spawn. The native world-spawn marker patch needs updating for this Valheim build.");
        }

        // After the store it pushes argument 1 (taken as the SpawnData) and local 0 (the
        // GameObject), then calls TagSpawned, which consumes both and leaves the stack as it was.
        return matcher.Advance(1).InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_1)).InsertAndAdvance(new CodeInstruction(OpCodes.Ldloc_0)).InsertAndAdvance(Transpilers.EmitDelegate<Action<SpawnSystem.SpawnData, GameObject>>(NativeWorldSpawnerSystem.TagSpawned)).InstructionEnumeration();
    }
}
