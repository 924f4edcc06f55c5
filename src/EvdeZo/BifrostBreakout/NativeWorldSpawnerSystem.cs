/*
 * Adds a fixed table of extra creature spawn entries to each SpawnSystem it is given, then marks
 * and levels the creatures those entries produce. Initialize indexes the table by template id.
 * EnsureRegistered turns every definition into a SpawnData bound to a prefab from ZNetScene and
 * attaches the whole set as one extra SpawnSystemList, recording each SpawnData-to-definition pair
 * in a shared dictionary. TagSpawned uses that dictionary to write the template id and a marker
 * into a spawned object's ZDO. TryFinalizeSpawn later reads those values back through the template
 * index, rolls a level once, and sets a second marker so the roll is not repeated. Shutdown
 * empties both lookups and drops the logging references.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EvdeZo.BifrostBreakout;

internal static class NativeWorldSpawnerSystem
{
  /// <summary>
  /// ZDO key for the template id string written by TagSpawned and read by TryFinalizeSpawn; it is
  /// internal so other code can read the same value.
  /// </summary>
  internal const string SpawnTemplateIdKey = "spawn_template_id";
  /// <summary>
  /// Integer ZDO key for the bool that TagSpawned sets; TryFinalizeSpawn ignores any object whose
  /// ZDO lacks it.
  /// </summary>
  private const int NativeSpawnMarkerKey = -2071191615;
  /// <summary>
  /// Integer ZDO key for the bool set once a level has been applied, so a character with this flag
  /// is never re-rolled by TryFinalizeSpawn.
  /// </summary>
  private const int NativeLevelMarkerKey = -423680026;
  /// <summary>
  /// Null before Initialize and after Shutdown; every log call goes through ?. so methods called
  /// outside that window skip logging instead of throwing.
  /// </summary>
  private static ManualLogSource _log;
  private static ConfigEntry<bool> _debugLogging;
  /// <summary>
  /// Counts SpawnSystems that received the list since the last Initialize; it only decides whether
  /// to write the one-time info message.
  /// </summary>
  private static int _registeredSystemCount;

  /// <summary>
  /// Must run before TryFinalizeSpawn can resolve anything, because that method looks definitions
  /// up only through DefinitionsByTemplate. Dictionary.Add throws if two definitions share a
  /// TemplateId, so every TemplateId in Definitions has to stay unique.
  /// </summary>
  internal static void Initialize(ManualLogSource log, ConfigEntry<bool> debugLogging)
  {
    _log = log;
    _debugLogging = debugLogging;
    _registeredSystemCount = 0;
    // Clearing first lets Initialize be called again without Add hitting keys left from the
    // previous run.
    DefinitionsByTemplate.Clear();
    foreach (var definition in Definitions)
      DefinitionsByTemplate.Add(definition.TemplateId, definition);
  }

  /// <summary>
  /// After this, TagSpawned, TryFinalizeSpawn and IsOceanGrowth find no definitions and return
  /// early until Initialize and EnsureRegistered run again.
  /// </summary>
  internal static void Shutdown()
  {
    DefinitionsBySpawnData.Clear();
    DefinitionsByTemplate.Clear();
    _debugLogging = null;
    _registeredSystemCount = 0;
    _log = null;
  }

  /// <summary>
  /// Can be called repeatedly for the same SpawnSystem: the marker component records which list was
  /// attached, so a system gains at most one list of these entries while that list stays in
  /// m_spawnLists.
  /// </summary>
  internal static void EnsureRegistered(SpawnSystem system)
  {
    if (system == null || system.m_spawnLists == null) return;
    var marker = system.GetComponent<BifrostNativeSpawnListMarker>();
    // Counts as registered only if the remembered list is still in m_spawnLists; if it has been
    // removed from there, the code below attaches a fresh list and reuses the same marker.
    if (marker != null && marker.List != null && system.m_spawnLists.Contains(marker.List))
      return;

    // BuildSpawnData returns an empty list when ZNetScene is not ready or any prefab is missing,
    // and it has already removed its partial dictionary entries in that case.
    var spawnData = BuildSpawnData();
    // All-or-nothing: with 88 definitions, anything other than 88 entries means the build failed,
    // so nothing is attached and the next call tries again from the start.
    if (spawnData.Count != Definitions.Length) return;

    // The list is a component on the same GameObject as the SpawnSystem, and each system gets its
    // own SpawnData objects, so DefinitionsBySpawnData gains one set of keys per registered
    // system.
    var list = system.gameObject.AddComponent<SpawnSystemList>();
    list.m_spawners = spawnData;
    system.m_spawnLists.Add(list);
    // A marker already exists when an earlier list was taken out of m_spawnLists; it is reused so
    // one system never carries two markers.
    if (marker == null) marker = system.gameObject.AddComponent<BifrostNativeSpawnListMarker>();
    marker.List = list;
    // Keeps the exact SpawnData instances for this system alongside the list, so later code can
    // find the objects that are keys in DefinitionsBySpawnData.
    marker.SpawnData = spawnData;
    WarbandSystem.LogRuntimeFactionCompatibility();
    _registeredSystemCount++;
    // Only the first successful registration since Initialize writes an info line; any later
    // system is counted but logs nothing.
    if (_registeredSystemCount == 1)
      _log?.LogInfo($"Native Bifrost spawning active with {spawnData.Count} supplemental entries; additional SpawnSystem instances register silently.");
  }

  /// <summary>
  /// Drops the given SpawnData keys so TagSpawned and IsOceanGrowth stop recognising them; a null
  /// sequence does nothing, and keys that are absent are skipped by Dictionary.Remove.
  /// </summary>
  internal static void RemoveSpawnData(IEnumerable<SpawnSystem.SpawnData> spawnData)
  {
    if (spawnData == null) return;
    foreach (var data in spawnData) DefinitionsBySpawnData.Remove(data);
  }

  /// <summary>
  /// Only objects spawned from a SpawnData built here are tagged; any other SpawnData fails the
  /// lookup and returns silently, and TryFinalizeSpawn will later ignore those objects.
  /// </summary>
  internal static void TagSpawned(SpawnSystem.SpawnData spawnData, GameObject instance)
  {
    NativeSpawnDefinition definition;
    if (spawnData == null || instance == null ||
        !DefinitionsBySpawnData.TryGetValue(spawnData, out definition)) return;
    var view = instance.GetComponent<ZNetView>();
    // Writing ZDO values needs a valid ZNetView that this peer owns; a non-owner spawn is logged
    // as a warning and left untagged, so it never gets a rolled level.
    if (view == null || !view.IsValid() || !view.IsOwner())
    {
      _log?.LogWarning($"Native Bifrost spawn {definition.TemplateId} could not be tagged because its ZDO was not owner-valid.");
      return;
    }
    var zdo = view.GetZDO();
    if (zdo == null) return;
    // The template id is written before the marker so that any object carrying the marker also
    // carries the id TryFinalizeSpawn looks up.
    zdo.Set(SpawnTemplateIdKey, definition.TemplateId);
    zdo.Set(NativeSpawnMarkerKey, true);
    LogSuccessfulSpawn(definition, instance);
  }

  /// <summary>
  /// Writes a debug line for each tagged spawn only when the debug config entry exists and is true;
  /// with debugging off, no biome or distance work is done.
  /// </summary>
  private static void LogSuccessfulSpawn(NativeSpawnDefinition definition, GameObject instance)
  {
    if (_debugLogging == null || !_debugLogging.Value || definition == null || instance == null)
      return;
    var position = instance.transform.position;
    // Prefers WorldGenerator's biome at the position and falls back to Heightmap.FindBiome when no
    // WorldGenerator instance exists.
    var biome = WorldGenerator.instance != null
        ? WorldGenerator.instance.GetBiome(position)
        : Heightmap.FindBiome(position);
    // Positive infinity means no player has been measured yet; Mathf.Min then keeps the smallest
    // distance found. With players 12.34 m and 40 m away the text is "12.3m".
    var nearestPlayer = float.PositiveInfinity;
    var players = Player.GetAllPlayers();
    for (var i = 0; i < players.Count; i++)
    {
      var player = players[i];
      if (player != null)
        nearestPlayer = Mathf.Min(nearestPlayer, Vector3.Distance(position, player.transform.position));
    }
    // If the player list is empty or holds only nulls the value stays infinite and the text reads
    // "none" instead of printing Infinity.
    var nearest = float.IsPositiveInfinity(nearestPlayer) ? "none" : nearestPlayer.ToString("0.0") + "m";
    _log?.LogInfo($"Bifrost spawn succeeded: template={definition.TemplateId}, prefab={definition.PrefabName}, biome={biome}, position=({position.x:0.0}, {position.y:0.0}, {position.z:0.0}), nearestPlayer={nearest}.");
  }

  /// <summary>
  /// Gives a spawned character its rolled level once. It acts only when this peer owns the ZDO, the
  /// spawn marker is set and the level marker is not.
  /// </summary>
  internal static void TryFinalizeSpawn(Character character)
  {
    if (character == null) return;
    var view = character.GetComponent<ZNetView>();
    if (view == null || !view.IsValid() || !view.IsOwner()) return;
    var zdo = view.GetZDO();
    if (zdo == null || !zdo.GetBool(NativeSpawnMarkerKey, false) ||
        zdo.GetBool(NativeLevelMarkerKey, false)) return;
    // An absent id reads as an empty string, which has no entry in DefinitionsByTemplate and so
    // returns before anything is written.
    var id = zdo.GetString(SpawnTemplateIdKey, string.Empty);
    NativeSpawnDefinition definition;
    // If the id is unknown, for example after Shutdown, the level marker stays unset, so a later
    // call after Initialize can still apply the level.
    if (!DefinitionsByTemplate.TryGetValue(id, out definition)) return;
    // SetLevel runs before the marker is written; the marker then blocks any further roll, even if
    // this method runs again for the same ZDO.
    character.SetLevel(RollLevel(definition));
    zdo.Set(NativeLevelMarkerKey, true);
  }

  /// <summary>
  /// True only for a SpawnData built here from the definition whose Id is 9151, the BlobTar ocean
  /// entry at the end of Definitions; null or unregistered data gives false.
  /// </summary>
  internal static bool IsOceanGrowth(SpawnSystem.SpawnData data)
  {
    NativeSpawnDefinition definition;
    return data != null && DefinitionsBySpawnData.TryGetValue(data, out definition)
        && definition.Id == 9151;
  }

  /// <summary>
  /// Builds one SpawnData per definition, in table order, and registers each in
  /// DefinitionsBySpawnData as it goes.
  /// </summary>
  private static List<SpawnSystem.SpawnData> BuildSpawnData()
  {
    // Prefabs cannot be resolved before ZNetScene exists; the empty result makes
    // EnsureRegistered's count check fail so it retries later.
    if (ZNetScene.instance == null) return new List<SpawnSystem.SpawnData>();
    var result = new List<SpawnSystem.SpawnData>(Definitions.Length);
    foreach (var definition in Definitions)
    {
      var prefab = ZNetScene.instance.GetPrefab(definition.PrefabName);
      // A missing prefab aborts the whole build: entries added earlier in this call are removed
      // from the dictionary and an empty list is returned, so no partial set is ever attached to a
      // system.
      if (prefab == null)
      {
        _log?.LogError($"Native Bifrost spawn {definition.TemplateId} is missing prefab {definition.PrefabName}. Registration will retry.");
        RemoveSpawnData(result);
        return new List<SpawnSystem.SpawnData>();
      }
      // Most fields are copied straight from the definition. Biome area, the forest flags, the
      // spawn radius, the distance from center and the level-up center distance are fixed values
      // shared by every entry. m_huntPlayer is always false, and each entry gets its own empty
      // environment list.
      var spawnData = new SpawnSystem.SpawnData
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
      result.Add(spawnData);
      // Each SpawnData is a new object, so Add always has a fresh key here; the entry is what lets
      // TagSpawned and IsOceanGrowth map a spawner back to its definition.
      DefinitionsBySpawnData.Add(spawnData, definition);
    }
    return result;
  }

  /// <summary>
  /// Starts at MinLevel, but never below 1, and raises the level by one for each passing roll of
  /// Random.Range(0, 100) against LevelUpChance. The first failing roll ends the loop. With
  /// MinLevel 2, MaxLevel 3 and chance 50, the result is 3 about half the time. With 1, 2 and 25 it
  /// is 2 about a quarter of the time. If MaxLevel is below the start level, the cap equals the
  /// start level and no roll is made.
  /// </summary>
  private static int RollLevel(NativeSpawnDefinition definition)
  {
    var level = Mathf.Max(1, definition.MinLevel);
    var maxLevel = Mathf.Max(level, definition.MaxLevel);
    while (level < maxLevel && UnityEngine.Random.Range(0f, 100f) <= definition.LevelUpChance)
      level++;
    return level;
  }

  /// <summary>
  /// Holds one table entry and never changes after construction. BuildSpawnData copies most of its
  /// fields into a SpawnData. TemplateId is the value stored on ZDOs and the key in
  /// DefinitionsByTemplate. Id is read only by IsOceanGrowth.
  /// </summary>
  private sealed class NativeSpawnDefinition
  {
    /// <summary>
    /// Arguments are positional and must keep the same order as Define, which passes them through
    /// one to one.
    /// </summary>
    internal NativeSpawnDefinition(int id, string templateId, string name, string prefabName,
        Heightmap.Biome biomes, float spawnChance, float spawnInterval, int maxSpawned,
        float spawnDistance, int groupSizeMin, int groupSizeMax, float groupRadius,
        float groundOffset, float minAltitude, float maxAltitude, float minTilt,
        float maxTilt, int minLevel, int maxLevel, float levelUpChance,
        string requiredGlobalKey, bool spawnAtDay, bool spawnAtNight)
    {
      Id = id; TemplateId = templateId; Name = name; PrefabName = prefabName;
      Biomes = biomes; SpawnChance = spawnChance; SpawnInterval = spawnInterval;
      MaxSpawned = maxSpawned; SpawnDistance = spawnDistance;
      GroupSizeMin = groupSizeMin; GroupSizeMax = groupSizeMax; GroupRadius = groupRadius;
      GroundOffset = groundOffset; MinAltitude = minAltitude; MaxAltitude = maxAltitude;
      MinTilt = minTilt; MaxTilt = maxTilt; MinLevel = minLevel; MaxLevel = maxLevel;
      LevelUpChance = levelUpChance; RequiredGlobalKey = requiredGlobalKey;
      SpawnAtDay = spawnAtDay; SpawnAtNight = spawnAtNight;
    }

    /// <summary>
    /// Numeric id used only by IsOceanGrowth to pick out one entry.
    /// </summary>
    internal readonly int Id;
    /// <summary>
    /// Key in DefinitionsByTemplate and the string written to ZDOs, so it must be unique across
    /// Definitions.
    /// </summary>
    internal readonly string TemplateId;
    internal readonly string Name;
    /// <summary>
    /// Looked up by name in ZNetScene; if any name fails to resolve, no system gets the list.
    /// </summary>
    internal readonly string PrefabName;
    /// <summary>
    /// A combination of Heightmap.Biome flags built with |, copied to m_biome.
    /// </summary>
    internal readonly Heightmap.Biome Biomes;
    internal readonly float SpawnChance;
    internal readonly float SpawnInterval;
    internal readonly int MaxSpawned;
    internal readonly float SpawnDistance;
    internal readonly int GroupSizeMin;
    internal readonly int GroupSizeMax;
    internal readonly float GroupRadius;
    internal readonly float GroundOffset;
    internal readonly float MinAltitude;
    internal readonly float MaxAltitude;
    internal readonly float MinTilt;
    internal readonly float MaxTilt;
    /// <summary>
    /// MinLevel and MaxLevel bound both the SpawnData levels and the roll done by RollLevel.
    /// </summary>
    internal readonly int MinLevel;
    internal readonly int MaxLevel;
    /// <summary>
    /// A percentage compared against Random.Range(0, 100) in RollLevel and also copied into
    /// m_overrideLevelupChance.
    /// </summary>
    internal readonly float LevelUpChance;
    /// <summary>
    /// Empty by default through Define; copied to m_requiredGlobalKey.
    /// </summary>
    internal readonly string RequiredGlobalKey;
    internal readonly bool SpawnAtDay;
    internal readonly bool SpawnAtNight;
  }

  /// <summary>
  /// Factory for the table rows, so each row can leave out the global key and pass day and night by
  /// name. Those three optional arguments default to an empty key and to spawning both by day and
  /// by night.
  /// </summary>
  private static NativeSpawnDefinition Define(int id, string templateId, string name,
      string prefabName, Heightmap.Biome biomes, float spawnChance,
      float spawnInterval, int maxSpawned, float spawnDistance, int groupSizeMin,
      int groupSizeMax, float groupRadius, float groundOffset, float minAltitude,
      float maxAltitude, float minTilt, float maxTilt, int minLevel, int maxLevel,
      float levelUpChance, string requiredGlobalKey = "", bool day = true, bool night = true)
  {
    return new NativeSpawnDefinition(id, templateId, name, prefabName, biomes, spawnChance,
        spawnInterval, maxSpawned, spawnDistance, groupSizeMin, groupSizeMax, groupRadius,
        groundOffset, minAltitude, maxAltitude, minTilt, maxTilt, minLevel,
        maxLevel, levelUpChance, requiredGlobalKey, day, night);
  }

  /// <summary>
  /// Reusable biome groups for the table. Heightmap.Biome values are combined bitwise, so a group
  /// matches any one of its member biomes.
  /// </summary>
  private static readonly Heightmap.Biome MeadowsMountainAsh =
      Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.AshLands;
  private static readonly Heightmap.Biome CommonLand =
      Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
          Heightmap.Biome.BlackForest | Heightmap.Biome.AshLands;
  private static readonly Heightmap.Biome WolfCore =
      Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.AshLands;
  private static readonly Heightmap.Biome MistlandsCore =
      Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest |
          Heightmap.Biome.AshLands | Heightmap.Biome.Mistlands;
  /// <summary>
  /// Builds on MistlandsCore. Static readonly fields initialize in source order, so a group must
  /// come after every group it uses, and Definitions after all of them, or it would read a default
  /// value.
  /// </summary>
  private static readonly Heightmap.Biome MeadowsMistlandsCore =
      Heightmap.Biome.Meadows | MistlandsCore;
  private static readonly Heightmap.Biome WraithCore =
      Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest |
          Heightmap.Biome.Plains | Heightmap.Biome.AshLands;
  /// <summary>
  /// Same ordering rule as above: WraithCore must stay declared before this line.
  /// </summary>
  private static readonly Heightmap.Biome GjallCore =
      WraithCore | Heightmap.Biome.Mistlands;
  private static readonly Heightmap.Biome MountainAsh =
      Heightmap.Biome.Mountain | Heightmap.Biome.AshLands;
  private static readonly Heightmap.Biome LandHatchlingCore =
      Heightmap.Biome.BlackForest | Heightmap.Biome.Plains |
          Heightmap.Biome.AshLands;
  private static readonly Heightmap.Biome LandVolture =
      Heightmap.Biome.Meadows | Heightmap.Biome.Mountain |
          Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

  private static readonly Heightmap.Biome MeadowsForestMountain =
      Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain;
  /// <summary>
  /// Same ordering rule: it extends MeadowsForestMountain, which must stay declared just above.
  /// </summary>
  private static readonly Heightmap.Biome ForeignAshlandsCore =
      MeadowsForestMountain | Heightmap.Biome.Mistlands;
  /// <summary>
  /// Arguments after the biome group, in order: spawn chance, interval, max spawned, spawn
  /// distance, group size min and max, group radius, ground offset, altitude min and max, tilt min
  /// and max, level min and max, and level-up chance. For the first row that is 18, 180, 2, 10,
  /// 1–2, 3, 0.5, 1–1000, 0–35, levels 2–3 and 50. Ocean rows use altitudes of -40 to -5.
  /// EnsureRegistered compares its built count to this array's length.
  /// </summary>
  private static readonly NativeSpawnDefinition[] Definitions = {
    Define(9000, "CalmeNix_Common_Greydwarf", "BIFROST BREAKOUT Common - Greydwarf", "Greydwarf", MeadowsMountainAsh, 18f, 180f, 2, 10f, 1, 2, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: true),
    Define(9001, "CalmeNix_Common_Skeleton", "BIFROST BREAKOUT Common - Skeleton", "Skeleton", MeadowsMountainAsh, 15f, 240f, 2, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: false, night: true),
    Define(9002, "CalmeNix_Common_Draugr", "BIFROST BREAKOUT Common - Draugr", "Draugr", MountainAsh, 12f, 300f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9003, "CalmeNix_Common_Blob", "BIFROST BREAKOUT Common - Blob", "Blob", MountainAsh, 10f, 360f, 1, 20f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9004, "CalmeNix_Common_Surtling", "BIFROST BREAKOUT Common - Surtling", "Surtling", CommonLand, 8f, 300f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: false, night: true),
    Define(9005, "CalmeNix_Common_Wolf", "BIFROST BREAKOUT Common - Wolf", "Wolf", WolfCore, 5f, 300f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 1, 2, 25f, day: true, night: true),
    Define(9006, "CalmeNix_Common_CharredTwitcher", "BIFROST BREAKOUT Common - Charred Twitcher", "Charred_Twitcher", MeadowsForestMountain, 0.75f, 480f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),

    Define(9010, "CalmeNix_Dangerous_Bjorn", "BIFROST BREAKOUT Dangerous - Bear", "Bjorn", MeadowsMountainAsh | Heightmap.Biome.BlackForest, 5f, 600f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: true),
    Define(9011, "CalmeNix_Dangerous_Troll", "BIFROST BREAKOUT Dangerous - Troll", "Troll", MeadowsMistlandsCore, 4f, 720f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: true),
    Define(9012, "CalmeNix_Dangerous_Abomination", "BIFROST BREAKOUT Dangerous - Abomination", "Abomination", CommonLand | Heightmap.Biome.Mistlands, 3f, 900f, 1, 30f, 1, 1, 3f, 0f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9013, "CalmeNix_Dangerous_Fuling", "BIFROST BREAKOUT Dangerous - Fuling", "Goblin", Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.AshLands, 5f, 600f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9014, "CalmeNix_Dangerous_Lox", "BIFROST BREAKOUT Dangerous - Lox", "Lox", MistlandsCore, 3f, 900f, 3, 100f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9015, "CalmeNix_Dangerous_Deathsquito", "BIFROST BREAKOUT Dangerous - Deathsquito", "Deathsquito", Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.AshLands, 4f, 600f, 1, 30f, 1, 1, 3f, 1f, 1f, 1000f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9016, "CalmeNix_Dangerous_Wraith", "BIFROST BREAKOUT Dangerous - Wraith", "Wraith", WraithCore, 18f, 240f, 1, 20f, 1, 1, 3f, 50f, 1f, 1000f, 0f, 35f, 1, 2, 50f, requiredGlobalKey: "defeated_bonemass", day: false, night: true),
    Define(9017, "CalmeNix_Dangerous_StoneGolem", "BIFROST BREAKOUT Dangerous - Stone Golem", "StoneGolem", MeadowsMistlandsCore, 2f, 900f, 1, 10f, 1, 1, 4f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9018, "CalmeNix_Dangerous_Seeker", "BIFROST BREAKOUT Dangerous - Seeker", "Seeker", MistlandsCore, 4f, 720f, 1, 30f, 1, 1, 6f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9019, "CalmeNix_Dangerous_Asksvin", "BIFROST BREAKOUT Dangerous - Asksvin", "Asksvin", ForeignAshlandsCore, 0.375f, 900f, 1, 25f, 1, 1, 10f, 0.5f, 1f, 1000f, 0f, 45f, 1, 1, 0f, day: true, night: true),
    Define(9020, "CalmeNix_Dangerous_CharredMelee", "BIFROST BREAKOUT Dangerous - Charred Warrior", "Charred_Melee", MeadowsForestMountain, 0.375f, 900f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),

    Define(9030, "CalmeNix_Apex_Unbjorn", "BIFROST BREAKOUT Apex - Vile", "Unbjorn", Heightmap.Biome.Meadows, 15f, 480f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: false, night: true),
    Define(9031, "CalmeNix_Apex_SeekerBrute", "BIFROST BREAKOUT Apex - Seeker Soldier", "SeekerBrute", MistlandsCore, 2f, 1200f, 1, 40f, 1, 1, 12f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9032, "CalmeNix_Apex_Gjall", "BIFROST BREAKOUT Apex - Gjall", "Gjall", GjallCore, 2f, 1200f, 1, 50f, 1, 1, 3f, 6f, 1f, 1000f, 0f, 90f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9034, "CalmeNix_Apex_Morgen", "BIFROST BREAKOUT Apex - Morgen", "Morgen_NonSleeping", ForeignAshlandsCore, 0.25f, 1200f, 1, 15f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9040, "CalmeNix_Mountain_DvergrPatrol", "BIFROST BREAKOUT Mountain Stronghold - Dvergr Patrol", "Dverger", Heightmap.Biome.Mountain, 30f, 300f, 2, 35f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9041, "CalmeNix_Mountain_WolfAlpha", "BIFROST BREAKOUT Mountain Warband - Wolf Alpha", "Wolf", Heightmap.Biome.Mountain, 6f, 600f, 6, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 2, 2, 0f, day: true, night: true),
    Define(9042, "CalmeNix_Mountain_FenringHunt", "BIFROST BREAKOUT Mountain Warband - Fenring Hunting Party", "Fenring", Heightmap.Biome.Mountain, 25f, 300f, 2, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9043, "CalmeNix_Apex_GhostSquad", "BIFROST BREAKOUT Apex - Ghost Archer Squad", "Ghost", CommonLand | Heightmap.Biome.Plains, 15f, 480f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 3, 3, 0f, day: false, night: true),
    Define(9044, "CalmeNix_Apex_GoblinBruteWarband", "BIFROST BREAKOUT Apex - Fuling Berserker Warband", "GoblinBrute", CommonLand, 2f, 1200f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),

    Define(9045, "CalmeNix_Ocean_Deathsquito", "BIFROST BREAKOUT Ocean - Deathsquito", "Deathsquito", Heightmap.Biome.Ocean, 8f, 600f, 1, 30f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9046, "CalmeNix_Ocean_Wraith", "BIFROST BREAKOUT Ocean - Wraith", "Wraith", Heightmap.Biome.Ocean, 20f, 420f, 1, 20f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: false, night: true),
    Define(9047, "CalmeNix_Ocean_Hatchling", "BIFROST BREAKOUT Ocean - Drake", "Hatchling", Heightmap.Biome.Ocean, 8f, 720f, 1, 10f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9048, "CalmeNix_Ocean_Gjall", "BIFROST BREAKOUT Ocean - Gjall", "Gjall", Heightmap.Biome.Ocean, 4f, 1200f, 1, 50f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9049, "CalmeNix_Ocean_Volture", "BIFROST BREAKOUT Ocean - Volture", "Volture", Heightmap.Biome.Ocean, 1f, 900f, 1, 10f, 1, 1, 3f, 50f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9050, "CalmeNix_Plains_FulingReinforcements", "BIFROST BREAKOUT Plains - Fuling Reinforcements", "Goblin", Heightmap.Biome.Plains, 10f, 600f, 2, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9051, "CalmeNix_Land_Hatchling", "BIFROST BREAKOUT Land Flyer - Drake", "Hatchling", LandHatchlingCore, 4f, 720f, 1, 10f, 1, 1, 3f, 10f, 1f, 1000f, 0f, 99f, 1, 2, 25f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9052, "CalmeNix_Land_Volture", "BIFROST BREAKOUT Land Flyer - Volture", "Volture", LandVolture, 0.5f, 900f, 1, 10f, 1, 1, 3f, 5f, 1f, 1000f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),

    Define(9060, "CalmeNix_BlackForest_Greydwarf", "BIFROST BREAKOUT Black Forest - Greydwarf", "Greydwarf", Heightmap.Biome.BlackForest, 10f, 240f, 2, 10f, 1, 2, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: true),
    Define(9061, "CalmeNix_BlackForest_Skeleton", "BIFROST BREAKOUT Black Forest - Skeleton", "Skeleton", Heightmap.Biome.BlackForest, 10f, 300f, 2, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: false, night: true),
    Define(9062, "CalmeNix_BlackForest_Draugr", "BIFROST BREAKOUT Black Forest - Draugr", "Draugr", Heightmap.Biome.BlackForest, 8f, 360f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9063, "CalmeNix_BlackForest_Blob", "BIFROST BREAKOUT Black Forest - Blob", "Blob", Heightmap.Biome.BlackForest, 8f, 420f, 1, 20f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9070, "CalmeNix_Swamp_Skeleton", "BIFROST BREAKOUT Swamp - Skeleton Reinforcements", "Skeleton", Heightmap.Biome.Swamp, 5f, 600f, 2, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: false, night: true),
    Define(9071, "CalmeNix_Swamp_Draugr", "BIFROST BREAKOUT Swamp - Draugr Reinforcements", "Draugr", Heightmap.Biome.Swamp, 12f, 300f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9072, "CalmeNix_Swamp_Blob", "BIFROST BREAKOUT Swamp - Blob Reinforcements", "Blob", Heightmap.Biome.Swamp, 10f, 360f, 1, 20f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: true),
    Define(9073, "CalmeNix_Swamp_FulingInvasion", "BIFROST BREAKOUT Swamp - Fuling Invasion", "Goblin", Heightmap.Biome.Swamp, 12f, 300f, 2, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9074, "CalmeNix_Swamp_DraugrWarband", "BIFROST BREAKOUT Swamp - Draugr Warband", "Draugr_Elite", Heightmap.Biome.Swamp, 8f, 600f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9075, "CalmeNix_Swamp_SurtlingWarband", "BIFROST BREAKOUT Swamp - Surtling Warband", "Surtling", Heightmap.Biome.Swamp, 4f, 900f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 3, 3, 0f, day: false, night: true),
    Define(9076, "CalmeNix_Swamp_GoblinBruteWarband", "BIFROST BREAKOUT Swamp - Fuling Berserker Warband", "GoblinBrute", Heightmap.Biome.Swamp, 6f, 900f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),

    Define(9080, "CalmeNix_Meadows_WolfWildcard", "BIFROST BREAKOUT Meadows Wildcard - Wolf", "Wolf", Heightmap.Biome.Meadows, 1.5f, 600f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 1, 2, 25f, day: true, night: true),
    Define(9081, "CalmeNix_Meadows_FulingWildcard", "BIFROST BREAKOUT Meadows Wildcard - Fuling", "Goblin", Heightmap.Biome.Meadows, 2f, 1200f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9082, "CalmeNix_Meadows_LoxWildcard", "BIFROST BREAKOUT Meadows Wildcard - Lox", "Lox", Heightmap.Biome.Meadows, 1f, 1200f, 1, 100f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9083, "CalmeNix_Meadows_DeathsquitoWildcard", "BIFROST BREAKOUT Meadows Wildcard - Deathsquito", "Deathsquito", Heightmap.Biome.Meadows, 1f, 1200f, 1, 30f, 1, 1, 3f, 1f, 1f, 1000f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9084, "CalmeNix_Meadows_SeekerWildcard", "BIFROST BREAKOUT Meadows Wildcard - Seeker", "Seeker", Heightmap.Biome.Meadows, 1f, 1200f, 1, 30f, 1, 1, 6f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9085, "CalmeNix_Meadows_SeekerBruteWildcard", "BIFROST BREAKOUT Meadows Wildcard - Seeker Soldier", "SeekerBrute", Heightmap.Biome.Meadows, 0.5f, 1200f, 1, 40f, 1, 1, 12f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9086, "CalmeNix_Meadows_GjallWildcard", "BIFROST BREAKOUT Meadows Wildcard - Gjall", "Gjall", Heightmap.Biome.Meadows, 0.5f, 1200f, 1, 50f, 1, 1, 3f, 6f, 1f, 1000f, 0f, 90f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9087, "CalmeNix_Meadows_HatchlingWildcard", "BIFROST BREAKOUT Meadows Wildcard - Drake", "Hatchling", Heightmap.Biome.Meadows, 1f, 1200f, 1, 10f, 1, 1, 3f, 10f, 1f, 1000f, 0f, 99f, 1, 2, 25f, requiredGlobalKey: "defeated_bonemass", day: true, night: true),
    Define(9088, "CalmeNix_Meadows_Wraith", "BIFROST BREAKOUT Meadows Undead - Wraith", "Wraith", Heightmap.Biome.Meadows, 25f, 240f, 1, 20f, 1, 1, 3f, 50f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: false, night: true),
    Define(9089, "CalmeNix_Meadows_WraithPatrol", "BIFROST BREAKOUT Meadows Undead - Wraith Hunting Party", "Wraith", Heightmap.Biome.Meadows, 15f, 480f, 1, 40f, 1, 1, 3f, 50f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: false, night: true),
    Define(9090, "CalmeNix_Meadows_NightDraugr", "BIFROST BREAKOUT Meadows Night - Draugr", "Draugr", Heightmap.Biome.Meadows, 25f, 240f, 2, 15f, 1, 2, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: false, night: true),
    Define(9091, "CalmeNix_BlackForest_FenringHunt", "BIFROST BREAKOUT Black Forest Night - Fenring Hunting Pack", "Fenring", Heightmap.Biome.BlackForest, 35f, 240f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9092, "CalmeNix_Plains_FenringHunt", "BIFROST BREAKOUT Plains Night - Fenring Hunting Pack", "Fenring", Heightmap.Biome.Plains, 45f, 180f, 2, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9093, "CalmeNix_Mountain_CultistCoven", "BIFROST BREAKOUT Mountain Night - Cultist Bat Coven", "Fenring_Cultist", Heightmap.Biome.Mountain, 20f, 360f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9094, "CalmeNix_BlackForest_CultistCoven", "BIFROST BREAKOUT Black Forest Night - Cultist Bat Coven", "Fenring_Cultist", Heightmap.Biome.BlackForest, 25f, 360f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9095, "CalmeNix_Plains_CultistCoven", "BIFROST BREAKOUT Plains Night - Cultist Bat Coven", "Fenring_Cultist", Heightmap.Biome.Plains, 30f, 300f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9096, "CalmeNix_BlackForest_VileShaman", "BIFROST BREAKOUT Black Forest Night - Vile Shaman Pair", "Unbjorn", Heightmap.Biome.BlackForest, 60f, 180f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9097, "CalmeNix_Plains_VileShaman", "BIFROST BREAKOUT Plains Night - Vile Shaman Pair", "Unbjorn", Heightmap.Biome.Plains, 60f, 180f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9098, "CalmeNix_Ashlands_VileRitual", "BIFROST BREAKOUT Ashlands Night - Vile Ritual Beast", "Unbjorn", Heightmap.Biome.AshLands, 15f, 600f, 1, 45f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 3, 3, 0f, day: false, night: true),
    Define(9100, "CalmeNix_Plains_Day_Greydwarf", "BIFROST BREAKOUT Plains Day - Greydwarf", "Greydwarf", Heightmap.Biome.Plains, 10f, 240f, 2, 10f, 1, 2, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: false),
    Define(9101, "CalmeNix_Plains_Day_Draugr", "BIFROST BREAKOUT Plains Day - Draugr", "Draugr", Heightmap.Biome.Plains, 8f, 360f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: false),
    Define(9102, "CalmeNix_Plains_Day_Blob", "BIFROST BREAKOUT Plains Day - Blob", "Blob", Heightmap.Biome.Plains, 8f, 420f, 1, 20f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: false),
    Define(9103, "CalmeNix_Plains_Day_Bjorn", "BIFROST BREAKOUT Plains Day - Bjorn", "Bjorn", Heightmap.Biome.Plains, 5f, 600f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: false),
    Define(9104, "CalmeNix_Plains_Day_Troll", "BIFROST BREAKOUT Plains Day - Troll", "Troll", Heightmap.Biome.Plains, 4f, 720f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 3, 50f, day: true, night: false),
    Define(9105, "CalmeNix_Plains_Day_Seeker", "BIFROST BREAKOUT Plains Day - Seeker", "Seeker", Heightmap.Biome.Plains, 4f, 720f, 1, 30f, 1, 1, 6f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9106, "CalmeNix_Plains_Day_CharredTwitcher", "BIFROST BREAKOUT Plains Day - CharredTwitcher", "Charred_Twitcher", Heightmap.Biome.Plains, 0.75f, 480f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9107, "CalmeNix_Plains_Day_Abomination", "BIFROST BREAKOUT Plains Day - Abomination", "Abomination", Heightmap.Biome.Plains, 3f, 900f, 1, 30f, 1, 1, 3f, 0f, 1f, 1000f, 0f, 35f, 1, 2, 50f, day: true, night: false),
    Define(9108, "CalmeNix_Plains_Day_Lox", "BIFROST BREAKOUT Plains Day - Lox", "Lox", Heightmap.Biome.Plains, 3f, 900f, 3, 100f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9109, "CalmeNix_Plains_Day_Deathsquito", "BIFROST BREAKOUT Plains Day - Deathsquito", "Deathsquito", Heightmap.Biome.Plains, 4f, 600f, 1, 30f, 1, 1, 3f, 1f, 1f, 1000f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: false),
    Define(9110, "CalmeNix_Plains_Day_StoneGolem", "BIFROST BREAKOUT Plains Day - StoneGolem", "StoneGolem", Heightmap.Biome.Plains, 2f, 900f, 1, 10f, 1, 1, 4f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9111, "CalmeNix_Plains_Day_Asksvin", "BIFROST BREAKOUT Plains Day - Asksvin", "Asksvin", Heightmap.Biome.Plains, 0.375f, 900f, 1, 25f, 1, 1, 10f, 0.5f, 1f, 1000f, 0f, 45f, 1, 1, 0f, day: true, night: false),
    Define(9112, "CalmeNix_Plains_Day_CharredMelee", "BIFROST BREAKOUT Plains Day - CharredMelee", "Charred_Melee", Heightmap.Biome.Plains, 0.375f, 900f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9113, "CalmeNix_Plains_Day_SeekerBrute", "BIFROST BREAKOUT Plains Day - SeekerBrute", "SeekerBrute", Heightmap.Biome.Plains, 2f, 1200f, 1, 40f, 1, 1, 12f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9114, "CalmeNix_Plains_Day_Morgen", "BIFROST BREAKOUT Plains Day - Morgen", "Morgen_NonSleeping", Heightmap.Biome.Plains, 0.25f, 1200f, 1, 15f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),
    Define(9115, "CalmeNix_Plains_Day_Wolf", "BIFROST BREAKOUT Plains Day - Wolf", "Wolf", Heightmap.Biome.Plains, 1f, 900f, 1, 30f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 45f, 1, 2, 25f, day: true, night: false),
    Define(9116, "CalmeNix_Plains_Day_GoblinBruteWarband", "BIFROST BREAKOUT Plains Day - GoblinBruteWarband", "GoblinBrute", Heightmap.Biome.Plains, 12f, 600f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: false),

    Define(9120, "CalmeNix_Mountain_VileShaman", "BIFROST BREAKOUT Mountain Night - Vile Shaman Pair", "Unbjorn", Heightmap.Biome.Mountain, 40f, 240f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9121, "CalmeNix_Swamp_VileShaman", "BIFROST BREAKOUT Swamp Night - Vile Shaman Pair", "Unbjorn", Heightmap.Biome.Swamp, 35f, 300f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9122, "CalmeNix_Swamp_NightWraith", "BIFROST BREAKOUT Swamp Night - Wraith", "Wraith", Heightmap.Biome.Swamp, 25f, 240f, 1, 20f, 1, 1, 3f, 50f, 1f, 1000f, 0f, 35f, 1, 2, 50f, requiredGlobalKey: "defeated_bonemass", day: false, night: true),
    Define(9123, "CalmeNix_Mistlands_NightSeekerBrute", "BIFROST BREAKOUT Mistlands Night - Seeker Soldier Warband", "SeekerBrute", Heightmap.Biome.Mistlands, 20f, 420f, 1, 40f, 1, 1, 12f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: false, night: true),
    Define(9124, "CalmeNix_Mistlands_NightGhost", "BIFROST BREAKOUT Mistlands Night - Ghost Hunting Party", "Ghost", Heightmap.Biome.Mistlands, 8f, 600f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 3, 3, 0f, day: false, night: true),
    Define(9125, "CalmeNix_Ashlands_FenringHunt", "BIFROST BREAKOUT Ashlands Night - Fenring Hunting Pack", "Fenring", Heightmap.Biome.AshLands, 30f, 300f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9126, "CalmeNix_Ashlands_CultistCoven", "BIFROST BREAKOUT Ashlands Night - Cultist Bat Coven", "Fenring_Cultist", Heightmap.Biome.AshLands, 20f, 360f, 1, 40f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 2, 2, 0f, day: false, night: true),
    Define(9140, "CalmeNix_Ashlands_Preserved_Charred_Twitcher", "BIFROST BREAKOUT Ashlands - Preserved Charred_Twitcher", "Charred_Twitcher", Heightmap.Biome.AshLands, 0.6f, 480f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9141, "CalmeNix_Ashlands_Preserved_Asksvin", "BIFROST BREAKOUT Ashlands - Preserved Asksvin", "Asksvin", Heightmap.Biome.AshLands, 0.3f, 900f, 1, 25f, 1, 1, 10f, 0.5f, 1f, 1000f, 0f, 45f, 1, 1, 0f, day: true, night: true),
    Define(9142, "CalmeNix_Ashlands_Preserved_Charred_Melee", "BIFROST BREAKOUT Ashlands - Preserved Charred_Melee", "Charred_Melee", Heightmap.Biome.AshLands, 0.3f, 900f, 1, 10f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9143, "CalmeNix_Ashlands_Preserved_Morgen_NonSleeping", "BIFROST BREAKOUT Ashlands - Preserved Morgen_NonSleeping", "Morgen_NonSleeping", Heightmap.Biome.AshLands, 0.2f, 1200f, 1, 15f, 1, 1, 3f, 0.5f, 1f, 1000f, 0f, 35f, 1, 1, 0f, day: true, night: true),
    Define(9151, "Bifrost_Ocean_Growth", "BIFROST BREAKOUT Ocean - Growth", "BlobTar", Heightmap.Biome.Ocean, 8f, 600f, 1, 30f, 1, 1, 3f, 0f, -40f, -5f, 0f, 99f, 1, 1, 0f, requiredGlobalKey: "defeated_bonemass", day: true, night: true)
  };

  /// <summary>
  /// Keyed by the SpawnData objects themselves. BuildSpawnData fills it for every registered
  /// system, RemoveSpawnData and a failed build remove keys, and Shutdown clears it.
  /// </summary>
  private static readonly Dictionary<SpawnSystem.SpawnData, NativeSpawnDefinition> DefinitionsBySpawnData =
      new Dictionary<SpawnSystem.SpawnData, NativeSpawnDefinition>();
  /// <summary>
  /// Filled only by Initialize. The ordinal comparer means a template id read from a ZDO must match
  /// the stored id exactly, including case.
  /// </summary>
  private static readonly Dictionary<string, NativeSpawnDefinition> DefinitionsByTemplate =
      new Dictionary<string, NativeSpawnDefinition>(StringComparer.Ordinal);
}
