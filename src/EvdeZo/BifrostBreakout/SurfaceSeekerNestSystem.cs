/*
 * Adds a custom Mistlands location to the game's ZoneSystem. On the server, each placed nest is
 * built from an excavation visual, a large central egg objective, a pit of thirty small eggs and
 * Seeker defenders. The location is identified by its name and by a stable hash written into
 * ZoneSystem's private hash table through reflection. Per-nest state is kept in two places: ZDO
 * string markers holding a zone token, and world global keys for created, destroyed and cleared.
 * Initialize should come first, and RegisterLocation must run before SpawnLocation because it sets
 * _visualLocation. Destroying the objective places a tagged demister that clears mist, and
 * coroutines restore that anchor and the egg setup after reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class SurfaceSeekerNestSystem
    {
        /// <summary>
        /// Used as both m_name and m_prefabName of the registered location. IsSurfaceNest matches
        /// on it ordinally, and its stable hash is the key written into the by-hash table and
        /// returned by GetLocationHash.
        /// </summary>
        internal const string LocationName = "Bifrost_SurfaceSeekerNest";
        /// <summary>
        /// Group name put on the location. OwnLocationInRange uses it to pick ZoneSystem's
        /// per-group instance list, and IsLocationGroup compares callers' group names against it.
        /// </summary>
        private const string LocationGroup = "Bifrost_SurfaceSeekerNests";
        /// <summary>
        /// Parsed into an AssetID by TryCreateRuntimeValidReference. The resulting soft reference
        /// becomes the nest location's m_prefab only if it resolves to a non-empty name.
        /// </summary>
        private const string PlaceholderAssetId = "1034e885deadae74a8ebf7dff36cdb80";
        private const string VisualPrefabName = "Mistlands_Excavation3";
        /// <summary>
        /// Asset ID of the excavation prefab that becomes the prefab of _visualLocation.
        /// Registration is abandoned if it does not resolve.
        /// </summary>
        private const string VisualAssetId = "e5a6d8645bd77e34983f1d5364e02562";
        /// <summary>
        /// ZDO string keys; each stores the nest's zone token. The objective marker identifies the
        /// central egg. The configured key is a bool recording that its health was written once.
        /// The pit marker tags small eggs, and the non-hatching marker tags eggs whose EggHatch is
        /// disabled.
        /// </summary>
        private const string ObjectiveMarkerKey = "Bifrost.SurfaceSeekerNestObjective";
        private const string ObjectiveConfiguredKey = "Bifrost.SurfaceSeekerNestObjectiveConfigured";
        private const string EggPitMarkerKey = "Bifrost.SurfaceSeekerNestEggPit";
        private const string NonHatchingEggMarkerKey = "Bifrost.SurfaceSeekerNestNonHatchingEgg";
        internal const string EggPhysicsSettledKey = "Bifrost.SurfaceSeekerNestPhysicsSettled";
        /// <summary>
        /// Stored on every defender and renewable Seeker. Demister marker tags the mist anchor
        /// placed after the objective dies.
        /// </summary>
        private const string DefenderMarkerKey = "Bifrost.SurfaceSeekerNestDefender";
        private const string DemisterMarkerKey = "Bifrost.SurfaceSeekerNestDemister";
        private const string ObjectivePrefabName = "SeekerEgg";
        private const string BasicSeekerPrefabName = "Seeker";
        private const string SoldierPrefabName = "SeekerBrute";
        private const string DemisterPrefabName = "dverger_demister_large";
        /// <summary>
        /// Written as a bool on the Soldier's ZDO, using this integer as the key, whenever
        /// SpawnDefender is asked to suppress the warband.
        /// </summary>
        private const int WarbandSuppressionKey = -841210880;
        /// <summary>
        /// Becomes m_quantity of the location and also appears in the registration log.
        /// </summary>
        private const int RequestedLocations = 18;
        /// <summary>
        /// Becomes m_minDistanceFromSimilar. The placement audit log text also quotes it as 700m.
        /// </summary>
        private const float MinimumSeparation = 700f;
        private const float ObjectiveHealth = 500f;
        private const float ObjectiveScale = 2.5f;
        /// <summary>
        /// SpawnEggPit places this many small eggs per nest.
        /// </summary>
        private const int SmallEggCount = 30;
        /// <summary>
        /// Equals the number of pit eggs left hatchable by SpawnEggPit's every-fifth-index rule:
        /// indices 0, 5, 10, 15, 20 and 25 give 6 of 30.
        /// </summary>
        private const int HatchableSmallEggCount = 6;
        /// <summary>
        /// Inner and outer radius, in metres, of the ring of small eggs around the pit centre.
        /// Recovery scans reach 2m past the outer radius.
        /// </summary>
        private const float EggPitInnerRadius = 3.1f;
        private const float EggPitOuterRadius = 7f;
        /// <summary>
        /// Internal settlement tuning exposed to the egg settler. The position threshold is also
        /// reused as a squared-distance dedupe bound in AddFindResults and as the minimum divisor
        /// in ConfigureMistAnchor.
        /// </summary>
        internal const float EggSettlementInitialDelay = 3f;
        internal const float EggSettlementTimeout = 12f;
        internal const float EggSettlementVelocityThreshold = 0.03f;
        internal const float EggSettlementPositionThreshold = 0.01f;
        internal const int EggSettlementStableSteps = 8;
        /// <summary>
        /// Matches the four entries of InitialSeekerOffsets. The renewable cap stops refills once
        /// four live basic Seekers are within RenewableSpawnRadius of the nest.
        /// </summary>
        internal const int InitialBasicSeekerCount = 4;
        internal const int RenewableBasicSeekerCap = 4;
        internal const float RenewableSpawnInterval = 20f;
        /// <summary>
        /// Radius used only for counting nearby Seekers; new Seekers are placed 8 to 18m from the
        /// centre.
        /// </summary>
        internal const float RenewableSpawnRadius = 30f;
        /// <summary>
        /// Assigned to each force field's endRange on a tagged demister.
        /// </summary>
        internal const float MistClearingRadius = 33f;
        /// <summary>
        /// Offset from the location centre to the pit centre. SpawnLocation rotates it by the
        /// location's rotation before use.
        /// </summary>
        private static readonly Vector3 PitCenterOffset = new Vector3(-0.6f, 0f, 0.3f);
        /// <summary>
        /// Four points 10m out on the cardinal axes. They are rotated with the location, so the
        /// ring of basic Seekers turns with the excavation.
        /// </summary>
        private static readonly Vector3[] InitialSeekerOffsets =
        {
            new Vector3(-10f, 0f, 0f),
            new Vector3(10f, 0f, 0f),
            new Vector3(0f, 0f, -10f),
            new Vector3(0f, 0f, 10f)
        };
        /// <summary>
        /// Reflection handles to private ZoneSystem dictionaries. Either may be null, and each use
        /// checks for that before reading.
        /// </summary>
        private static readonly FieldInfo LocationsByHashField = AccessTools.Field(typeof(ZoneSystem), "m_locationsByHash");
        private static readonly FieldInfo LocationGroupCacheField = AccessTools.Field(typeof(ZoneSystem), "m_locationGroupCache");

        /// <summary>
        /// The registered nest location, or null when registration failed or Shutdown ran.
        /// FindLocationByName hands it out, and CountOwnLocations reads its prefab name.
        /// </summary>
        private static ZoneSystem.ZoneLocation _location;
        /// <summary>
        /// Minimal location wrapping the excavation prefab. It is never added to m_locations and is
        /// only passed to the original spawn routine.
        /// </summary>
        private static ZoneSystem.ZoneLocation _visualLocation;
        private static ManualLogSource _log;
        /// <summary>
        /// Instance IDs of Destructibles already given an m_onDestroyed handler. This keeps
        /// repeated ConfigureObjective calls from subscribing the same object twice.
        /// </summary>
        private static readonly HashSet<int> HookedObjectives = new HashSet<int>();
        /// <summary>
        /// Attacker prefab names, compared ordinally after the "(Clone)" suffix is stripped, whose
        /// hits on the objective IgnoreSeekerFamilyDamage reports.
        /// </summary>
        private static readonly HashSet<string> SeekerFamilyPrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            BasicSeekerPrefabName,
            SoldierPrefabName,
            "SeekerBrood"
        };
        /// <summary>
        /// Holds the exact delegate added to each ZoneSystem. Shutdown can then unsubscribe it, and
        /// AttachPlacementAudit can refuse a second subscription.
        /// </summary>
        private static readonly Dictionary<ZoneSystem, Action> PlacementAuditHandlers = new Dictionary<ZoneSystem, Action>();
        /// <summary>
        /// Placement counters for the audit log. They are reset on each registration, and
        /// _countAuditLogged makes CountOwnLocations log only once per registration.
        /// </summary>
        private static int _placeholderLocationsIgnored;
        private static int _spacingChecks;
        private static int _spacingRejections;
        private static int _registeredPlacements;
        private static bool _countAuditLogged;
        /// <summary>
        /// The first non-empty token seen becomes the only nest whose settlement is diagnosed. The
        /// small-egg counter limits that nest to three diagnosed small eggs.
        /// </summary>
        private static string _settlementDiagnosticToken;
        private static int _settlementDiagnosticSmallEggs;

        /// <summary>
        /// All logging in this class goes through _log with null-conditional calls, so anything
        /// before Initialize or after Shutdown is silent.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Clears static state so a later Initialize and RegisterLocation start fresh. Audit
        /// handlers are removed using the stored delegate instances.
        /// </summary>
        internal static void Shutdown()
        {
            _location = null;
            _visualLocation = null;
            _log = null;
            HookedObjectives.Clear();
            foreach (KeyValuePair<ZoneSystem, Action> handler in PlacementAuditHandlers)
            {
                // Unity's overloaded null check skips ZoneSystems that were already destroyed.
                if (handler.Key != null)
                {
                    handler.Key.GenerateLocationsCompleted -= handler.Value;
                }
            }
            PlacementAuditHandlers.Clear();
            ResetPlacementDiagnostics();
            _settlementDiagnosticToken = null;
            _settlementDiagnosticSmallEggs = 0;
        }

        /// <summary>
        /// Reuses an existing nest entry found by name, or builds one from the placeholder asset.
        /// It then requires the excavation visual and the private hash table. Each later failure
        /// removes the nest from m_locations again, so the list never keeps a half-registered nest.
        /// </summary>
        internal static void RegisterLocation(ZoneSystem world)
        {
            if (world == null)
            {
                return;
            }

            // List.Find returns the first entry with the nest name, so a repeat registration on
            // the same list reuses it instead of adding a duplicate.
            _location = world.m_locations.Find(IsSurfaceNest);
            if (_location == null)
            {
                // If the placeholder cannot be parsed or resolved, nothing is added and _location
                // stays null.
                if (!TryCreateRuntimeValidPlaceholder(out SoftReferenceableAssets.SoftReference<GameObject> createdPlaceholder))
                {
                    return;
                }

                _location = CreateLocation(createdPlaceholder);
                world.m_locations.Add(_location);
            }
            else if (!ValidateRuntimeSoftReference(_location.m_prefab))
            {
                // An existing entry whose prefab no longer resolves is removed so that ZoneSystem
                // does not try to load it.
                _log?.LogError("Surface Seeker nest registration was skipped because its existing placeholder asset is unavailable at runtime.");
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            if (!TryCreateRuntimeValidReference(VisualAssetId, "Mistlands_Excavation3 visual base", out SoftReferenceableAssets.SoftReference<GameObject> visualReference))
            {
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            _visualLocation = CreateVisualLocation(visualReference);

            // Null if the reflected field is missing or the stored object is not the expected
            // dictionary type.
            Dictionary<int, ZoneSystem.ZoneLocation> byHash = LocationsByHashField != null
                ? LocationsByHashField.GetValue(world) as Dictionary<int, ZoneSystem.ZoneLocation>
                : null;
            int hash = LocationName.GetStableHashCode();
            if (byHash == null)
            {
                _log?.LogError("Could not register the unique surface Seeker nest lookup.");
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            // A different location already under this hash is left untouched and the nest is
            // withdrawn. An entry that is itself the nest is simply overwritten below.
            if (byHash.TryGetValue(hash, out ZoneSystem.ZoneLocation existing) && !IsSurfaceNest(existing))
            {
                _log?.LogError("The surface Seeker nest location hash is already in use.");
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            // Makes lookups by the nest's stable hash resolve to this entry, consistent with
            // GetLocationHash.
            byHash[hash] = _location;
            // Counters start at zero for each registration so the audit describes only the
            // generation that follows.
            ResetPlacementDiagnostics();
            AttachPlacementAudit(world);
            _log?.LogInfo("Registered unique surface Seeker nest " + LocationName
                + " (runtime-safe placeholder; requested " + RequestedLocations
                + ", minimum separation " + MinimumSeparation.ToString("0") + "m; fresh world required).");
        }

        /// <summary>
        /// Subscribes at most one audit handler per ZoneSystem to its GenerateLocationsCompleted
        /// event.
        /// </summary>
        private static void AttachPlacementAudit(ZoneSystem world)
        {
            if (PlacementAuditHandlers.ContainsKey(world))
            {
                return;
            }

            // The lambda captures this world, so the report always audits the ZoneSystem that
            // raised the event.
            Action audit = () => ReportLocationPlacement(world, "fresh generation completed");
            world.GenerateLocationsCompleted += audit;
            PlacementAuditHandlers.Add(world, audit);
        }

        /// <summary>
        /// Collects every placed instance whose location is the nest and logs its zone and rounded
        /// position, followed by the placement counters. For example, a nest at (1234.6, 40.2,
        /// -87.4) is listed as its zone then "@ 1235,40,-87".
        /// </summary>
        internal static void ReportLocationPlacement(ZoneSystem world, string source)
        {
            if (world == null)
            {
                return;
            }

            var matches = new List<ZoneSystem.LocationInstance>();
            foreach (ZoneSystem.LocationInstance instance in world.GetLocationList())
            {
                if (IsSurfaceNest(instance.m_location))
                {
                    matches.Add(instance);
                }
            }

            // With no matches, only the counters are logged.
            if (matches.Count == 0)
            {
                _log?.LogInfo("Surface Seeker nest placement audit [" + source + "]: 0 registered world locations. Placement identity audit: "
                    + _spacingChecks + " candidate(s) reached the spacing check, "
                    + _spacingRejections + " rejected by the nest's own 700m spacing, "
                    + _registeredPlacements + " registered; "
                    + _placeholderLocationsIgnored + " placeholder-identity location(s) ignored.");
                return;
            }

            var descriptions = new List<string>(matches.Count);
            foreach (ZoneSystem.LocationInstance instance in matches)
            {
                Vector2s zone = ZoneSystem.GetZone(instance.m_position);
                descriptions.Add(zone.x + ":" + zone.y + " @ "
                    + instance.m_position.x.ToString("0") + ","
                    + instance.m_position.y.ToString("0") + ","
                    + instance.m_position.z.ToString("0"));
            }

            _log?.LogInfo("Surface Seeker nest placement audit [" + source + "]: " + matches.Count
                + " registered world location(s): " + string.Join("; ", descriptions.ToArray())
                + ". Placement identity audit: " + _spacingChecks + " candidate(s) reached the spacing check, "
                + _spacingRejections + " rejected by the nest's own 700m spacing, "
                + _registeredPlacements + " registered; "
                + _placeholderLocationsIgnored + " placeholder-identity location(s) ignored.");
        }

        private static void ResetPlacementDiagnostics()
        {
            _placeholderLocationsIgnored = 0;
            _spacingChecks = 0;
            _spacingRejections = 0;
            _registeredPlacements = 0;
            _countAuditLogged = false;
        }

        /// <summary>
        /// Counts placed nests and, as a separate figure, other placed locations sharing the
        /// placeholder's prefab name. The nest count is returned, and the second figure is stored
        /// for the audit.
        /// </summary>
        internal static int CountOwnLocations(ZoneSystem world)
        {
            var ownCount = 0;
            var ignored = 0;
            // The name lookup sits inside a try. A failing lookup leaves the name empty, which
            // turns off the second count and leaves ignored at zero.
            string placeholderName = string.Empty;
            try
            {
                if (_location != null)
                {
                    placeholderName = _location.m_prefab.Name;
                }
            }
            catch
            {
            }

            foreach (ZoneSystem.LocationInstance instance in world.GetLocationList())
            {
                if (IsSurfaceNest(instance.m_location))
                {
                    ownCount++;
                }
                else if (!string.IsNullOrEmpty(placeholderName))
                {
                    try
                    {
                        if (instance.m_location != null && instance.m_location.m_prefab.Name == placeholderName)
                        {
                            ignored++;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            _placeholderLocationsIgnored = ignored;
            if (!_countAuditLogged)
            {
                _countAuditLogged = true;
                _log?.LogInfo("Surface Seeker nest generation entry is active: counting " + ownCount
                    + " Bifrost nest location(s) and ignoring " + ignored + " existing " + placeholderName + " placeholder-identity location(s).");
            }

            return ownCount;
        }

        /// <summary>
        /// Counts every call as a spacing check and compares squared distances against radius
        /// squared. For example, radius 700 gives 490000, so a nest 600m away (360000) returns true
        /// and counts a rejection. A nest at exactly 700m does not, because the test is strict.
        /// </summary>
        internal static bool OwnLocationInRange(ZoneSystem world, Vector3 point, float radius)
        {
            _spacingChecks++;
            float threshold = radius * radius;
            IEnumerable<ZoneSystem.LocationInstance> locations = world.GetLocationList();
            Dictionary<string, List<ZoneSystem.LocationInstance>> groupCache = LocationGroupCacheField != null
                ? LocationGroupCacheField.GetValue(world) as Dictionary<string, List<ZoneSystem.LocationInstance>>
                : null;
            // Uses the cached list for the nest group when the cache exists and holds that group;
            // otherwise it scans every placed location.
            if (groupCache != null && groupCache.TryGetValue(LocationGroup, out List<ZoneSystem.LocationInstance> groupLocations))
            {
                locations = groupLocations;
            }

            foreach (ZoneSystem.LocationInstance instance in locations)
            {
                // Only nest instances can cause a rejection, whatever list is being scanned.
                if (!IsSurfaceNest(instance.m_location))
                {
                    continue;
                }

                if ((instance.m_position - point).sqrMagnitude < threshold)
                {
                    _spacingRejections++;
                    return true;
                }
            }

            return false;
        }

        internal static bool IsLocationGroup(string group)
        {
            return string.Equals(group, LocationGroup, StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts and logs a placement only when the location is the nest; any other location
        /// returns at once.
        /// </summary>
        internal static void RecordRegisteredPlacement(ZoneSystem.ZoneLocation location, Vector3 position)
        {
            if (!IsSurfaceNest(location))
            {
                return;
            }

            _registeredPlacements++;
            Vector2s zone = ZoneSystem.GetZone(position);
            _log?.LogInfo("Surface Seeker nest natural placement registered in zone "
                + zone.x + ":" + zone.y + " at " + position.x.ToString("0") + ","
                + position.y.ToString("0") + "," + position.z.ToString("0") + ".");
        }

        private static bool TryCreateRuntimeValidPlaceholder(out SoftReferenceableAssets.SoftReference<GameObject> placeholder)
        {
            return TryCreateRuntimeValidReference(PlaceholderAssetId, "surface Seeker nest placeholder", out placeholder);
        }

        /// <summary>
        /// Works in two stages: the text must parse as an AssetID, then the soft reference must
        /// resolve to a name. On either failure reference stays default and false is returned.
        /// </summary>
        private static bool TryCreateRuntimeValidReference(string assetIdText, string label, out SoftReferenceableAssets.SoftReference<GameObject> reference)
        {
            reference = default;
            if (!SoftReferenceableAssets.AssetID.TryParse(assetIdText, out SoftReferenceableAssets.AssetID assetId))
            {
                _log?.LogError(label + " asset ID is invalid.");
                return false;
            }

            var candidate = new SoftReferenceableAssets.SoftReference<GameObject>(assetId);
            if (!ValidateRuntimeSoftReference(candidate))
            {
                _log?.LogError(label + " is absent from Valheim's runtime SoftReference manifest; the nest location was not registered to prevent ZoneSystem loading failure.");
                return false;
            }

            reference = candidate;
            return true;
        }

        /// <summary>
        /// A non-empty Name counts as available. Any exception thrown while reading it is logged
        /// and treated as unavailable.
        /// </summary>
        private static bool ValidateRuntimeSoftReference(SoftReferenceableAssets.SoftReference<GameObject> reference)
        {
            try
            {
                return !string.IsNullOrEmpty(reference.Name);
            }
            catch (Exception ex)
            {
                _log?.LogError("Surface Seeker nest SoftReference validation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Nest placement rules: Mistlands median area, 18 requested, at least 700m between nests,
        /// altitude 4 to 100, terrain delta at most 5, and a 17m exterior radius with area
        /// clearing. It is not unique, has no map icon, and tilts to the slope without random
        /// rotation.
        /// </summary>
        private static ZoneSystem.ZoneLocation CreateLocation(SoftReferenceableAssets.SoftReference<GameObject> visualPrefab)
        {
            return new ZoneSystem.ZoneLocation
            {
                m_name = LocationName,
                m_enable = true,
                m_prefabName = LocationName,
                m_prefab = visualPrefab,
                m_biome = Heightmap.Biome.Mistlands,
                m_biomeArea = Heightmap.BiomeArea.Median,
                m_quantity = RequestedLocations,
                m_prioritized = false,
                m_centerFirst = false,
                m_unique = false,
                m_group = LocationGroup,
                m_minDistanceFromSimilar = MinimumSeparation,
                m_groupMax = string.Empty,
                m_maxDistanceFromSimilar = 0f,
                m_iconAlways = false,
                m_iconPlaced = false,
                m_randomRotation = false,
                m_slopeRotation = true,
                m_snapToWater = false,
                m_interiorRadius = 0f,
                m_exteriorRadius = 17f,
                m_clearArea = true,
                m_minTerrainDelta = 0f,
                m_maxTerrainDelta = 5f,
                m_minimumVegetation = 0f,
                m_maximumVegetation = 1f,
                m_surroundCheckVegetation = false,
                m_surroundCheckDistance = 20f,
                m_surroundCheckLayers = 2,
                m_surroundBetterThanAverage = 0f,
                m_inForest = false,
                m_forestTresholdMin = 0f,
                m_forestTresholdMax = 0f,
                m_minDistanceFromCenter = 0f,
                m_maxDistanceFromCenter = 0f,
                m_minDistance = 0f,
                m_maxDistance = 0f,
                m_minAltitude = 4f,
                m_maxAltitude = 100f,
                m_foldout = false
            };
        }

        /// <summary>
        /// Carries only a name and prefab, which is all this class passes to the original spawn
        /// routine for the visual.
        /// </summary>
        private static ZoneSystem.ZoneLocation CreateVisualLocation(SoftReferenceableAssets.SoftReference<GameObject> visualPrefab)
        {
            return new ZoneSystem.ZoneLocation
            {
                m_name = VisualPrefabName,
                m_prefabName = VisualPrefabName,
                m_prefab = visualPrefab
            };
        }

        /// <summary>
        /// Null-safe ordinal comparison of m_name. Every nest check in this class goes through it.
        /// </summary>
        internal static bool IsSurfaceNest(ZoneSystem.ZoneLocation location)
        {
            return location != null && string.Equals(location.m_name, LocationName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Swaps in the stable hash of LocationName only for the nest, matching the key written
        /// into the by-hash table; other locations keep the hash they came in with.
        /// </summary>
        internal static int GetLocationHash(ZoneSystem.ZoneLocation location, int original)
        {
            if (!IsSurfaceNest(location))
            {
                return original;
            }
            return LocationName.GetStableHashCode();
        }

        /// <summary>
        /// Matches case-insensitively, unlike IsSurfaceNest, and returns null when registration
        /// failed.
        /// </summary>
        internal static ZoneSystem.ZoneLocation FindLocationByName(string name)
        {
            return string.Equals(name, LocationName, StringComparison.OrdinalIgnoreCase)
                ? _location
                : null;
        }

        /// <summary>
        /// The query matches when it is a case-insensitive substring of LocationName; for example
        /// "seeker" matches but "brood" does not. Each placed nest is then added unless a result
        /// already sits at its position.
        /// </summary>
        internal static void AddFindResults(string query, List<Tuple<object, Vector3>> results)
        {
            if (_location == null || results == null || string.IsNullOrEmpty(query)
                || LocationName.ToLowerInvariant().IndexOf(query.ToLowerInvariant(), StringComparison.Ordinal) < 0
                || ZoneSystem.instance == null)
            {
                return;
            }

            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                if (!IsSurfaceNest(instance.m_location))
                {
                    continue;
                }

                bool alreadyListed = false;
                foreach (Tuple<object, Vector3> existing in results)
                {
                    // A squared distance below 0.01 means within 0.1m, which is treated as the
                    // same place.
                    if ((existing.Item2 - instance.m_position).sqrMagnitude < EggSettlementPositionThreshold)
                    {
                        alreadyListed = true;
                        break;
                    }
                }
                if (!alreadyListed)
                {
                    results.Add(new Tuple<object, Vector3>(instance, instance.m_position));
                }
            }
        }

        /// <summary>
        /// In Client mode it returns only the visual base. Otherwise, on a server with a scene, it
        /// builds the nest once per zone, recording that in a global key. Non-client paths always
        /// return null, because the created objects are tracked separately.
        /// </summary>
        internal static GameObject SpawnLocation(
            ZoneSystem world,
            ZoneSystem.ZoneLocation location,
            int seed,
            Vector3 center,
            Quaternion rotation,
            ZoneSystem.SpawnMode mode,
            List<GameObject> ghostObjects,
            bool cheated)
        {
            // Clients get just the excavation visual; eggs, defenders and the proxy come only from
            // the server path.
            if (mode == ZoneSystem.SpawnMode.Client)
            {
                return SpawnExcavationBase(world, seed, center, rotation, mode, ghostObjects, cheated);
            }

            // Non-client spawning needs a running server and a network scene; otherwise nothing is
            // created.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null)
            {
                return null;
            }

            // The token is the zone as "x:y", and the created key is derived from it, so each
            // zone's nest is built at most once.
            string token = ZoneToken(center);
            string createdKey = StateKey("bifrost_surface_seeker_nest_created_", token);
            // On later spawns of an already built zone only the proxy is made, so eggs and
            // defenders are never duplicated.
            if (world.GetGlobalKey(createdKey))
            {
                CreateLocationProxy(world, seed, center, rotation, mode, ghostObjects);
                return null;
            }

            // All prefabs are looked up before anything is instantiated, so a missing one leaves
            // nothing behind.
            GameObject eggPrefab = ZNetScene.instance.GetPrefab(ObjectivePrefabName);
            GameObject basicSeekerPrefab = ZNetScene.instance.GetPrefab(BasicSeekerPrefabName);
            GameObject bruteSeekerPrefab = ZNetScene.instance.GetPrefab(SoldierPrefabName);
            if (eggPrefab == null || basicSeekerPrefab == null || bruteSeekerPrefab == null)
            {
                _log?.LogError("Surface Seeker nest prefabs were unavailable.");
                return null;
            }

            var created = new List<GameObject>();
            bool ghostActive = mode == ZoneSystem.SpawnMode.Ghost;
            // The global Random state is saved here and restored in finally, so randomness
            // consumed during the spawn does not shift the caller's sequence.
            UnityEngine.Random.State randomState = UnityEngine.Random.state;
            bool startedGhost = false;
            try
            {
                // The visual base is spawned before StartGhostInit because SpawnOriginal receives
                // the mode and ghost list itself.
                GameObject visualBase = SpawnExcavationBase(world, seed, center, rotation, mode, ghostObjects, cheated);
                if (visualBase != null)
                {
                    created.Add(visualBase);
                }
                // Ghost initialisation wraps the remaining instantiations. The finally block ends
                // it and adds every created object to ghostObjects, but only when it was started
                // here.
                if (ghostActive)
                {
                    ZNetView.StartGhostInit();
                    startedGhost = true;
                }

                // The objective sits at the rotated pit offset, 0.2m above the ground found there.
                Vector3 eggPosition = center + rotation * PitCenterOffset;
                Vector3 grounded = Grounded(world, eggPosition, 0.2f);
                GameObject objective = UnityEngine.Object.Instantiate(eggPrefab, grounded, rotation);
                created.Add(objective);

                ZNetView objectiveView = objective.GetComponent<ZNetView>();
                Destructible objectiveComponent = objective.GetComponent<Destructible>();
                // A missing component throws, which sends control to the catch that destroys
                // everything created so far.
                if (objectiveView == null || objectiveView.GetZDO() == null || objectiveComponent == null)
                {
                    throw new InvalidOperationException("SeekerEgg lacks ZNetView/Destructible.");
                }

                // The marker must be set before ConfigureObjective, which does nothing for an egg
                // without a token.
                objectiveView.GetZDO().Set(ObjectiveMarkerKey, token);
                ConfigureObjective(objectiveComponent);
                SpawnEggPit(world, eggPrefab, eggPosition, rotation, seed, token, created);

                // One level-3 Soldier 13m along the location's rotated forward axis with the
                // warband flag set, followed by four level-1 Seekers at the cardinal offsets.
                SpawnDefender(world, bruteSeekerPrefab, center + rotation * new Vector3(0f, 0f, 13f), token, 3, true, created);
                foreach (Vector3 offset in InitialSeekerOffsets)
                {
                    SpawnDefender(world, basicSeekerPrefab, center + rotation * offset, token, 1, false, created);
                }

                // Passing null for ghostObjects keeps CreateLocationProxy from starting a nested
                // ghost init. The proxy reaches the ghost list through created in finally.
                GameObject proxy = CreateLocationProxy(world, seed, center, rotation, mode, null);
                if (proxy != null)
                {
                    created.Add(proxy);
                }

                // The created key is set only after every step succeeds. A failure leaves it
                // unset, so a later spawn of the zone tries again.
                world.SetGlobalKey(createdKey);
                _log?.LogInfo("Created " + LocationName + " at " + token
                    + " from Mistlands_Excavation3 with 30 small eggs (6 hatchable), one two-star Seeker Soldier, and four unstarred Seekers.");
                return null;
            }
            catch (Exception ex)
            {
                // Everything in created is destroyed on failure, including the visual base, and
                // the created key stays unset.
                foreach (GameObject enumeratedObject in created)
                {
                    if (enumeratedObject != null)
                    {
                        ZNetScene.instance.Destroy(enumeratedObject);
                    }
                }
                _log?.LogError("Surface Seeker nest creation failed safely: " + ex);
                return null;
            }
            finally
            {
                UnityEngine.Random.state = randomState;
                if (startedGhost)
                {
                    ZNetView.FinishGhostInit();
                    if (ghostObjects != null)
                    {
                        foreach (GameObject enumeratedObject in created)
                        {
                            if (enumeratedObject != null)
                            {
                                ghostObjects.Add(enumeratedObject);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the excavation asset synchronously and keeps a hold on it during the spawn. Its
        /// creature spawners and private areas are switched off on the template itself for the
        /// duration. Throws if RegisterLocation never set up the visual location.
        /// </summary>
        private static GameObject SpawnExcavationBase(
            ZoneSystem world,
            int seed,
            Vector3 center,
            Quaternion rotation,
            ZoneSystem.SpawnMode mode,
            List<GameObject> ghostObjects,
            bool cheated)
        {
            if (_visualLocation == null)
            {
                throw new InvalidOperationException("Surface Seeker nest visual base is unavailable.");
            }

            SoftReferenceableAssets.SoftReference<GameObject> reference = _visualLocation.m_prefab;
            // Load followed by WaitForLoadToComplete makes Asset usable immediately. HoldReference
            // is paired with Release in finally.
            reference.Load();
            reference.WaitForLoadToComplete();
            reference.HoldReference();
            var disabled = new Dictionary<GameObject, bool>();
            try
            {
                GameObject template = reference.Asset;
                if (template == null)
                {
                    throw new InvalidOperationException("Mistlands_Excavation3 could not be loaded from its runtime SoftReference.");
                }

                // The true argument includes inactive children, so components under inactive
                // parents are also recorded and switched off.
                foreach (CreatureSpawner spawner in template.GetComponentsInChildren<CreatureSpawner>(true))
                {
                    DisableForVisualClone(spawner.gameObject, disabled);
                }
                foreach (PrivateArea privateArea in template.GetComponentsInChildren<PrivateArea>(true))
                {
                    DisableForVisualClone(privateArea.gameObject, disabled);
                }

                GameObject visual = BifrostSurfaceSeekerNestOriginalSpawnPatch.SpawnOriginal(
                    world,
                    _visualLocation,
                    seed,
                    center,
                    rotation,
                    mode,
                    ghostObjects,
                    cheated);
                // Only the server attaches the recovery component, giving it the centre and the
                // zone token.
                if (visual != null && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    visual.AddComponent<SurfaceSeekerNestRecovery>()
                        .Initialize(center, ZoneToken(center));
                }
                return visual;
            }
            finally
            {
                // Restores each recorded object's original activeSelf, leaving the template as it
                // was before the spawn.
                foreach (KeyValuePair<GameObject, bool> state in disabled)
                {
                    if (state.Key != null)
                    {
                        state.Key.SetActive(state.Value);
                    }
                }
                reference.Release();
            }
        }

        /// <summary>
        /// Records activeSelf only the first time an object is seen. An object holding both a
        /// spawner and a private area is therefore restored to its true original state, not to
        /// false.
        /// </summary>
        private static void DisableForVisualClone(GameObject gameObject, Dictionary<GameObject, bool> states)
        {
            if (gameObject == null || states.ContainsKey(gameObject))
            {
                return;
            }
            states.Add(gameObject, gameObject.activeSelf);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays out the thirty eggs on a jittered golden-angle spiral between the two radii. For
        /// example, index 0 has fraction 0.5/30, square root about 0.129, radius 3.1 + 3.9 × 0.129
        /// ≈ 3.60m. Index 29 has fraction 29.5/30, square root about 0.992, radius ≈ 6.97m.
        /// </summary>
        private static void SpawnEggPit(ZoneSystem world,
            GameObject eggPrefab,
            Vector3 pitCenter,
            Quaternion locationRotation,
            int seed,
            string token,
            List<GameObject> created)
        {
            // A separate System.Random seeded from the location seed XOR the name hash, so the
            // same seed always gives the same layout without touching UnityEngine.Random.
            var random = new System.Random(seed ^ LocationName.GetStableHashCode());
            for (int index = 0; index < SmallEggCount; index++)
            {
                // Taking the square root of the fraction spreads eggs evenly by area across the
                // ring instead of crowding the inner edge.
                float radiusFraction = (index + 0.5f) / SmallEggCount;
                float radius = Mathf.Lerp(EggPitInnerRadius, EggPitOuterRadius, Mathf.Sqrt(radiusFraction));
                // Successive eggs advance by the golden angle of about 137.5°, plus up to ±14° of
                // jitter, so neighbours in index order fall far apart around the ring.
                float angle = (index * 137.50776405f + NextRange(random, -14f, 14f)) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Each egg starts 0.12 to 0.34m above the ground, tilted up to 12° on two axes
                // with any yaw.
                float clearance = NextRange(random, 0.12f, 0.34f);
                Vector3 placement = Grounded(world, pitCenter + locationRotation * offset, clearance);
                Quaternion tumble = locationRotation * Quaternion.Euler(
                    NextRange(random, -12f, 12f),
                    NextRange(random, 0f, 360f),
                    NextRange(random, -12f, 12f));

                GameObject egg = UnityEngine.Object.Instantiate(eggPrefab, placement, tumble);
                // Added to created before validation, so a throw below still lets SpawnLocation
                // destroy this egg.
                created.Add(egg);
                ZNetView view = egg.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null)
                {
                    throw new InvalidOperationException("SeekerEgg dressing lacks ZNetView/ZDO.");
                }
                ZDO zdo = view.GetZDO();
                zdo.Set(EggPitMarkerKey, token);
                // Indices not divisible by five get the non-hatching marker, so 24 eggs are inert
                // and 6 carry only the pit marker.
                if (index % 5 != 0)
                {
                    zdo.Set(NonHatchingEggMarkerKey, token);
                }
            }
        }

        /// <summary>
        /// Maps NextDouble's [0, 1) onto [minimum, maximum). For example, with -14 and 14 a draw of
        /// 0.25 gives -7.
        /// </summary>
        private static float NextRange(System.Random random, float minimum, float maximum)
        {
            return minimum + (float)random.NextDouble() * (maximum - minimum);
        }

        /// <summary>
        /// Instantiates ZoneSystem's location proxy and registers the nest name and seed on it.
        /// Ghost initialisation is used only in Ghost mode with a list to collect into, and finally
        /// records the proxy and ends ghost init even when an exception is thrown.
        /// </summary>
        private static GameObject CreateLocationProxy(
            ZoneSystem world,
            int seed,
            Vector3 center,
            Quaternion rotation,
            ZoneSystem.SpawnMode mode,
            List<GameObject> ghostObjects)
        {
            bool ghostActive = mode == ZoneSystem.SpawnMode.Ghost && ghostObjects != null;
            if (ghostActive)
            {
                ZNetView.StartGhostInit();
            }

            GameObject proxy = null;
            try
            {
                proxy = UnityEngine.Object.Instantiate(world.m_locationProxyPrefab, center, rotation);
                LocationProxy locationProxy = proxy.GetComponent<LocationProxy>();
                if (locationProxy == null)
                {
                    throw new InvalidOperationException("Location proxy prefab lacks LocationProxy.");
                }
                // The last argument is true only in Full mode.
                locationProxy.SetLocation(LocationName, seed, mode == ZoneSystem.SpawnMode.Full);
                return proxy;
            }
            finally
            {
                if (ghostActive)
                {
                    if (proxy != null)
                    {
                        ghostObjects.Add(proxy);
                    }
                    ZNetView.FinishGhostInit();
                }
            }
        }

        /// <summary>
        /// Places a Seeker 0.5m above the ground with identity rotation, tags it with the nest
        /// token and sets its level. It goes into created before validation, so a failure still
        /// removes it.
        /// </summary>
        private static void SpawnDefender(ZoneSystem world, GameObject prefab, Vector3 position, string token, int level, bool suppressWarband, List<GameObject> created)
        {
            position = Grounded(world, position, 0.5f);
            GameObject seeker = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            created.Add(seeker);
            ZNetView view = seeker.GetComponent<ZNetView>();
            Character character = seeker.GetComponent<Character>();
            if (view == null || view.GetZDO() == null || character == null)
            {
                throw new InvalidOperationException(prefab.name + " lacks ZNetView/Character.");
            }
            view.GetZDO().Set(DefenderMarkerKey, token);
            if (suppressWarband)
            {
                view.GetZDO().Set(WarbandSuppressionKey, true);
            }
            character.SetLevel(level);
        }

        /// <summary>
        /// Throws when ZoneSystem has no ground height for the point. Inside SpawnLocation this
        /// aborts and rolls back the whole nest.
        /// </summary>
        private static Vector3 Grounded(ZoneSystem world, Vector3 position, float offset)
        {
            if (!world.GetGroundHeight(position, out float groundHeight))
            {
                throw new InvalidOperationException("Could not resolve surface-nest ground height.");
            }

            position.y = groundHeight + offset;
            return position;
        }

        /// <summary>
        /// Acts only on Destructibles carrying the objective marker, and can be called repeatedly.
        /// Local fields are reapplied every time. The ZDO health is written once, by the owner,
        /// guarded by the configured flag, so later damage is not reset. The destroyed hook and the
        /// spawner component are each added at most once.
        /// </summary>
        internal static void ConfigureObjective(Destructible objective)
        {
            if (objective == null)
            {
                return;
            }

            ZNetView view = objective.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(ObjectiveMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            objective.m_health = ObjectiveHealth;
            objective.m_triggerPrivateArea = false;
            objective.transform.localScale = Vector3.one * ObjectiveScale;
            // Non-owners skip the write, leaving the owner to set the shared health value.
            if (!zdo.GetBool(ObjectiveConfiguredKey, false) && view.IsOwner())
            {
                zdo.Set(ZDOVars.s_health, ObjectiveHealth);
                zdo.Set(ObjectiveConfiguredKey, true);
            }

            // HashSet.Add returns false for an ID already present, which keeps repeat calls from
            // stacking handlers.
            if (HookedObjectives.Add(objective.GetInstanceID()))
            {
                objective.m_onDestroyed += () => OnObjectiveDestroyed(objective);
            }

            // An existing spawner is reused, and Initialize is called with the token on every
            // configuration.
            SurfaceSeekerNestSpawner spawner = objective.GetComponent<SurfaceSeekerNestSpawner>();
            if (spawner == null)
            {
                spawner = objective.gameObject.AddComponent<SurfaceSeekerNestSpawner>();
            }
            spawner.Initialize(token);
        }

        /// <summary>
        /// Attaches or reuses an egg settler on the objective or on any egg with a pit or
        /// non-hatching marker. Unmarked Destructibles are ignored.
        /// </summary>
        internal static void ConfigureEggSettlement(Destructible egg)
        {
            if (egg == null)
            {
                return;
            }

            ZNetView view = egg.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            bool objective = !string.IsNullOrEmpty(zdo.GetString(ObjectiveMarkerKey, string.Empty));
            bool legacyPitEgg = !string.IsNullOrEmpty(zdo.GetString(EggPitMarkerKey, string.Empty))
                || !string.IsNullOrEmpty(zdo.GetString(NonHatchingEggMarkerKey, string.Empty));
            if (!objective && !legacyPitEgg)
            {
                return;
            }

            // The objective uses its own token. Other eggs prefer the pit marker and fall back to
            // the non-hatching marker.
            string token = objective
                ? zdo.GetString(ObjectiveMarkerKey, string.Empty)
                : zdo.GetString(EggPitMarkerKey, zdo.GetString(NonHatchingEggMarkerKey, string.Empty));
            bool diagnose = ShouldDiagnoseSettlement(token, objective);
            SurfaceSeekerEggSettler settler = egg.GetComponent<SurfaceSeekerEggSettler>();
            if (settler == null)
            {
                settler = egg.gameObject.AddComponent<SurfaceSeekerEggSettler>();
            }
            settler.Initialize(view, token, objective, diagnose);
        }

        /// <summary>
        /// The first non-empty token seen pins the diagnosed nest until Shutdown. Its objective is
        /// always diagnosed, and its small eggs only up to three: the first three calls return true
        /// and the fourth returns false.
        /// </summary>
        private static bool ShouldDiagnoseSettlement(string token, bool objective)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            if (string.IsNullOrEmpty(_settlementDiagnosticToken))
            {
                _settlementDiagnosticToken = token;
            }
            if (!string.Equals(_settlementDiagnosticToken, token, StringComparison.Ordinal))
            {
                return false;
            }
            if (objective)
            {
                return true;
            }
            if (_settlementDiagnosticSmallEggs >= 3)
            {
                return false;
            }
            _settlementDiagnosticSmallEggs++;
            return true;
        }

        private static string FormatPosition(Vector3 position)
        {
            return position.x.ToString("0.0") + "," + position.y.ToString("0.0") + "," + position.z.ToString("0.0");
        }

        internal static void LogSettlementInfo(string message)
        {
            _log?.LogInfo(message);
        }

        internal static void LogSettlementWarning(string message)
        {
            _log?.LogWarning(message);
        }

        /// <summary>
        /// Disables EggHatch on the objective and on non-hatching pit eggs and returns true. Eggs
        /// with only a pit marker, and unmarked eggs, return false and keep hatching.
        /// </summary>
        internal static bool SuppressNestEggHatch(EggHatch egg)
        {
            if (egg == null)
            {
                return false;
            }
            ZNetView view = egg.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null
                || (string.IsNullOrEmpty(zdo.GetString(ObjectiveMarkerKey, string.Empty))
                    && string.IsNullOrEmpty(zdo.GetString(NonHatchingEggMarkerKey, string.Empty))))
            {
                return false;
            }
            egg.enabled = false;
            return true;
        }

        /// <summary>
        /// Does nothing for a null ZDO or an empty token.
        /// </summary>
        internal static void MarkNonHatchingEgg(ZDO zdo, string token)
        {
            if (zdo != null && !string.IsNullOrEmpty(token))
            {
                zdo.Set(NonHatchingEggMarkerKey, token);
            }
        }

        /// <summary>
        /// True only when the target is a marked objective and the attacker's prefab name, with
        /// "(Clone)" stripped, is Seeker, SeekerBrute or SeekerBrood. Hits with no attacking
        /// Character return false.
        /// </summary>
        internal static bool IgnoreSeekerFamilyDamage(Destructible objective, HitData hit)
        {
            if (objective == null || hit == null)
            {
                return false;
            }
            ZNetView view = objective.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(ObjectiveMarkerKey, string.Empty)))
            {
                return false;
            }
            Character attacker = hit.GetAttacker();
            return attacker != null && SeekerFamilyPrefabs.Contains(CleanPrefabName(attacker.gameObject));
        }

        /// <summary>
        /// Runs on the server only. It reads the token from the destroyed objective's ZDO, sets the
        /// destroyed key if it is not already set, and places the mist anchor where the objective
        /// stood.
        /// </summary>
        private static void OnObjectiveDestroyed(Destructible objective)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
            {
                return;
            }

            ZNetView view = objective != null ? objective.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(ObjectiveMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            string destroyedKey = StateKey("bifrost_surface_seeker_nest_destroyed_", token);
            if (!ZoneSystem.instance.GetGlobalKey(destroyedKey))
            {
                ZoneSystem.instance.SetGlobalKey(destroyedKey);
            }
            EnsureMistAnchor(objective.transform.position, token);
        }

        /// <summary>
        /// True once the destroyed key for the token exists; false when no ZoneSystem is loaded.
        /// </summary>
        internal static bool NestDestroyed(string token)
        {
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(StateKey("bifrost_surface_seeker_nest_destroyed_", token));
        }

        /// <summary>
        /// Adds at most one level-1 Seeker per call. For example, three live basic Seekers within
        /// 30m spawn one more, while four spawn none. Only the plain Seeker prefab is counted,
        /// whatever its marker, and nothing spawns after the nest is destroyed.
        /// </summary>
        internal static void SpawnRenewableSeeker(Vector3 center, string token)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }
            if (NestDestroyed(token))
            {
                return;
            }

            int nearbySeekers = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !string.Equals(CleanPrefabName(character.gameObject), BasicSeekerPrefabName, StringComparison.Ordinal))
                {
                    continue;
                }

                Vector3 offset = character.transform.position - center;
                offset.y = 0f;
                // Vertical difference is dropped, and the comparison with 900 (30 squared)
                // includes the boundary.
                if (offset.sqrMagnitude <= RenewableSpawnRadius * RenewableSpawnRadius)
                {
                    nearbySeekers++;
                }
            }

            if (nearbySeekers >= RenewableBasicSeekerCap)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(BasicSeekerPrefabName);
            if (prefab == null)
            {
                return;
            }
            if (!TryFindRenewableSpawnPoint(center, out Vector3 spawnPoint))
            {
                return;
            }

            GameObject seeker = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
            ZNetView view = seeker.GetComponent<ZNetView>();
            Character spawnedCharacter = seeker.GetComponent<Character>();
            // A spawned object without the expected components is destroyed instead of being left
            // unmarked.
            if (view == null || view.GetZDO() == null || spawnedCharacter == null)
            {
                ZNetScene.instance.Destroy(seeker);
                return;
            }

            view.GetZDO().Set(DefenderMarkerKey, token);
            spawnedCharacter.SetLevel(1);
            _log?.LogInfo("Bifrost_SurfaceSeekerNest " + token + " replaced one missing basic Seeker (local count was " + nearbySeekers + ").");
        }

        /// <summary>
        /// Tries up to eight random points 8 to 18m from the centre in any direction and takes the
        /// first with a known ground height, placed 0.5m above it. Returns false with Vector3.zero
        /// if all eight fail.
        /// </summary>
        private static bool TryFindRenewableSpawnPoint(Vector3 center, out Vector3 spawnPoint)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(8f, 18f);
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                if (ZoneSystem.instance.GetGroundHeight(candidate, out float groundHeight))
                {
                    candidate.y = groundHeight + 0.5f;
                    spawnPoint = candidate;
                    return true;
                }
            }
            spawnPoint = Vector3.zero;
            return false;
        }

        /// <summary>
        /// After a 3-second wait, acts only for nests whose cleared key is set. It looks for a
        /// tagged anchor first among loaded objects, then among all persisted demister ZDOs, and
        /// places a new one only when neither has it.
        /// </summary>
        internal static IEnumerator RecoverMistAnchor(Vector3 position, string token)
        {
            yield return new WaitForSeconds(3f);
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGlobalKey(StateKey("bifrost_surface_seeker_nest_cleared_", token)))
            {
                yield break;
            }
            if (HasLoadedMistAnchor(token))
            {
                yield break;
            }

            if (ZDOMan.instance != null)
            {
                var persistedAnchors = new List<ZDO>();
                int sectorIndex = 0;
                int attempts = 0;
                // The iterative call returns false until all sectors are scanned, advancing
                // sectorIndex each time. One batch runs per frame, and the scan gives up after
                // 1024 extra frames.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(DemisterPrefabName, persistedAnchors, ref sectorIndex))
                {
                    if (++attempts > 1024)
                    {
                        yield break;
                    }
                    yield return null;
                }
                foreach (ZDO zdo in persistedAnchors)
                {
                    if (zdo != null && string.Equals(zdo.GetString(DemisterMarkerKey, string.Empty), token, StringComparison.Ordinal))
                    {
                        yield break;
                    }
                }
            }

            if (EnsureMistAnchor(position, token))
            {
                _log?.LogInfo("Recreated missing permanent mist clearing for surface nest " + token + ".");
            }
        }

        /// <summary>
        /// After a 2-second wait on the server, scans every loaded SeekerEgg within 9m horizontally
        /// of the pit centre. Eggs with no marker get this nest's pit marker, and every egg in
        /// range, including the objective, is passed to ConfigureEggSettlement.
        /// </summary>
        internal static IEnumerator RecoverLegacyEggSettlement(Vector3 position, string token)
        {
            yield return new WaitForSeconds(2f);
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                yield break;
            }

            Vector3 pitCenter = position + PitCenterOffset;
            float recoveryRadius = EggPitOuterRadius + 2f;
            float recoveryRadiusSqr = recoveryRadius * recoveryRadius;
            int recovered = 0;
            bool objectiveFound = false;
            int legacyEggMarkers = 0;
            // Shares the pinned diagnostic token with ShouldDiagnoseSettlement, so only the first
            // nest seen logs its scan.
            if (string.IsNullOrEmpty(_settlementDiagnosticToken))
            {
                _settlementDiagnosticToken = token;
            }
            bool diagnose = string.Equals(_settlementDiagnosticToken, token, StringComparison.Ordinal);
            if (diagnose)
            {
                _log?.LogInfo("Surface Seeker nest recovery scan [" + token + "] at " + FormatPosition(position)
                    + " (pit center " + FormatPosition(pitCenter) + ").");
            }

            foreach (Destructible destructible in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (destructible == null || !string.Equals(CleanPrefabName(destructible.gameObject), ObjectivePrefabName, StringComparison.Ordinal))
                {
                    continue;
                }

                Vector3 offset = destructible.transform.position - pitCenter;
                offset.y = 0f;
                if (offset.sqrMagnitude > recoveryRadiusSqr)
                {
                    continue;
                }

                ZNetView view = destructible.GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null)
                {
                    continue;
                }
                // Only an objective carrying this exact token counts as found. Every other egg in
                // range adds to recovered.
                bool currentObjective = string.Equals(zdo.GetString(ObjectiveMarkerKey, string.Empty), token, StringComparison.Ordinal);
                if (currentObjective)
                {
                    objectiveFound = true;
                }

                if (!currentObjective
                    && string.IsNullOrEmpty(zdo.GetString(ObjectiveMarkerKey, string.Empty))
                    && string.IsNullOrEmpty(zdo.GetString(EggPitMarkerKey, string.Empty))
                    && string.IsNullOrEmpty(zdo.GetString(NonHatchingEggMarkerKey, string.Empty)))
                {
                    zdo.Set(EggPitMarkerKey, token);
                    legacyEggMarkers++;
                }
                if (!currentObjective)
                {
                    recovered++;
                }
                ConfigureEggSettlement(destructible);
            }

            if (diagnose)
            {
                _log?.LogInfo("Surface Seeker nest recovery result [" + token + "]: " + recovered
                    + " small eggs recovered (" + legacyEggMarkers + " legacy eggs newly marked); central objective "
                    + (objectiveFound ? "found" : "not found") + ".");
            }
        }

        /// <summary>
        /// Checks only loaded objects that have a WearNTear and a ZDO; persisted but unloaded
        /// anchors are not seen here.
        /// </summary>
        private static bool HasLoadedMistAnchor(string token)
        {
            foreach (WearNTear wear in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                ZNetView view = wear != null ? wear.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null && string.Equals(zdo.GetString(DemisterMarkerKey, string.Empty), token, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a tagged anchor is already loaded. Otherwise it places a demister on
        /// the ground, keeping the given height if none is found, then tags and configures it and
        /// sets the cleared key that RecoverMistAnchor looks for. Returns false if the prefab or
        /// its components are missing.
        /// </summary>
        private static bool EnsureMistAnchor(Vector3 position, string token)
        {
            if (HasLoadedMistAnchor(token))
            {
                return true;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DemisterPrefabName) : null;
            if (prefab == null)
            {
                _log?.LogError("Surface Seeker nest was cleared, but dverger_demister_large was unavailable.");
                return false;
            }

            if (ZoneSystem.instance.GetGroundHeight(position, out float groundHeight))
            {
                position.y = groundHeight;
            }
            GameObject anchor = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            ZNetView view = anchor.GetComponent<ZNetView>();
            WearNTear wear = anchor.GetComponent<WearNTear>();
            if (view == null || view.GetZDO() == null || wear == null)
            {
                ZNetScene.instance.Destroy(anchor);
                _log?.LogError("Large Dvergr demister lacks persistent WearNTear/ZNetView components.");
                return false;
            }

            view.GetZDO().Set(DemisterMarkerKey, token);
            ConfigureMistAnchor(wear);
            string clearedKey = StateKey("bifrost_surface_seeker_nest_cleared_", token);
            if (!ZoneSystem.instance.GetGlobalKey(clearedKey))
            {
                ZoneSystem.instance.SetGlobalKey(clearedKey);
            }
            _log?.LogInfo("Surface Seeker nest " + token + " permanently cleared a "
                + MistClearingRadius.ToString("0") + "m mist pocket.");
            return true;
        }

        /// <summary>
        /// Acts only on demisters carrying the marker. Each force field is scaled by the inverse of
        /// its parent's world scale so its own world scale is about 1, then its end range is set to
        /// 33m. For example, a parent scale of 2 gives 0.5. The divisor is floored at 0.01, so a
        /// zero scale gives 100.
        /// </summary>
        internal static void ConfigureMistAnchor(WearNTear wear)
        {
            if (!IsMistAnchor(wear))
            {
                return;
            }

            wear.m_triggerPrivateArea = false;
            foreach (ParticleSystemForceField forceField in wear.GetComponentsInChildren<ParticleSystemForceField>(true))
            {
                Transform parent = forceField.transform.parent;
                Vector3 lossyScale = parent != null ? parent.lossyScale : Vector3.one;
                forceField.transform.localScale = new Vector3(
                    1f / Mathf.Max(EggSettlementPositionThreshold, lossyScale.x),
                    1f / Mathf.Max(EggSettlementPositionThreshold, lossyScale.y),
                    1f / Mathf.Max(EggSettlementPositionThreshold, lossyScale.z));
                forceField.endRange = MistClearingRadius;
            }
        }

        /// <summary>
        /// Any non-empty demister marker counts, whatever nest it names.
        /// </summary>
        internal static bool IsMistAnchor(WearNTear wear)
        {
            if (wear == null)
            {
                return false;
            }
            ZNetView view = wear.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(DemisterMarkerKey, string.Empty));
        }

        /// <summary>
        /// Formats the zone coordinates as "x:y"; for example zone (-3, 12) gives "-3:12".
        /// </summary>
        private static string ZoneToken(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            return zone.x + ":" + zone.y;
        }

        /// <summary>
        /// Replaces colons with underscores in the global key name. For example, the created prefix
        /// with "-3:12" becomes "bifrost_surface_seeker_nest_created_-3_12". The token must not be
        /// null.
        /// </summary>
        private static string StateKey(string prefix, string token)
        {
            return prefix + token.Replace(':', '_');
        }

        /// <summary>
        /// Strips the "(Clone)" suffix Unity adds to instantiated objects, so "Seeker(Clone)"
        /// becomes "Seeker". Other suffixes are left in place, and a null object or empty name
        /// gives an empty string.
        /// </summary>
        private static string CleanPrefabName(GameObject gameObject)
        {
            if (gameObject == null || string.IsNullOrEmpty(gameObject.name))
            {
                return string.Empty;
            }
            return gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? gameObject.name.Substring(0, gameObject.name.Length - "(Clone)".Length)
                : gameObject.name;
        }
    }
}
