/*
 * Builds and maintains a server-side encounter near the start location: a Leviathan held in the
 * sky above a ground anchor, supported by a three-times-scaled infested-tree location placed 30 m
 * along the layout's local +X axis. A polling coroutine waits for the server and gathers persisted
 * network objects by prefab name. It then resolves one stored altar layout, which is an anchor
 * plus a yaw kept in a world global key. If the collapse sequence has already started, it hands
 * the encounter to recovery. Otherwise it keeps the nearest marked Leviathan and support, destroys
 * duplicates and marked leftovers, and spawns or moves the pair. Every object it owns carries ZDO
 * tags for marker, role, encounter token, anchor and layout version, and later load callbacks use
 * those tags, together with keeper ids and flags held in static fields, to reconfigure,
 * deduplicate and scale objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvdeZo.BifrostBreakout;

/// <summary>
/// All state is static and shared by the polling pass, EnsureSkygraveEncounter and the load-time
/// callbacks. OnZoneSystemAwake clears it through ResetWorldRuntimeState, so keeper ids and
/// once-only log flags from an earlier ZoneSystem are not reused.
/// </summary>
internal static class SkyLeviathanPrototypeSystem
{
    internal const string LeviathanPrefabName = "Leviathan";
    internal const string SupportLocationName = "InfestedTree01";
    /// <summary>
    /// The support carrier ZDOs collected under this prefab name can hold either the root role or
    /// the tar role, so the spawn pass culls both from the same list.
    /// </summary>
    internal const string SupportCarrierPrefabName = "LocationProxy";
    internal const string LegacySupportPrefabName = "SwampTree2";
    internal const string LegacyRootPrefabName = "YggdrasilRoot";
    internal const string StartLocationName = "StartTemple";
    /// <summary>
    /// A ZDO counts as owned here only when this bool is true; both HasRole overloads and
    /// ConfigureLoadedObject check it before reading the role.
    /// </summary>
    internal const string MarkerKey = "Bifrost.SkyLeviathanPrototype";
    internal const string RoleKey = "Bifrost.SkyLeviathanPrototypeRole";
    internal const string AnchorKey = "Bifrost.SkyLeviathanPrototypeAnchor";
    internal const string SupportPartKey = "Bifrost.SkyLeviathanSupportPart";
    /// <summary>
    /// An empty or missing value under this key is treated as AltarEncounterToken by the
    /// token-aware HasRole and by ConfigureLoadedObject, so untagged objects belong to the altar
    /// encounter.
    /// </summary>
    internal const string EncounterKey = "Bifrost.SkygraveEncounter";
    internal const string EncounterAnchorKey = "Bifrost.SkygraveAnchor";
    /// <summary>
    /// World global key set after a successful spawn. The polling pass carries on past its first
    /// gate only when this key exists or the altar encounter has already started.
    /// </summary>
    internal const string SpawnedWorldKey = "bifrost_sky_leviathan_prototype_spawned";
    /// <summary>
    /// World global key whose value is "x,y,z,yaw" written by SaveAltarLayout; once present, every
    /// layout calculation reuses it instead of reading the terrain again.
    /// </summary>
    internal const string AltarLayoutWorldKey = "bifrost_skygrave_altar_layout";
    /// <summary>
    /// Integer stamped on owned ZDOs. Values below CurrentLayoutVersion, including a missing value
    /// read as 0, cause supports to be rebuilt and Leviathans to be snapped back into place.
    /// </summary>
    internal const string LayoutVersionKey = "Bifrost.SkyLeviathanPrototypeLayout";
    internal const string AltarEncounterToken = "altar";
    internal const string LeviathanRole = "leviathan";
    internal const string RootRole = "root_ramp";
    internal const string TarRole = "skygrave_tar";
    private const string LegacyTreeRole = "mooring_tree";
    private const int CurrentLayoutVersion = 17;

    /// <summary>
    /// Distances from the stones, tried in this order. TryFindRampBase tests 16 angles at each
    /// distance before moving to the next one.
    /// </summary>
    private static readonly float[] CandidateDistances = [58f, 50f, 66f, 42f, 74f];

    private const float PreferredDistanceFromStones = 58f;
    /// <summary>
    /// The Leviathan sits this far above the anchor, and the anchor's y is the ground height found
    /// for the ramp base, so the height is measured from the ground.
    /// </summary>
    private const float SkyHeight = 55f;
    private const float SupportLocalOffset = 30f; // Horizontal only; the root settles on local terrain.
    private const float LeviathanLocalYaw = 90f;
    /// <summary>
    /// Used both to push spawned support roots away from the anchor and to scale them, and to scale
    /// a proxy's location instance in ConfigureLocationProxy.
    /// </summary>
    private const float SupportScale = 3f;
    private const float LeviathanScale = 1f;
    /// <summary>
    /// Interval between polling attempts; failed readiness, zone-load or layout checks wait this
    /// long before trying again.
    /// </summary>
    private const float RetrySeconds = 2f;

    private static ManualLogSource? _log;
    /// <summary>
    /// The MonoBehaviour that runs every coroutine here; while it is null, nothing can be started
    /// or restarted.
    /// </summary>
    private static MonoBehaviour? _host;
    private static Coroutine? _spawnRoutine;
    private static bool _loggedColliderLayers;
    private static bool _loggedSupportGeometry;
    private static bool _loggedNetworkSupportProxy;
    /// <summary>
    /// Set after recovery or a successful spawn. IsNonKeeper returns false until this is set, so
    /// late-loaded duplicates are not removed before the keepers are known.
    /// </summary>
    private static bool _recoveryComplete;
    /// <summary>
    /// Ids of the chosen Leviathan and support ZDOs. IsNonKeeper compares late-loaded marked
    /// objects against them.
    /// </summary>
    private static ZDOID? _leviathanKeeperId;
    private static ZDOID? _rootKeeperId;
    /// <summary>
    /// Name of the support location's soft-referenced prefab. It is hashed into the spawn seed and
    /// passed to LocationProxy.SetLocation, so it must be set before PrepareOrSpawnSupport creates
    /// a carrier.
    /// </summary>
    private static string? _supportRuntimeName;
    private static ZoneSystem.ZoneLocation? _supportLocation;
    /// <summary>
    /// Encounter tokens whose authored layout has already been logged; HashSet.Add returning false
    /// suppresses repeated log lines.
    /// </summary>
    private static readonly HashSet<string> LoggedAuthoredLayouts = new(StringComparer.Ordinal);
    /// <summary>
    /// Reflection handle for LocationProxy's non-public instance field, read by
    /// ConfigureLocationProxy to reach the spawned location object.
    /// </summary>
    private static readonly FieldInfo? LocationProxyInstanceField =
        AccessTools.Field(typeof(LocationProxy), "m_instance");

    /// <summary>
    /// Stores the coroutine host and logger, then starts the first polling pass right away.
    /// </summary>
    internal static void Initialize(MonoBehaviour host, ManualLogSource log)
    {
        _host = host;
        _log = log;
        if (_host != null)
        {
            _spawnRoutine = _host.StartCoroutine(SpawnWhenReady());
        }
    }

    /// <summary>
    /// Stops any running pass and resets both this system's per-world state and the collapse
    /// system's runtime state before starting a fresh pass. Without the reset, keeper ids from a
    /// previous world would make IsNonKeeper delete valid objects.
    /// </summary>
    internal static void OnZoneSystemAwake()
    {
        if (_host == null)
        {
            return;
        }

        if (_spawnRoutine != null)
        {
            _host.StopCoroutine(_spawnRoutine);
        }

        SkyLeviathanCollapseSystem.ResetRuntimeState();
        ResetWorldRuntimeState();
        _spawnRoutine = _host.StartCoroutine(SpawnWhenReady());
        _log?.LogInfo("Sky Leviathan prototype restarted its per-world spawn/recovery pass for the active ZoneSystem.");
    }

    /// <summary>
    /// Clears the same state as ResetWorldRuntimeState and also drops the host and logger, so later
    /// calls to Initialize are needed before anything runs again.
    /// </summary>
    internal static void Shutdown()
    {
        if (_host != null && _spawnRoutine != null)
        {
            _host.StopCoroutine(_spawnRoutine);
        }

        _spawnRoutine = null;
        _loggedColliderLayers = false;
        _loggedSupportGeometry = false;
        _loggedNetworkSupportProxy = false;
        _recoveryComplete = false;
        _leviathanKeeperId = null;
        _rootKeeperId = null;
        _supportRuntimeName = null;
        _supportLocation = null;
        LoggedAuthoredLayouts.Clear();
        _host = null;
        _log = null;
    }

    /// <summary>
    /// Resets per-world data but keeps _host and _log. The caller is expected to have stopped the
    /// running coroutine already, since only the handle is cleared here.
    /// </summary>
    private static void ResetWorldRuntimeState()
    {
        _spawnRoutine = null;
        _loggedColliderLayers = false;
        _loggedSupportGeometry = false;
        _loggedNetworkSupportProxy = false;
        _recoveryComplete = false;
        _leviathanKeeperId = null;
        _rootKeeperId = null;
        _supportRuntimeName = null;
        _supportLocation = null;
        LoggedAuthoredLayouts.Clear();
    }

    /// <summary>
    /// Polls every RetrySeconds until the server is ready and the stones' zone is loaded. It then
    /// does one recovery or spawn attempt, and most outcomes end the coroutine with yield break.
    /// Only layout or readiness problems loop back for another try.
    /// </summary>
    private static IEnumerator SpawnWhenReady()
    {
        while (true)
        {
            yield return new WaitForSeconds(RetrySeconds);
            // ServerReady requires a server and all four game singletons, so the instance
            // dereferences below depend on this check.
            if (!ServerReady())
            {
                continue;
            }

            // Recover an interrupted sequence before generation's once-per-world/iteration gate can block it.
            if (!ZoneSystem.instance.GetGlobalKey(SpawnedWorldKey)
                && !SkyLeviathanCollapseSystem.HasStarted(AltarEncounterToken))
            {
                // When neither the spawned key nor a started sequence exists, the pass ends here
                // and does nothing for this world.
                yield break;
            }

            // The zone holding the stones must be loaded, since ground-height and biome sampling
            // in the layout search need loaded terrain there.
            if (!TryGetSacrificialStones(out Vector3 stonesPosition) || !ZoneSystem.instance.IsZoneLoaded(stonesPosition))
            {
                continue;
            }

            GameObject? leviathanPrefab = ZNetScene.instance.GetPrefab(LeviathanPrefabName);
            ZoneSystem.ZoneLocation? supportLocation =
                FindLocation(ZoneSystem.instance.m_locations, SupportLocationName);
            if (supportLocation != null)
            {
                // The location and its runtime name are cached for PrepareOrSpawnSupport,
                // SpawnFullSupportLocation and EnsureSkygraveEncounter.
                _supportLocation = supportLocation;
                _supportRuntimeName = supportLocation.m_prefab.Name;
            }

            if (leviathanPrefab == null
                || supportLocation == null
                || string.IsNullOrEmpty(_supportRuntimeName)
                || ZoneSystem.instance.m_locationProxyPrefab == null)
            {
                // The nested conditional names only the first missing dependency, checked in
                // order: Leviathan prefab, location, runtime name, then proxy prefab.
                _log?.LogError("Sky Leviathan prototype could not spawn because " +
                    (leviathanPrefab == null ? "vanilla Leviathan"
                    : supportLocation == null ? "vanilla location InfestedTree01"
                    : string.IsNullOrEmpty(_supportRuntimeName) ? "the infested-tree runtime identity" : "the vanilla LocationProxy carrier") +
                    " is unavailable.");
                yield break;
            }

            // Each list is filled over several frames by CollectPrefabZdos. Yielding the nested
            // enumerator makes Unity finish each collection before the next one starts.
            List<ZDO> leviathanZdos = [];
            List<ZDO> supportCarrierZdos = [];
            List<ZDO> legacySupportZdos = [];
            List<ZDO> legacyRootZdos = [];
            List<ZDO> yggAccessTreeZdos = [];
            yield return CollectPrefabZdos(LeviathanPrefabName, leviathanZdos);
            yield return CollectPrefabZdos(SupportCarrierPrefabName, supportCarrierZdos);
            yield return CollectPrefabZdos(LegacySupportPrefabName, legacySupportZdos);
            yield return CollectPrefabZdos(LegacyRootPrefabName, legacyRootZdos);
            yield return CollectPrefabZdos("YggaShoot2", yggAccessTreeZdos);

            // The layout is resolved before culling because the keeper choice depends on the
            // target positions. Once a layout has been stored, this call always succeeds.
            if (!TryResolveAltarLayout(
                    stonesPosition,
                    leviathanZdos,
                    out Vector3 rootPosition,
                    out Vector3 leviathanPosition,
                    out Quaternion rootRotation,
                    out Quaternion leviathanRotation))
            {
                _log?.LogWarning("Sky Leviathan prototype is waiting for suitable Meadows ground near the Sacrificial Stones.");
                continue;
            }

            // A started sequence owns its objects, so this pass only delegates to RecoverIfNeeded
            // with the resolved positions and never spawns or culls.
            if (SkyLeviathanCollapseSystem.HasStarted(AltarEncounterToken))
            {
                yield return SkyLeviathanCollapseSystem.RecoverIfNeeded(
                    AltarEncounterToken,
                    rootPosition,
                    leviathanPosition,
                    _log);
                _recoveryComplete = true;
                yield break;
            }

            ZDO? leviathanKeeper = SelectKeeperAndCull(
                leviathanZdos,
                LeviathanRole,
                AltarEncounterToken,
                leviathanPosition,
                out int duplicateLeviathans);

            // Tar-marked carriers are destroyed before the root keeper is chosen. Because
            // DestroyAllMarked leaves them in the list, SelectKeeperAndCull then sees them without
            // the root role and skips them.
            int cullTar = DestroyAllMarked(supportCarrierZdos, TarRole);
            ZDO? rootKeeper = SelectKeeperAndCull(
                supportCarrierZdos,
                RootRole,
                AltarEncounterToken,
                rootPosition,
                out int duplicateSupports);
            // A root keeper stamped with an older layout version is destroyed and counted as a
            // duplicate. PrepareOrSpawnSupport then builds a fresh carrier and full location,
            // because small moves do not rescale the location.
            if (rootKeeper != null && rootKeeper.GetInt(LayoutVersionKey, 0) < CurrentLayoutVersion)
            {
                DestroyMarkedZdo(rootKeeper);
                rootKeeper = null;
                duplicateSupports++;
            }
            int legacyTreesCleaned = DestroyAllMarked(legacySupportZdos, RootRole);
            int legacyRootsCleaned = DestroyAllMarked(legacyRootZdos, RootRole);
            int legacyAccessTreesCleaned = DestroyAllMarked(yggAccessTreeZdos, LegacyTreeRole);
            // The value only switches the log wording between "Upgraded" and "Spawned"; it does
            // not change the spawn path.
            bool existed = leviathanKeeper != null
                || rootKeeper != null
                || legacyTreesCleaned > 0
                || legacyRootsCleaned > 0
                || legacyAccessTreesCleaned > 0
                || cullTar > 0
                || ZoneSystem.instance.GetGlobalKey(SpawnedWorldKey);

            try
            {
                // The support is prepared before the Leviathan. A null result is fine when a
                // keeper exists but is not loaded, because the keeper's ZDO was still updated.
                GameObject? support = PrepareOrSpawnSupport(
                    rootKeeper,
                    rootPosition,
                    rootRotation,
                    AltarEncounterToken);
                GameObject? leviathan = PrepareOrSpawn(
                    leviathanKeeper: leviathanKeeper,
                    prefab: leviathanPrefab,
                    LeviathanRole,
                    leviathanPosition,
                    leviathanRotation,
                    AltarEncounterToken,
                    rootPosition);

                // Fails when neither an existing ZDO nor a newly marked object exists for one of
                // the pair, which happens when Mark found no valid ZDO on a fresh instance.
                if ((support == null && rootKeeper == null) || (leviathan == null && leviathanKeeper == null))
                {
                    throw new InvalidOperationException("spawned object did not create a persistent ZDO");
                }

                // GetZdoId prefers the existing keeper's id over the new object's id, so the id
                // matches the ZDO that was kept.
                _rootKeeperId = GetZdoId(rootKeeper, support);
                _leviathanKeeperId = GetZdoId(leviathanKeeper, leviathan);
                _recoveryComplete = true;

                // Only loaded objects can be configured now; unloaded keepers are configured later
                // by the load callbacks when their instances appear.
                if (support != null)
                {
                    ConfigureLoadedObject(support);
                }

                if (leviathan != null)
                {
                    ConfigureLoadedObject(leviathan);
                }

                SkygraveSystem.EnsureSummitAbomination(AltarEncounterToken, leviathan);
                // The spawned key is set only after both objects resolved, so a throw above leaves
                // it unset for this world.
                ZoneSystem.instance.SetGlobalKey(SpawnedWorldKey);
                _log?.LogInfo((existed ? "Upgraded" : "Spawned") +
                    " Sky Leviathan 3x infested-tree prototype near the Sacrificial Stones: support " +
                    FormatPosition(rootPosition) + ", Leviathan " +
                    FormatPosition(leviathan != null ? leviathan.transform.position : leviathanPosition) +
                    ", height " + SkyHeight.ToString("0.#") + "m origin height, full scale; removed " +
                    duplicateLeviathans + " duplicate Leviathan(s), " + duplicateSupports +
                    " duplicate/outdated location carrier(s), " + legacyTreesCleaned +
                    " legacy SwampTree2 support(s), " + legacyRootsCleaned +
                    " legacy Yggdrasil root(s), " + legacyAccessTreesCleaned +
                    " legacy access tree(s), " + cullTar +
                    " retired Skygrave tar fixture(s). No custom bobbing is active.");
                yield break;
            }
            catch (Exception exception)
            {
                _log?.LogError("Sky Leviathan prototype spawn failed: " + exception.Message);
                yield break;
            }
        }
    }

    /// <summary>
    /// Chooses a ground anchor near the stones and faces the layout so its local +X axis points
    /// away from them. Example: with the anchor due +X of the stones, outward is (1,0,0), inward is
    /// (0,0,1), and the yaw is 0, so local +X points outward.
    /// </summary>
    private static bool TryCalculateLayout(
        Vector3 stones,
        out Vector3 rootPosition,
        out Vector3 leviathanPosition,
        out Quaternion rootRotation,
        out Quaternion leviathanRotation)
    {
        if (!TryFindRampBase(stones, out Vector3 anchor))
        {
            // All outputs must be assigned before returning false; identity values mark a failed
            // result.
            rootPosition = Vector3.zero;
            leviathanPosition = Vector3.zero;
            rootRotation = Quaternion.identity;
            leviathanRotation = Quaternion.identity;
            return false;
        }

        Vector3 outward = anchor - stones;
        outward.y = 0f;
        // An anchor almost on top of the stones has no usable direction, so world +X is used
        // instead.
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = Vector3.right;
        }

        outward.Normalize();

        // Rotates outward 90 degrees about Y. The root yaw therefore equals the outward heading
        // minus 90, which makes local +X, and the support 30 m out along it, point away from the
        // stones.
        Vector3 inward = new(-outward.z, 0f, outward.x);
        float yaw = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;
        rootRotation = Quaternion.Euler(0f, yaw, 0f);
        rootPosition = GetAuthoredSupportPosition(anchor, rootRotation, "TarPit1");

        leviathanPosition = anchor + Vector3.up * SkyHeight;
        // Adding LeviathanLocalYaw returns the Leviathan to the outward heading, so it faces away
        // from the stones.
        leviathanRotation = rootRotation * Quaternion.Euler(0f, LeviathanLocalYaw, 0f);
        return true;
    }

    /// <summary>
    /// Returns a single layout from one of three sources, checked in order: the stored global key,
    /// an already marked altar Leviathan, or a new terrain search. The last two are stored at once,
    /// so later calls read the same layout.
    /// </summary>
    private static bool TryResolveAltarLayout(
        Vector3 stones,
        List<ZDO> leviathanZdos,
        out Vector3 rootPosition,
        out Vector3 leviathanPosition,
        out Quaternion rootRotation,
        out Quaternion leviathanRotation)
    {
        if (!TryLoadAltarLayout(out Vector3 anchor, out rootRotation))
        {
            ZDO? marked = leviathanZdos.FirstOrDefault(zdo =>
                HasRole(zdo, LeviathanRole, AltarEncounterToken));
            if (marked != null)
            {
                Vector3 markedLeviathan = marked.GetPosition();
                leviathanPosition = markedLeviathan;
                // Reverses the layout rules from the Leviathan's pose. Example: a Leviathan at y
                // 80 with yaw 30 gives an anchor at y 25 and a root yaw of Repeat(30 - 90, 360) =
                // 300.
                anchor = markedLeviathan - Vector3.up * SkyHeight;
                float yaw = Mathf.Repeat(
                    marked.GetRotation().eulerAngles.y - LeviathanLocalYaw,
                    360f);
                rootRotation = Quaternion.Euler(0f, yaw, 0f);
                SaveAltarLayout(anchor, rootRotation, "existing marked Leviathan");
            }
            else
            {
                if (!TryCalculateLayout(
                        stones,
                        out rootPosition,
                        out leviathanPosition,
                        out rootRotation,
                        out leviathanRotation))
                {
                    return false;
                }

                // The anchor is recovered from leviathanPosition rather than taken from the
                // terrain result, so the vertical offset matches the one used at the end of this
                // method.
                anchor = leviathanPosition - Vector3.up * SkyHeight;
                SaveAltarLayout(anchor, rootRotation, "initial terrain selection");
            }
        }

        // Every branch rebuilds all four outputs from anchor and rotation alone, so stored,
        // recovered and new layouts give identical geometry.
        rootPosition = GetAuthoredSupportPosition(anchor, rootRotation, string.Empty);
        leviathanPosition = anchor + Vector3.up * SkyHeight;
        leviathanRotation = rootRotation * Quaternion.Euler(0f, LeviathanLocalYaw, 0f);
        return true;
    }

    /// <summary>
    /// Expects exactly four invariant-culture floats. A missing key gives a null value, which
    /// becomes an empty string that splits into one piece, so the method returns false with zero
    /// and identity outputs.
    /// </summary>
    private static bool TryLoadAltarLayout(out Vector3 anchor, out Quaternion rotation)
    {
        anchor = Vector3.zero;
        rotation = Quaternion.identity;
        if (ZoneSystem.instance == null)
        {
            return false;
        }

        ZoneSystem.instance.GetGlobalKey(AltarLayoutWorldKey, out string encoded);
        string[] pieces = (encoded ?? string.Empty).Split(',');
        if (pieces.Length != 4 ||
            !float.TryParse(
                pieces[0],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float x) ||
            !float.TryParse(
                pieces[1],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float y) ||
            !float.TryParse(
                pieces[2],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float z) ||
            !float.TryParse(
                pieces[3],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float degrees))
        {
            return false;
        }

        anchor = new Vector3(x, y, z);
        rotation = Quaternion.Euler(0f, degrees, 0f);
        return true;
    }

    private static void SaveAltarLayout(Vector3 anchor, Quaternion rotation, string source)
    {
        if (ZoneSystem.instance == null)
        {
            return;
        }

        // The round-trip "R" format and the invariant culture let TryLoadAltarLayout parse back
        // the exact floats without a locale-specific decimal comma breaking the comma split.
        string encoded = anchor.x.ToString("R", CultureInfo.InvariantCulture) + "," +
            anchor.y.ToString("R", CultureInfo.InvariantCulture) + "," +
            anchor.z.ToString("R", CultureInfo.InvariantCulture) + "," +
            rotation.eulerAngles.y.ToString("R", CultureInfo.InvariantCulture);
        // Stored as the key name, a space, and the encoded value, which is the value part that
        // TryLoadAltarLayout reads back by key name.
        ZoneSystem.instance.SetGlobalKey(AltarLayoutWorldKey + " " + encoded);
        _log?.LogInfo(
            "Persisted immutable altar Skygrave anchor " + FormatPosition(anchor) +
            " at yaw " + rotation.eulerAngles.y.ToString("0.#") +
            " degrees from " + source + ".");
    }

    /// <summary>
    /// Prefers the location icon position and falls back to the start location instance closest to
    /// the world origin. It returns false when neither lookup finds the start location.
    /// </summary>
    private static bool TryGetSacrificialStones(out Vector3 position)
    {
        position = Vector3.zero;
        if (ZoneSystem.instance.GetLocationIcon(StartLocationName, out position))
        {
            return true;
        }

        if (ZoneSystem.instance.FindClosestLocation(
                StartLocationName,
                Vector3.zero,
                out ZoneSystem.LocationInstance location))
        {
            position = location.m_position;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Samples points on rings around the stones and takes the first one that has ground more than
    /// 1.5 m above water in the Meadows biome. Failing that, it tries the point 58 m along world
    /// +X, where it only requires ground more than 0.5 m above water.
    /// </summary>
    private static bool TryFindRampBase(Vector3 stones, out Vector3 position)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        foreach (float distance in CandidateDistances)
        {
            for (int index = 0; index < 16; index++)
            {
                // The 137.5 degree step spreads the 16 samples around the ring: index 0 is at 35
                // degrees, 1 at 172.5, 2 at 310, 3 at 447.5 (that is, 87.5). Sin and Cos put 0
                // degrees on world +Z and 90 degrees on +X.
                float angle = (35f + index * 137.5f) * Mathf.Deg2Rad;
                Vector3 candidate = stones + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                if (!ZoneSystem.instance.GetGroundHeight(candidate, out float height))
                {
                    continue;
                }

                candidate.y = height;
                if (height > water + 1.5f && WorldGenerator.instance != null &&
                    WorldGenerator.instance.GetBiome(candidate) == Heightmap.Biome.Meadows)
                {
                    position = candidate;
                    return true;
                }
            }
        }

        // The fallback skips the biome check, so it can return an anchor outside Meadows.
        position = stones + Vector3.right * PreferredDistanceFromStones;
        if (!ZoneSystem.instance.GetGroundHeight(position, out float fallbackHeight))
        {
            return false;
        }

        position.y = fallbackHeight;
        return fallbackHeight > water + 0.5f;
    }

    /// <summary>
    /// Clears the list, then fetches ZDOs for one prefab in chunks, yielding one frame between
    /// chunks. After 4096 chunks it logs and stops, leaving the list with whatever it has collected
    /// so far.
    /// </summary>
    private static IEnumerator CollectPrefabZdos(string prefabName, List<ZDO> result)
    {
        result.Clear();
        int sectorIndex = 0;
        int steps = 0;
        while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, result, ref sectorIndex))
        {
            if (++steps > 4096)
            {
                _log?.LogError("Sky Leviathan prototype ZDO recovery exceeded its safety limit for " + prefabName + ".");
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Keeps the matching ZDO closest to targetPosition by squared distance and destroys every
    /// other ZDO with the same role and token. Ties keep the earlier entry; non-matching ZDOs are
    /// left alone, and the method returns null when nothing matches.
    /// </summary>
    private static ZDO? SelectKeeperAndCull(
        List<ZDO> candidates,
        string role,
        string encounterToken,
        Vector3 targetPosition,
        out int duplicatesRemoved)
    {
        duplicatesRemoved = 0;
        ZDO? keeper = null;
        float bestDistance = float.MaxValue;
        for (int index = 0; index < candidates.Count; index++)
        {
            ZDO zdo = candidates[index];
            if (!HasRole(zdo, role, encounterToken))
            {
                continue;
            }

            float distance = (zdo.GetPosition() - targetPosition).sqrMagnitude;
            if (keeper == null || distance < bestDistance)
            {
                keeper = zdo;
                bestDistance = distance;
            }
        }

        for (int index = 0; index < candidates.Count; index++)
        {
            ZDO zdo = candidates[index];
            if (zdo == null || ReferenceEquals(zdo, keeper))
            {
                continue;
            }

            if (HasRole(zdo, role, encounterToken))
            {
                DestroyMarkedZdo(zdo);
                duplicatesRemoved++;
            }
        }

        return keeper;
    }

    /// <summary>
    /// Destroys every entry carrying the role regardless of encounter token and returns the count.
    /// The list itself is not changed, so destroyed entries remain in it.
    /// </summary>
    private static int DestroyAllMarked(List<ZDO> candidates, string role)
    {
        int destroyed = 0;
        for (int index = 0; index < candidates.Count; index++)
        {
            ZDO zdo = candidates[index];
            if (!HasRole(zdo, role))
            {
                continue;
            }

            DestroyMarkedZdo(zdo);
            destroyed++;
        }

        return destroyed;
    }

    private static bool HasRole(ZDO? zdo, string role)
    {
        return zdo != null &&
               zdo.GetBool(MarkerKey) &&
               string.Equals(zdo.GetString(RoleKey, string.Empty), role, StringComparison.Ordinal);
    }

    /// <summary>
    /// A ZDO with no encounter token is treated as belonging to the altar encounter, so untagged
    /// objects match only AltarEncounterToken.
    /// </summary>
    private static bool HasRole(ZDO? zdo, string role, string encounterToken)
    {
        if (!HasRole(zdo, role))
        {
            return false;
        }

        string token = zdo!.GetString(EncounterKey, string.Empty);
        if (string.IsNullOrEmpty(token))
        {
            token = AltarEncounterToken;
        }

        return string.Equals(token, encounterToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// A loaded instance is destroyed through the scene after taking ownership, so the network view
    /// and its ZDO are removed together; an unloaded ZDO is destroyed directly.
    /// </summary>
    private static void DestroyMarkedZdo(ZDO? zdo)
    {
        if (zdo == null)
        {
            return;
        }

        ZNetView? loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (loaded != null && loaded.IsValid())
        {
            if (!loaded.IsOwner())
            {
                loaded.ClaimOwnership();
            }

            ZNetScene.instance.Destroy(loaded.gameObject);
            return;
        }

        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>
    /// With a keeper, it rewrites the keeper's tags and pose in the ZDO and moves the loaded
    /// instance if there is one, returning null otherwise. Without a keeper, it instantiates the
    /// prefab and tags it, returning null when the instance has no valid ZDO.
    /// </summary>
    private static GameObject? PrepareOrSpawn(
        ZDO? leviathanKeeper,
        GameObject prefab,
        string role,
        Vector3 position,
        Quaternion rotation,
        string encounterToken,
        Vector3 encounterAnchor)
    {
        if (leviathanKeeper != null)
        {
            leviathanKeeper.Set(MarkerKey, true);
            leviathanKeeper.Set(RoleKey, role);
            // The object anchor is the Leviathan's own position, while EncounterAnchorKey stores
            // the support position passed as encounterAnchor.
            leviathanKeeper.Set(AnchorKey, position);
            leviathanKeeper.Set(LayoutVersionKey, CurrentLayoutVersion);
            leviathanKeeper.Set(EncounterKey, encounterToken);
            leviathanKeeper.Set(EncounterAnchorKey, encounterAnchor);
            leviathanKeeper.SetPosition(position);
            leviathanKeeper.SetRotation(rotation);
            ZNetView? loaded = ZNetScene.instance.FindInstance(leviathanKeeper);
            if (loaded != null && loaded.IsValid())
            {
                ApplyTransform(loaded.gameObject, position, rotation);
                return loaded.gameObject;
            }

            return null;
        }

        GameObject spawned = Object.Instantiate(prefab, position, rotation);
        if (!Mark(spawned, role, position, encounterToken, encounterAnchor))
        {
            return null;
        }

        ApplyTransform(spawned, position, rotation);
        return spawned;
    }

    /// <summary>
    /// Either re-tags and moves an existing root carrier, or creates a new proxy carrier and a
    /// scaled full location for it. For the root, the object anchor and the encounter anchor are
    /// both the carrier's own position.
    /// </summary>
    private static GameObject? PrepareOrSpawnSupport(
        ZDO? rootKeeper,
        Vector3 position,
        Quaternion rotation,
        string encounterToken)
    {
        if (rootKeeper != null)
        {
            rootKeeper.Set(MarkerKey, true);
            rootKeeper.Set(RoleKey, RootRole);
            rootKeeper.Set(AnchorKey, position);
            rootKeeper.Set(LayoutVersionKey, CurrentLayoutVersion);
            rootKeeper.Set(EncounterKey, encounterToken);
            rootKeeper.Set(EncounterAnchorKey, position);
            rootKeeper.SetPosition(position);
            rootKeeper.SetRotation(rotation);
            ZNetView? loaded = ZNetScene.instance.FindInstance(rootKeeper);
            if (loaded != null && loaded.IsValid())
            {
                ApplyTransform(loaded.gameObject, position, rotation);
                return loaded.gameObject;
            }

            return null;
        }

        GameObject carrier = Object.Instantiate(
            ZoneSystem.instance.m_locationProxyPrefab,
            position,
            rotation);
        if (!Mark(carrier, RootRole, position, encounterToken, position))
        {
            return null;
        }

        ApplyTransform(carrier, position, rotation);
        LocationProxy proxy = carrier.GetComponent<LocationProxy>();
        if (proxy == null)
        {
            throw new InvalidOperationException("vanilla LocationProxy prefab has no LocationProxy component");
        }

        // Combines the runtime name hash with the position rounded to 0.1 m. Example: x 12.34
        // gives 123; z -5.06 gives -51, shifted to -102; the seed is the hash XOR (123 XOR -102).
        int seed = _supportRuntimeName!.GetStableHashCode() ^
            (Mathf.RoundToInt(position.x * 10f) ^
             (Mathf.RoundToInt(position.z * 10f) << 1));
        // Clears matching objects near the position before the spawn, so the transform snapshot
        // taken next excludes them and they are never scaled twice.
        CleanupPreviousFullSupport(position);
        SpawnFullSupportLocation(seed, position, rotation, encounterToken);
        // The proxy gets the same seed as the full spawn just done, so both build from identical
        // seeded input.
        proxy.SetLocation(_supportRuntimeName, seed, true);
        return carrier;
    }

    /// <summary>
    /// Loads and pins the location asset, spawns it in full mode, and scales whatever new objects
    /// appeared. Throws when no new object could be scaled; the hold is released in every case.
    /// </summary>
    private static void SpawnFullSupportLocation(
        int seed,
        Vector3 position,
        Quaternion rotation,
        string encounterToken)
    {
        if (_supportLocation == null)
        {
            throw new InvalidOperationException(
                "InfestedTree01 location definition is unavailable");
        }

        // Keep the SoftReference asset and every dependency alive until all
        // deferred children have been instantiated and scaled synchronously.
        SoftReference<GameObject> reference = _supportLocation.m_prefab;
        reference.Load();
        reference.WaitForLoadToComplete();
        reference.HoldReference();
        try
        {
            if (reference.Asset == null)
            {
                throw new InvalidOperationException(
                    "InfestedTree01 SoftReference could not be loaded");
            }

            // Instance ids of every transform before the spawn; anything not in this set
            // afterwards is taken to be part of the new location.
            HashSet<int> before = SnapshotTransformIds();
            BifrostSurfaceSeekerNestOriginalSpawnPatch.SpawnOriginal(
                ZoneSystem.instance,
                _supportLocation,
                seed,
                position,
                rotation,
                ZoneSystem.SpawnMode.Full,
                null,
                false);
            ScaleNewSupportObjects(
                before,
                position,
                encounterToken,
                out int scaledRoots,
                out int markedViews,
                out string scaledNames);
            if (scaledRoots == 0)
            {
                throw new InvalidOperationException(
                    "InfestedTree01 full location spawn produced no scalable active objects");
            }

            _log?.LogInfo("Sky Leviathan authoritative InfestedTree01 " +
                "SpawnMode.Full pass scaled " + scaledRoots +
                " newly created root object(s) and persisted " +
                markedViews + " networked part(s) at 3x: " +
                scaledNames + ".");
        }
        finally
        {
            reference.Release();
        }
    }

    private static HashSet<int> SnapshotTransformIds()
    {
        Transform[] transforms = Object.FindObjectsByType<Transform>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        HashSet<int> result = new();
        for (int index = 0; index < transforms.Length; index++)
        {
            if (transforms[index] != null)
            {
                result.Add(transforms[index].GetInstanceID());
            }
        }

        return result;
    }

    /// <summary>
    /// Finds the transforms created since the snapshot and scales each top-level new object around
    /// the anchor. It then writes the resulting pose and scale into each new networked object's ZDO
    /// so the 3x layout persists.
    /// </summary>
    private static void ScaleNewSupportObjects(
        HashSet<int> existing,
        Vector3 anchor,
        string encounterToken,
        out int scaledRoots,
        out int markedViews,
        out string scaledNames)
    {
        Transform[] transforms = Object.FindObjectsByType<Transform>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        HashSet<int> newIds = new();
        for (int index = 0; index < transforms.Length; index++)
        {
            Transform candidate = transforms[index];
            if (candidate != null && !existing.Contains(candidate.GetInstanceID()))
            {
                newIds.Add(candidate.GetInstanceID());
            }
        }

        scaledRoots = 0;
        List<string> names = new();
        for (int index = 0; index < transforms.Length; index++)
        {
            Transform candidate = transforms[index];
            if (candidate == null || !newIds.Contains(candidate.GetInstanceID()))
            {
                continue;
            }

            // Children of new objects are skipped because scaling their new parent already moves
            // and scales them.
            if (candidate.parent != null && newIds.Contains(candidate.parent.GetInstanceID()))
            {
                continue;
            }

            if (!TryGetAllBounds(
                    candidate.gameObject,
                    out Bounds bounds,
                    out int colliders,
                    out int renderers))
            {
                continue;
            }

            Vector3 horizontalFromAnchor = bounds.center - anchor;
            horizontalFromAnchor.y = 0f;
            // 1600 is 40 squared: new objects whose bounds center lies more than 40 m from the
            // anchor horizontally are left unscaled.
            if (horizontalFromAnchor.sqrMagnitude > 1600f)
            {
                continue;
            }

            Vector3 before = candidate.position;
            // Scales the offset from the anchor, vertical part included. Example: a root at anchor
            // + (2, 1, 0) moves to anchor + (6, 3, 0).
            candidate.position = anchor + (before - anchor) * SupportScale;
            candidate.localScale = Vector3.Scale(candidate.localScale, Vector3.one * SupportScale);
            scaledRoots++;
            names.Add(candidate.gameObject.name + "[" + renderers + "r/" + colliders + "c]");
        }

        // Pushes the moved transforms to physics so collider bounds and positions read afterwards
        // are current.
        Physics.SyncTransforms();
        markedViews = 0;
        // This loop visits every new transform, not only the scaled roots, so networked children
        // also store their final world pose.
        for (int index = 0; index < transforms.Length; index++)
        {
            Transform candidate = transforms[index];
            if (candidate == null || !newIds.Contains(candidate.GetInstanceID()))
            {
                continue;
            }

            ZNetView view = candidate.GetComponent<ZNetView>();
            ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                continue;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            zdo.SetPosition(candidate.position);
            zdo.SetRotation(candidate.rotation);
            // lossyScale includes the 3x inherited from a scaled ancestor, so a child's saved
            // scale reflects its world size.
            zdo.Set(ZDOVars.s_scaleHash, candidate.lossyScale);
            zdo.Set(SupportPartKey, true);
            zdo.Set(LayoutVersionKey, CurrentLayoutVersion);
            zdo.Set(EncounterKey, encounterToken);
            zdo.Set(EncounterAnchorKey, anchor);
            ZSyncTransform sync = candidate.GetComponent<ZSyncTransform>();
            if (sync != null)
            {
                // Scale sync is enabled so the stored 3x scale is applied to this object when it
                // loads from its ZDO.
                sync.m_syncScale = true;
            }

            markedViews++;
        }

        scaledNames = names.Count > 0 ? string.Join(", ", names) : "none";
    }

    /// <summary>
    /// Unions the bounds of every renderer and then every collider under the object, inactive ones
    /// included. Returns false when it finds neither, and the counts report how many of each were
    /// seen.
    /// </summary>
    private static bool TryGetAllBounds(
        GameObject instance,
        out Bounds bounds,
        out int colliderCount,
        out int rendererCount)
    {
        bounds = new Bounds(instance.transform.position, Vector3.zero);
        colliderCount = 0;
        rendererCount = 0;
        bool found = false;
        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        for (int index = 0; index < renderers.Length; index++)
        {
            Renderer renderer = renderers[index];
            if (renderer == null) continue;
            rendererCount++;
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
        for (int index = 0; index < colliders.Length; index++)
        {
            Collider collider = colliders[index];
            if (collider == null) continue;
            colliderCount++;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// Destroys objects whose names start with SwampTree or GuckSack, ignoring a "(Clone)" suffix,
    /// within 15 m horizontally (225 is 15 squared) and 70 m vertically of the anchor. Networked
    /// objects are destroyed through the scene after claiming ownership, and others directly.
    /// </summary>
    private static void CleanupPreviousFullSupport(Vector3 anchor)
    {
        Transform[] transforms = Object.FindObjectsByType<Transform>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        int cleaned = 0;
        for (int index = 0; index < transforms.Length; index++)
        {
            Transform candidate = transforms[index];
            if (candidate == null)
            {
                continue;
            }

            Vector3 horizontal = candidate.position - anchor;
            float vertical = Mathf.Abs(horizontal.y);
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > 225f || vertical > 70f)
            {
                continue;
            }

            string objectName = candidate.gameObject.name.Replace("(Clone)", string.Empty);
            if (!objectName.StartsWith("SwampTree", StringComparison.Ordinal) &&
                !objectName.StartsWith("GuckSack", StringComparison.Ordinal))
            {
                continue;
            }

            ZNetView view = candidate.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(candidate.gameObject);
            }
            else
            {
                Object.Destroy(candidate.gameObject);
            }

            cleaned++;
        }

        if (cleaned > 0)
        {
            _log?.LogInfo("Removed " + cleaned + " unscaled support object(s) left by the 0.1.25 prototype.");
        }
    }

    /// <summary>
    /// Returns the first location whose m_name or m_prefabName matches ordinally, or null for a
    /// null list or no match.
    /// </summary>
    private static ZoneSystem.ZoneLocation? FindLocation(
        List<ZoneSystem.ZoneLocation>? locations,
        string name)
    {
        if (locations == null)
        {
            return null;
        }

        for (int index = 0; index < locations.Count; index++)
        {
            ZoneSystem.ZoneLocation location = locations[index];
            if (location != null &&
                (string.Equals(location.m_name, name, StringComparison.Ordinal) ||
                 string.Equals(location.m_prefabName, name, StringComparison.Ordinal)))
            {
                return location;
            }
        }

        return null;
    }

    /// <summary>
    /// An existing keeper's id wins. Otherwise the id comes from the spawned object's network view,
    /// and it is null when the object has none.
    /// </summary>
    private static ZDOID? GetZdoId(ZDO? existing, GameObject? gameObject)
    {
        if (existing != null)
        {
            return existing.m_uid;
        }

        ZNetView? view = gameObject != null ? gameObject.GetComponent<ZNetView>() : null;
        ZDO? newZdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return newZdo?.m_uid;
    }

    /// <summary>
    /// Always moves the local transform, but writes the ZDO pose, anchor and version only when this
    /// peer owns the object, so non-owners never overwrite shared data.
    /// </summary>
    private static void ApplyTransform(GameObject? gameObject, Vector3 position, Quaternion rotation)
    {
        if (gameObject == null)
        {
            return;
        }

        gameObject.transform.SetPositionAndRotation(position, rotation);
        ZNetView? view = gameObject.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null || !view!.IsOwner())
        {
            return;
        }

        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
        zdo.Set(AnchorKey, position);
        zdo.Set(LayoutVersionKey, CurrentLayoutVersion);
    }

    /// <summary>
    /// Writes the full set of ownership tags on a freshly spawned object. It returns false, and
    /// tags nothing, when the object has no valid network view.
    /// </summary>
    private static bool Mark(
        GameObject? gameObject,
        string role,
        Vector3 objectAnchor,
        string encounterToken,
        Vector3 encounterAnchor)
    {
        ZNetView? view = gameObject != null ? gameObject.GetComponent<ZNetView>() : null;
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return false;
        }

        zdo.Set(MarkerKey, true);
        zdo.Set(RoleKey, role);
        zdo.Set(AnchorKey, objectAnchor);
        zdo.Set(EncounterKey, encounterToken);
        zdo.Set(EncounterAnchorKey, encounterAnchor);
        zdo.Set(LayoutVersionKey, CurrentLayoutVersion);
        return true;
    }

    /// <summary>
    /// Puts the support SupportLocalOffset metres along the rotation's local +X from the anchor,
    /// with y taken from the ground there, or left at the anchor's y when no ground height is
    /// available.
    /// </summary>
    internal static Vector3 GetAuthoredSupportPosition(
        Vector3 anchor,
        Quaternion rotation,
        string sourceVariant)
    {
        float mirror = SupportLocalOffset;
        Vector3 desired = anchor + rotation * new Vector3(mirror, 0f, 0f);
        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetGroundHeight(desired, out float groundY))
        {
            desired.y = groundY;
        }

        return desired;
    }

    /// <summary>
    /// Creates or repairs the pair for any encounter token and returns the Leviathan, or null when
    /// the server is not ready, the token is empty, the encounter has started, or the assets are
    /// missing.
    /// </summary>
    internal static GameObject? EnsureSkygraveEncounter(
        Vector3 anchor,
        Quaternion rotation,
        string encounterToken,
        string sourceVariant)
    {
        if (!ServerReady() ||
            string.IsNullOrEmpty(encounterToken) ||
            SkyLeviathanCollapseSystem.HasStarted(encounterToken))
        {
            return null;
        }

        // Reuses the cached location when present, so the location list is searched only once per
        // world.
        ZoneSystem.ZoneLocation? supportLocation = _supportLocation ??
            FindLocation(ZoneSystem.instance.m_locations, SupportLocationName);
        if (supportLocation != null)
        {
            _supportLocation = supportLocation;
            _supportRuntimeName = supportLocation.m_prefab.Name;
        }

        GameObject? leviathanPrefab = ZNetScene.instance.GetPrefab(LeviathanPrefabName);
        if (supportLocation == null || string.IsNullOrEmpty(_supportRuntimeName) || leviathanPrefab == null)
        {
            return null;
        }

        Vector3 support = GetAuthoredSupportPosition(anchor, rotation, sourceVariant);
        GameObject? supportDecoy = FindLoaded(encounterToken, RootRole);
        // A loaded support that has an old version or sits more than 1 m from the computed spot is
        // removed together with all its scaled parts, then rebuilt.
        if (supportDecoy != null && NeedsAuthoredLayoutMigration(supportDecoy, support))
        {
            int removed = RemoveCollapsedSupport(encounterToken);
            _log?.LogInfo("Skygrave " + encounterToken + " rebuilt " + removed +
                " support object(s) for authored Leviathan/tree layout v" + CurrentLayoutVersion + ".");
            supportDecoy = null;
        }

        if (supportDecoy == null)
        {
            supportDecoy = PrepareOrSpawnSupport(null, support, rotation, encounterToken);
        }
        Vector3 leviathanPosition = anchor + Vector3.up * SkyHeight;
        Quaternion leviathanRotation = rotation * Quaternion.Euler(0f, LeviathanLocalYaw, 0f);
        GameObject? leviathan = FindLoaded(encounterToken, LeviathanRole);
        if (leviathan == null)
        {
            // The Leviathan's encounter anchor is the support position, which matches what
            // ApplyEncounterTransform writes for an existing Leviathan.
            leviathan = PrepareOrSpawn(
                leviathanKeeper: null,
                leviathanPrefab,
                LeviathanRole,
                leviathanPosition,
                leviathanRotation,
                encounterToken,
                support);
        }
        else
        {
            ApplyEncounterTransform(leviathan, leviathanPosition, leviathanRotation, support);
        }

        // Configure immediately as well as on the later proxy/awake callbacks.
        if (supportDecoy != null)
        {
            ConfigureLoadedObject(supportDecoy);
        }

        if (leviathan != null)
        {
            ConfigureLoadedObject(leviathan);
        }

        // Logged once per token per world; the Add call both records the token and controls the
        // log.
        if (LoggedAuthoredLayouts.Add(encounterToken) && _log != null)
        {
            _log.LogInfo("Skygrave " + encounterToken + " authored layout: anchor " +
                FormatPosition(anchor) + ", Leviathan " + FormatPosition(leviathanPosition) +
                ", 3x tree " + FormatPosition(support) + " at local +X " +
                SupportLocalOffset.ToString("0") + "m, yaw " +
                rotation.eulerAngles.y.ToString("0.#") + " degrees + Leviathan local yaw " +
                LeviathanLocalYaw.ToString("0") + " degrees, legacy source " +
                (string.IsNullOrEmpty(sourceVariant) ? "legacy/unknown" : sourceVariant) + ".");
        }

        return leviathan;
    }

    /// <summary>
    /// True when the object has no ZDO, its version is below CurrentLayoutVersion, or it sits more
    /// than 1 m away (squared distance over 1) from the target.
    /// </summary>
    private static bool NeedsAuthoredLayoutMigration(GameObject support, Vector3 targetPosition)
    {
        if (support == null)
        {
            return false;
        }

        ZNetView view = support.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null && zdo.GetInt(LayoutVersionKey, 0) >= CurrentLayoutVersion)
        {
            return (support.transform.position - targetPosition).sqrMagnitude > 1f;
        }

        return true;
    }

    /// <summary>
    /// Moves the Leviathan like ApplyTransform and, when owned, also points its encounter anchor at
    /// the current support position.
    /// </summary>
    private static void ApplyEncounterTransform(
        GameObject gameObject,
        Vector3 position,
        Quaternion rotation,
        Vector3 supportPosition)
    {
        ApplyTransform(gameObject, position, rotation);
        ZNetView? view = gameObject != null ? gameObject.GetComponent<ZNetView>() : null;
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null && view!.IsOwner())
        {
            zdo.Set(EncounterAnchorKey, supportPosition);
        }
    }

    /// <summary>
    /// Returns the first loaded object, inactive ones included, with the role and token; an
    /// untagged object matches only the altar token.
    /// </summary>
    private static GameObject? FindLoaded(string encounterToken, string role)
    {
        ZNetView[] views = Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int index = 0; index < views.Length; index++)
        {
            ZNetView view = views[index];
            if (HasRole(view != null && view.IsValid() ? view.GetZDO() : null, role, encounterToken))
            {
                return view!.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs on marked objects when they load. It handles started encounters, then late duplicates,
    /// and then applies fixed settings to Leviathans only; objects without the marker are ignored.
    /// </summary>
    internal static void ConfigureLoadedObject(GameObject? gameObject)
    {
        if (gameObject == null)
        {
            return;
        }

        ZNetView? view = gameObject.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null || !zdo.GetBool(MarkerKey))
        {
            return;
        }

        string encounterToken = zdo.GetString(EncounterKey, string.Empty);
        // An untagged object is adopted by the altar encounter, and the token is written back only
        // by the owner, so non-owners do not change the ZDO.
        if (string.IsNullOrEmpty(encounterToken))
        {
            encounterToken = AltarEncounterToken;
            if (view!.IsOwner())
            {
                zdo.Set(EncounterKey, encounterToken);
            }
        }

        if (SkyLeviathanCollapseSystem.HasStarted(encounterToken))
        {
            // While the sequence owns this instance, never fight it by applying
            // static Leviathan settings or restoring it to its altar transform.
            string role = zdo.GetString(RoleKey, string.Empty);
            if (string.Equals(role, RootRole, StringComparison.Ordinal) &&
                SkyLeviathanCollapseSystem.IsSequenceActive(encounterToken))
            {
                return;
            }

            if (string.Equals(role, LeviathanRole, StringComparison.Ordinal) ||
                string.Equals(role, RootRole, StringComparison.Ordinal))
            {
                // Once the encounter has started, any Leviathan or root outside an active sequence
                // is destroyed as it loads; other roles are left in place.
                DestroyMarkedZdo(zdo);
            }
            return;
        }

        string markedRole = zdo.GetString(RoleKey, string.Empty);
        // Duplicate removal applies only to the altar encounter and only after IsNonKeeper
        // confirms that a different keeper id was recorded for this role.
        if (string.Equals(encounterToken, AltarEncounterToken, StringComparison.Ordinal) &&
            IsNonKeeper(markedRole, zdo))
        {
            _log?.LogWarning("Removed a late-loaded duplicate Sky Leviathan prototype " + markedRole + " with ZDO " + zdo.m_uid + ".");
            DestroyMarkedZdo(zdo);
            return;
        }

        if (string.Equals(markedRole, RootRole, StringComparison.Ordinal))
        {
            return;
        }

        if (string.Equals(markedRole, LegacyTreeRole, StringComparison.Ordinal))
        {
            // Legacy access markers are cleaned during recovery.
            return;
        }

        if (!string.Equals(markedRole, LeviathanRole, StringComparison.Ordinal))
        {
            return;
        }

        // Leviathans are forced to LeviathanScale, and scale sync is disabled so the saved scale
        // does not override it.
        gameObject.transform.localScale = Vector3.one * LeviathanScale;
        ZSyncTransform sync = gameObject.GetComponent<ZSyncTransform>();
        if (sync != null)
        {
            sync.m_syncScale = false;
        }

        Leviathan? leviathan = gameObject.GetComponent<Leviathan>();
        if (leviathan != null)
        {
            leviathan.m_alignToWaterLevel = false;
            leviathan.m_hitReactionChance = 0f;
            // Zero speed and zero hit-reaction chance, with water-level alignment off, keep the
            // Leviathan fixed at its sky position.
            leviathan.m_maxSpeed = 0f;
        }

        Rigidbody body = gameObject.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.useGravity = false;
            // A kinematic body without gravity and with zeroed velocities stays where the
            // transform puts it, so physics does not pull it down.
            body.isKinematic = true;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        // Only the altar encounter has a stored layout to snap back to; Leviathans of other
        // encounters keep the pose EnsureSkygraveEncounter gave them.
        if (string.Equals(encounterToken, AltarEncounterToken, StringComparison.Ordinal))
        {
            ReconcileLayout(gameObject, view!, zdo, markedRole);
        }
        SkyLeviathanInfestation.Configure(gameObject, view, zdo, _log);
        LogColliderLayers(gameObject);
    }

    /// <summary>
    /// Runs when a root-marked proxy has its location instance. It scales that instance by
    /// SupportScale and shifts it so the bottom centre of its active bounds sits on the proxy
    /// position.
    /// </summary>
    internal static void ConfigureLocationProxy(LocationProxy? proxy)
    {
        if (proxy == null)
        {
            return;
        }

        ZNetView view = proxy.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (!HasRole(zdo, RootRole))
        {
            return;
        }

        GameObject? decoy = LocationProxyInstanceField?.GetValue(proxy) as GameObject;
        if (decoy == null)
        {
            return;
        }

        Physics.SyncTransforms();
        // With no active geometry there is nothing to align. If the instance holds network parts,
        // those load on their own from their saved 3x ZDOs, so only a one-time info message is
        // logged.
        if (!TryGetActiveBounds(decoy, out Bounds initialBounds, out int colliders, out int renderers))
        {
            int networkedParts = decoy.GetComponentsInChildren<ZNetView>(true).Length;
            if (networkedParts > 0)
            {
                if (!_loggedNetworkSupportProxy)
                {
                    _loggedNetworkSupportProxy = true;
                    _log?.LogInfo("Skygrave support proxy has " + networkedParts +
                        " inactive network part(s); tree geometry loads independently from saved 3x ZDOs. Placeholder alignment skipped.");
                }
            }
            else
            {
                _log?.LogWarning("Skygrave support proxy has no geometry or network parts: " +
                    _supportRuntimeName + ".");
            }

            return;
        }

        // Scale the whole location tree, then recompute bounds.
        decoy.transform.localScale = Vector3.one * SupportScale;
        Physics.SyncTransforms();
        if (!TryGetActiveBounds(decoy, out Bounds bounds, out colliders, out renderers))
        {
            return;
        }

        // Align the bounds base (center, minY, center) with the proxy's position.
        Vector3 anchor = proxy.transform.position;
        // Example: proxy at (100, 20, 50), bounds center (101, y, 49) and min y 18 give a
        // correction of (-1, 2, 1).
        Vector3 boundsBase = new(bounds.center.x, bounds.min.y, bounds.center.z);
        Vector3 correction = anchor - boundsBase;
        decoy.transform.position += correction;
        // Bounds are recomputed after the shift so the log reports the final base and size.
        Physics.SyncTransforms();
        if (TryGetActiveBounds(decoy, out Bounds aligned, out _, out _))
        {
            bounds = aligned;
        }

        if (!_loggedSupportGeometry && ZNet.instance != null && ZNet.instance.IsServer())
        {
            _loggedSupportGeometry = true;
            _log?.LogInfo("Sky Leviathan support visual '" + _supportRuntimeName + "' instantiated at " +
                SupportScale.ToString("0.#") + "x with " + colliders +
                " native collider(s), " + renderers + " renderer(s). Runtime bounds base moved from " +
                FormatPosition(boundsBase) + " to " +
                FormatPosition(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)) +
                ", final size " + FormatPosition(bounds.size) +
                ". No hidden ramp or collider replacement is active.");
        }
    }

    /// <summary>
    /// Collects bounds from enabled colliders on active objects first. Active renderers are always
    /// counted, but they contribute to the bounds only when no collider was found, so collider
    /// geometry takes priority.
    /// </summary>
    private static bool TryGetActiveBounds(
        GameObject instance,
        out Bounds bounds,
        out int colliderCount,
        out int rendererCount)
    {
        bounds = new Bounds(instance.transform.position, Vector3.zero);
        colliderCount = 0;
        rendererCount = 0;
        bool found = false;
        Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
        for (int index = 0; index < colliders.Length; index++)
        {
            Collider collider = colliders[index];
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
            {
                continue;
            }

            colliderCount++;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        bool renderFound = found;
        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        for (int index = 0; index < renderers.Length; index++)
        {
            Renderer renderer = renderers[index];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            rendererCount++;
            if (renderFound)
            {
                continue;
            }

            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// True only after recovery finished, on the server, for a Leviathan or root whose id differs
    /// from the recorded keeper. Other roles and unrecorded keepers return false.
    /// </summary>
    private static bool IsNonKeeper(string role, ZDO? zdo)
    {
        if (!_recoveryComplete || ZNet.instance == null || !ZNet.instance.IsServer() || zdo == null)
        {
            return false;
        }

        ZDOID? keeperId = string.Equals(role, LeviathanRole, StringComparison.Ordinal)
            ? _leviathanKeeperId
            : string.Equals(role, RootRole, StringComparison.Ordinal)
                ? _rootKeeperId
                : null;
        return keeperId.HasValue && !keeperId.Value.Equals(zdo.m_uid);
    }

    /// <summary>
    /// Owner-only snap of a marked object to the stored altar layout. It picks the Leviathan target
    /// or the support target by role, rewrites the transform, pose, anchor and version, and logs
    /// when the version went up.
    /// </summary>
    private static void ReconcileLayout(GameObject gameObject, ZNetView view, ZDO zdo, string role)
    {
        if (view == null || !view.IsOwner() || ZoneSystem.instance == null)
        {
            return;
        }

        if (!TryLoadAltarLayout(out Vector3 altarAnchor, out Quaternion altarRotation))
        {
            return;
        }

        Vector3 support = GetAuthoredSupportPosition(altarAnchor, altarRotation, string.Empty);
        Vector3 leviathanPosition = altarAnchor + Vector3.up * SkyHeight;
        Quaternion leviathanRotation = altarRotation * Quaternion.Euler(0f, LeviathanLocalYaw, 0f);
        bool isLeviathan = string.Equals(role, LeviathanRole, StringComparison.Ordinal);
        Vector3 target = isLeviathan ? leviathanPosition : support;
        Quaternion rotation = isLeviathan ? leviathanRotation : altarRotation;
        int previousLayout = zdo.GetInt(LayoutVersionKey, 0);

        gameObject.transform.SetPositionAndRotation(target, rotation);
        zdo.SetPosition(target);
        zdo.SetRotation(rotation);
        zdo.Set(AnchorKey, target);
        zdo.Set(LayoutVersionKey, CurrentLayoutVersion);
        if (previousLayout < CurrentLayoutVersion)
        {
            _log?.LogInfo("Updated existing Sky Leviathan prototype " + role + " to layout v" + CurrentLayoutVersion + " at " + FormatPosition(target) + ".");
        }
    }

    /// <summary>
    /// Logs the distinct collider layer names once per world, on the server, and uses the layer
    /// number when a layer has no name.
    /// </summary>
    private static void LogColliderLayers(GameObject leviathan)
    {
        if (_loggedColliderLayers || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        _loggedColliderLayers = true;
        Collider[] colliders = leviathan.GetComponentsInChildren<Collider>(true);
        HashSet<string> layers = new(StringComparer.Ordinal);
        for (int index = 0; index < colliders.Length; index++)
        {
            Collider collider = colliders[index];
            if (collider == null)
            {
                continue;
            }

            string name = LayerMask.LayerToName(collider.gameObject.layer);
            layers.Add(string.IsNullOrEmpty(name) ? collider.gameObject.layer.ToString() : name);
        }

        _log?.LogInfo("Sky Leviathan prototype uses " + colliders.Length + " vanilla colliders on layers: " + string.Join(", ", layers) + ". No build-placement layer override is active.");
    }

    /// <summary>
    /// Checks only the marker and the Leviathan role, so a Leviathan from any encounter token
    /// qualifies.
    /// </summary>
    internal static bool IsMarkedLeviathan(Leviathan leviathan)
    {
        return leviathan != null && IsMarkedLeviathan(leviathan.gameObject);
    }

    /// <summary>
    /// Runs a routine on the shared host; returns null when there is no host or no routine.
    /// </summary>
    internal static Coroutine? StartServerRoutine(IEnumerator routine)
    {
        return _host != null && routine != null ? _host.StartCoroutine(routine) : null;
    }

    /// <summary>
    /// Reads only the stored altar layout and returns false before one has been saved.
    /// </summary>
    internal static bool TryGetSupportPosition(out Vector3 position)
    {
        position = Vector3.zero;
        if (ZoneSystem.instance == null ||
            !TryLoadAltarLayout(out Vector3 anchor, out Quaternion rotation))
        {
            return false;
        }

        position = GetAuthoredSupportPosition(anchor, rotation, string.Empty);
        return true;
    }

    /// <summary>
    /// Scans loaded network views only; an unloaded Leviathan ZDO for the token is not removed
    /// here.
    /// </summary>
    internal static void RemoveCollapsedLeviathan(string encounterToken)
    {
        ZNetView[] views = Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int index = 0; index < views.Length; index++)
        {
            ZNetView view = views[index];
            ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (HasRole(zdo, LeviathanRole, encounterToken))
            {
                DestroyMarkedZdo(zdo);
            }
        }
    }

    /// <summary>
    /// Needs an exact stored token match, so untagged objects are not treated as altar here. It
    /// removes root carriers and scaled support parts and returns the count.
    /// </summary>
    internal static int RemoveCollapsedSupport(string encounterToken)
    {
        ZNetView[] views = Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        int removed = 0;
        for (int index = 0; index < views.Length; index++)
        {
            ZNetView view = views[index];
            ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null ||
                !string.Equals(zdo.GetString(EncounterKey, string.Empty), encounterToken, StringComparison.Ordinal))
            {
                continue;
            }

            if (HasRole(zdo, RootRole) || zdo.GetBool(SupportPartKey))
            {
                DestroyMarkedZdo(zdo);
                removed++;
            }
        }

        return removed;
    }

    private static bool IsMarkedLeviathan(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return false;
        }

        ZNetView view = gameObject.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && zdo.GetBool(MarkerKey) && string.Equals(zdo.GetString(RoleKey, string.Empty), LeviathanRole, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every other server-side method that uses the game singletons depends on this guard.
    /// </summary>
    private static bool ServerReady()
    {
        return ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && ZNetScene.instance != null && ZDOMan.instance != null;
    }

    /// <summary>
    /// One decimal per axis, formatted with the current culture, for log text only.
    /// </summary>
    private static string FormatPosition(Vector3 position)
    {
        return "(" + position.x.ToString("0.0") + ", " + position.y.ToString("0.0") + ", " + position.z.ToString("0.0") + ")";
    }
}
