/*
 * Adds a custom world location to Valheim's location placement without spawning any prefab for it.
 * Each placed spot is recorded in a world global key, and an encounter is built there later when a
 * player comes near. RegisterLocation must run on the ZoneSystem first so that the Harmony patches
 * at the end can recognise the location by name, hash and group. Those patches redirect counting,
 * spacing, lookup and spawning for it. SpawnLocation and SaveOrigins write the origin list, and
 * the Run coroutine started by Initialize reads it every few seconds on the server.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class SkygraveSystem
    {
        internal const string LocationName = "Bifrost_Skygrave";
        private const string LocationGroup = "Bifrost_Skygraves";
        private const string PlaceholderAssetId = "1034e885deadae74a8ebf7dff36cdb80";
        private const int RequestedLocations = 48;
        private const float MinimumSeparation = 2000f;
        private const string OriginsKey = "bifrost_skygrave_origins";
        private const string AbominationMarkerKey = "Bifrost.SkygraveAbomination";
        private const string GuardianSpawnedKeyPrefix =
            "bifrost_skygrave_guardian_spawned_";
        private const float UpdateSeconds = 5f;
        private const float ActivationRange = 190f;
        /// <summary>
        /// Host that runs the polling coroutine and every recovery and audit coroutine;
        /// ScheduleTarAudit does nothing while it is null, and Shutdown sets it to null.
        /// </summary>
        private static MonoBehaviour _host;
        private static ManualLogSource _log;
        private static Coroutine _loop;
        /// <summary>
        /// ZoneSystem whose GenerateLocationsCompleted event has SaveOrigins attached; ObserveWorld
        /// moves the handler from the old world to the new one when this changes.
        /// </summary>
        private static ZoneSystem _world;
        /// <summary>
        /// Registered location definition; null until RegisterLocation succeeds, and returned by
        /// FindLocationByName.
        /// </summary>
        private static ZoneSystem.ZoneLocation _location;
        /// <summary>
        /// Tokens whose recovery coroutine is running, so the five-second loop starts at most one
        /// Recover per token until that coroutine finishes and removes the token.
        /// </summary>
        private static readonly HashSet<string> Recovering =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of the form label:token already scheduled for this world, so repeated full spawns
        /// in the same zone produce one audit.
        /// </summary>
        private static readonly HashSet<string> AuditedTar =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reflected private depth array of LiquidVolume; when null, every audit candidate counts
        /// as having no depth grid.
        /// </summary>
        private static readonly FieldInfo LiquidDepthsField =
            typeof(LiquidVolume).GetField("m_depths",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Reflected ZoneSystem dictionary from location hash to definition; RegisterLocation
        /// undoes registration if it cannot be read.
        /// </summary>
        private static readonly FieldInfo LocationsByHashField =
            AccessTools.Field(typeof(ZoneSystem), "m_locationsByHash");

        /// <summary>
        /// Must be called with a live MonoBehaviour; the stored coroutine handle is what lets
        /// Shutdown stop the loop.
        /// </summary>
        internal static void Initialize(MonoBehaviour host, ManualLogSource log)
        {
            _host = host;
            _log = log;
            _loop = host.StartCoroutine(Run());
        }

        /// <summary>
        /// Reverses Initialize and ObserveWorld: stops the loop, detaches SaveOrigins and forgets
        /// all cached state, so a later Initialize starts from nothing.
        /// </summary>
        internal static void Shutdown()
        {
            if (_host != null && _loop != null)
            {
                _host.StopCoroutine(_loop);
            }
            if (_world != null)
            {
                _world.GenerateLocationsCompleted -= SaveOrigins;
            }

            _loop = null;
            _host = null;
            _log = null;
            _world = null;
            _location = null;
            Recovering.Clear();
            AuditedTar.Clear();
        }

        /// <summary>
        /// Identity test used by the patches: an exact, case-sensitive match on m_name, false for
        /// null.
        /// </summary>
        internal static bool IsLocation(ZoneSystem.ZoneLocation location)
        {
            return location != null &&
                string.Equals(location.m_name, LocationName,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Reuses a definition already in m_locations or appends a new one, then writes it into the
        /// hash dictionary under the stable hash of its name. Any failure after the append removes
        /// it again and leaves _location null, so the location ends up registered in both places or
        /// in neither.
        /// </summary>
        internal static void RegisterLocation(ZoneSystem world)
        {
            if (world == null)
            {
                return;
            }

            _location = world.m_locations.Find(IsLocation);
            if (_location == null)
            {
                // Without a placeholder reference that resolves to a named asset nothing is added
                // to the list.
                if (!TryCreateRuntimeValidPlaceholder(out SoftReferenceableAssets.SoftReference<GameObject> placeholder))
                {
                    return;
                }

                _location = CreateLocation(placeholder);
                world.m_locations.Add(_location);
            }

            // Valheim caches locations by hash, not name, so Bifrost_Skygrave
            // is registered in that lookup as well.
            Dictionary<int, ZoneSystem.ZoneLocation> lookup =
                LocationsByHashField != null
                    ? LocationsByHashField.GetValue(world)
                        as Dictionary<int, ZoneSystem.ZoneLocation>
                    : null;
            if (lookup == null)
            {
                _log?.LogError(
                    "Could not register the unique Skygrave location lookup.");
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            // The same stable hash that BifrostSkygraveHashPatch makes ZoneLocation.Hash return
            // for this location, so both lookups agree.
            int hash = StringExtensionMethods.GetStableHashCode(LocationName);
            // A slot already holding this location is overwritten with the current definition; a
            // slot held by a different location is left untouched and registration is undone.
            if (lookup.TryGetValue(hash, out ZoneSystem.ZoneLocation existing) &&
                !IsLocation(existing))
            {
                _log?.LogError("The Skygrave location hash is already in use.");
                world.m_locations.Remove(_location);
                _location = null;
                return;
            }

            lookup[hash] = _location;
            _log?.LogInfo(
                "Registered independent Skygrave location " + LocationName +
                " (requested " + RequestedLocations +
                ", minimum separation " + MinimumSeparation.ToString("0") +
                "m; no tar prefab or terrain modification).");
        }

        /// <summary>
        /// Parses the fixed asset id and accepts it only if the soft reference yields a non-empty
        /// name; a parse failure, an empty name or an exception all return false with a default
        /// reference.
        /// </summary>
        private static bool TryCreateRuntimeValidPlaceholder(
            out SoftReferenceableAssets.SoftReference<GameObject> placeholder)
        {
            placeholder = default;
            if (!SoftReferenceableAssets.AssetID.TryParse(
                    PlaceholderAssetId, out SoftReferenceableAssets.AssetID assetId))
            {
                return false;
            }

            var reference =
                new SoftReferenceableAssets.SoftReference<GameObject>(assetId);
            try
            {
                // Any exception from reading Name is logged and treated as an invalid placeholder.
                if (string.IsNullOrEmpty(reference.Name))
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                _log?.LogError(
                    "Skygrave placeholder validation failed: " + exception.Message);
                return false;
            }

            placeholder = reference;
            return true;
        }

        /// <summary>
        /// Describes 48 Meadows spots between altitude 4 and 100 with a terrain delta of up to 5,
        /// kept at least 2000 apart within the group. The placeholder only fills the prefab field,
        /// because the spawn patch returns null instead of instantiating anything.
        /// </summary>
        private static ZoneSystem.ZoneLocation CreateLocation(
            SoftReferenceableAssets.SoftReference<GameObject> placeholder)
        {
            return new ZoneSystem.ZoneLocation
            {
                m_name = LocationName,
                m_enable = true,
                m_prefabName = LocationName,
                m_prefab = placeholder,
                m_biome = Heightmap.Biome.Meadows,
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
                m_randomRotation = true,
                m_slopeRotation = false,
                m_snapToWater = false,
                m_interiorRadius = 0f,
                m_exteriorRadius = 35f,
                m_clearArea = false,
                m_minTerrainDelta = 0f,
                m_maxTerrainDelta = 5f,
                m_minimumVegetation = 0f,
                m_maximumVegetation = 1f,
                m_surroundCheckVegetation = false,
                m_surroundCheckDistance = 35f,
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
                m_foldout = false,
            };
        }

        /// <summary>
        /// Postfix target for the Hash getter: swaps in the name's stable hash only for this
        /// location and passes every other result through.
        /// </summary>
        internal static int GetLocationHash(ZoneSystem.ZoneLocation location,
            int original)
        {
            return IsLocation(location)
                ? StringExtensionMethods.GetStableHashCode(LocationName)
                : original;
        }

        /// <summary>
        /// Counts placed instances of this location in the world's instance list; used instead of
        /// the game's own count.
        /// </summary>
        internal static int CountLocations(ZoneSystem world)
        {
            return world.GetLocationList().Count(value => IsLocation(value.m_location));
        }

        internal static bool IsLocationGroup(string group)
        {
            return string.Equals(group, LocationGroup, StringComparison.Ordinal);
        }

        /// <summary>
        /// Spacing check for the group: true when any placed instance of this location lies
        /// strictly closer than radius. For example, radius 2000 gives 4,000,000 squared, so an
        /// instance 1999.9 away (3,999,600) counts and one exactly 2000 away does not.
        /// </summary>
        internal static bool OwnLocationInRange(ZoneSystem world,
            Vector3 point, float radius)
        {
            float radiusSquared = radius * radius;
            return world.GetLocationList().Any(instance =>
                IsLocation(instance.m_location) &&
                (instance.m_position - point).sqrMagnitude < radiusSquared);
        }

        /// <summary>
        /// Case-insensitive, unlike IsLocation, so 'bifrost_skygrave' also matches; returns null
        /// for other names or before registration.
        /// </summary>
        internal static ZoneSystem.ZoneLocation FindLocationByName(string name)
        {
            return string.Equals(name, LocationName,
                StringComparison.OrdinalIgnoreCase)
                ? _location
                : null;
        }

        /// <summary>
        /// Stands in for the game's spawn: only a full spawn on the server records the origin with
        /// its rotation, and no object is created, so callers always get null.
        /// </summary>
        internal static GameObject SpawnLocation(Vector3 center, Quaternion rotation,
            ZoneSystem.SpawnMode mode)
        {
            if (mode == ZoneSystem.SpawnMode.Full && ZNet.instance != null &&
                ZNet.instance.IsServer())
            {
                RecordOrigin(center, rotation, string.Empty);
            }
            return null;
        }

        /// <summary>
        /// Calling again with the same world does nothing; otherwise the per-world recovery and
        /// audit sets are cleared along with the event switch.
        /// </summary>
        internal static void ObserveWorld(ZoneSystem world)
        {
            if (_world == world)
            {
                return;
            }
            if (_world != null)
            {
                _world.GenerateLocationsCompleted -= SaveOrigins;
            }
            _world = world;
            Recovering.Clear();
            AuditedTar.Clear();
            if (_world != null)
            {
                _world.GenerateLocationsCompleted += SaveOrigins;
            }
        }

        /// <summary>
        /// Non-authoritative record with identity rotation and no variant; it is skipped when the
        /// zone already has an entry.
        /// </summary>
        internal static void RecordOrigin(Vector3 center)
        {
            RecordOrigin(center, Quaternion.identity, string.Empty, false);
        }

        /// <summary>
        /// Authoritative record that replaces any existing entry for the zone.
        /// </summary>
        internal static void RecordOrigin(Vector3 center, Quaternion rotation,
            string sourceVariant)
        {
            RecordOrigin(center, rotation, sourceVariant, true);
        }

        /// <summary>
        /// Keeps the origin list in one global key whose value is entries joined by ';', each
        /// shaped 'zoneX:zoneY=x,y,z,yaw,variant'. Each zone token has one entry: an authoritative
        /// write replaces it, and a non-authoritative write is skipped if one exists. Runs only on
        /// the server.
        /// </summary>
        private static void RecordOrigin(Vector3 center, Quaternion rotation,
            string sourceVariant, bool authoritativeRotation)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null ||
                !ZNet.instance.IsServer())
            {
                return;
            }

            // Entries are keyed by zone, so two origins in the same zone share one entry and the
            // later authoritative write wins.
            string token = Token(center);
            ZoneSystem.instance.GetGlobalKey(OriginsKey, out string stored);
            // Persist the spawned yaw and, when known, the authored source variant.
            var entries = new List<string>((stored ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            string existing = entries.FirstOrDefault(
                value => value.StartsWith(token + "=", StringComparison.Ordinal));
            if (!authoritativeRotation && !string.IsNullOrEmpty(existing))
            {
                // Keep an authoritative record instead of replacing it with identity.
                return;
            }
            if (!string.IsNullOrEmpty(existing))
            {
                entries.Remove(existing);
            }
            // Round-trip 'R' formatting with the invariant culture lets TryOrigin read back the
            // exact floats. Only the yaw of the rotation is kept; for example, center (120.5,
            // 34.25, -88) at yaw 90 with variant V becomes 'token=120.5,34.25,-88,90,V'.
            string origin = token + "=" +
                center.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                center.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                center.z.ToString("R", CultureInfo.InvariantCulture) + "," +
                rotation.eulerAngles.y.ToString("R", CultureInfo.InvariantCulture) +
                "," + (sourceVariant ?? string.Empty);
            entries.Add(origin);
            // The value follows the key after a space; entries are sorted so the same set always
            // yields the same string.
            ZoneSystem.instance.SetGlobalKey(
                OriginsKey + " " +
                    string.Join(";", entries.OrderBy(value => value).ToArray()));
        }

        /// <summary>
        /// Starts a delayed tar audit for a full server-side spawn, at most once per label and
        /// zone. The label separates this location from any other location passed in, and the
        /// variant is that location's prefab name, or 'unknown' for null.
        /// </summary>
        internal static void ScheduleTarAudit(Vector3 center,
            ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode)
        {
            if (mode != ZoneSystem.SpawnMode.Full || _host == null ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            string token = Token(center);
            string label = IsLocation(location) ? "Skygrave" : "vanilla/anomaly";
            string sourceVariant = location != null ? location.m_prefabName : "unknown";
            if (AuditedTar.Add(label + ":" + token))
            {
                _host.StartCoroutine(AuditTar(center, token, sourceVariant, label));
            }
        }

        /// <summary>
        /// Diagnostic only: after 8 seconds it picks the best tar LiquidVolume within 35 m of the
        /// origin horizontally and logs its surface height against the ground height. It changes
        /// nothing in the world.
        /// </summary>
        private static IEnumerator AuditTar(Vector3 center, string token,
            string sourceVariant, string label)
        {
            yield return new WaitForSeconds(8f);
            if (ZoneSystem.instance == null)
            {
                yield break;
            }

            LiquidVolume best = null;
            float bestDistance = float.MaxValue;
            int bestInitialization = -1;
            var candidates = new List<string>();
            foreach (LiquidVolume liquid in
                UnityEngine.Object.FindObjectsByType<LiquidVolume>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (liquid == null || liquid.m_liquidType != LiquidType.Tar)
                {
                    continue;
                }

                Vector3 delta = liquid.transform.position - center;
                delta.y = 0f;
                float distance = delta.sqrMagnitude;
                // Only horizontal distance is compared, squared against 1225, so a volume 30 m
                // away but 50 m above still qualifies.
                if (distance > 35f * 35f)
                {
                    continue;
                }

                // Inspect the lifecycle data rather than the object's name.
                IList depths = LiquidDepthsField != null
                    ? LiquidDepthsField.GetValue(liquid) as IList
                    : null;
                bool hasDepthGrid = depths != null && depths.Count > 0;
                bool active = liquid.gameObject.activeInHierarchy;
                ZNetView view = liquid.GetComponent<ZNetView>();
                bool netObject = view != null && view.IsValid();
                // Bit score for how far the volume is set up, with depth grid above active above
                // networked. A volume with a grid but inactive scores 4 and beats an active
                // networked one without a grid, which scores 3.
                int initialization = (hasDepthGrid ? 4 : 0) +
                    (active ? 2 : 0) + (netObject ? 1 : 0);
                candidates.Add(liquid.name + "@" + Mathf.Sqrt(distance).ToString("0.0") +
                    "m active=" + active + " znet=" + netObject +
                    " depthGrid=" + (depths != null ? depths.Count : 0));
                // Highest score wins and ties go to the nearer volume; the starting score of -1
                // means the first candidate is always taken.
                if (initialization > bestInitialization ||
                    (initialization == bestInitialization && distance < bestDistance))
                {
                    bestInitialization = initialization;
                    bestDistance = distance;
                    best = liquid;
                }
            }

            string prefix = "Tar lifecycle audit " + label + " " + token +
                " [" + sourceVariant + "]";
            if (best == null)
            {
                _log?.LogWarning(
                    prefix + ": no Tar LiquidVolume exists within 35m of the origin.");
                yield break;
            }

            IList depthCells = LiquidDepthsField != null
                ? LiquidDepthsField.GetValue(best) as IList
                : null;
            if (depthCells == null || depthCells.Count == 0)
            {
                _log?.LogWarning(
                    prefix + ": found " + candidates.Count +
                    " Tar LiquidVolume candidate(s), but none has an initialized" +
                    " depth grid after 8s. " + string.Join("; ", candidates.ToArray()) +
                    ".");
                yield break;
            }

            // The terrain-delta radius defaults to 20 m, or uses the exterior radius of the first
            // location whose prefab name matches the variant, ignoring case.
            float maxDelta = 20f;
            if (ZoneSystem.instance.m_locations.FirstOrDefault(
                    location => location != null &&
                        string.Equals(location.m_prefabName, sourceVariant,
                            StringComparison.OrdinalIgnoreCase)) is
                ZoneSystem.ZoneLocation sourceLocation)
            {
                maxDelta = sourceLocation.m_exteriorRadius;
            }

            float terrainDelta = 0f;
            Vector3 terrainPosition = Vector3.zero;
            if (WorldGenerator.instance != null)
            {
                WorldGenerator.instance.GetTerrainDelta(center, maxDelta,
                    out terrainDelta, out terrainPosition);
            }

            float groundHeight = center.y;
            ZoneSystem.instance.GetGroundHeight(center, out groundHeight);
            float surface;
            try
            {
                surface = best.GetSurface(center);
            }
            catch (Exception exception)
            {
                _log?.LogWarning(
                    prefix + ": initialized liquid surface query still failed: " +
                    exception.GetType().Name + ". Candidates: " +
                    string.Join("; ", candidates.ToArray()) + ".");
                yield break;
            }

            // Positive depth means liquid above ground at the origin; over 0.05 m it is logged as
            // visible. For example, surface 31.30 over ground 31.20 gives 0.10.
            float depth = surface - groundHeight;
            string visibility = depth > 0.05f
                ? "visible at center"
                : "component present but center dry/submerged";
            _log?.LogInfo(
                prefix + ": selected Tar LiquidVolume '" + best.name +
                "' from " + candidates.Count + " candidate(s), " +
                Mathf.Sqrt(bestDistance).ToString("0.0") + "m from origin; center surface=" +
                surface.ToString("0.00") + ", terrain=" +
                groundHeight.ToString("0.00") + ", visible depth=" +
                depth.ToString("0.00") + "m; liquid grid=" + best.m_width + "x" +
                best.m_width + " at " + best.m_scale.ToString("0.##") +
                "m; terrain delta across " + maxDelta.ToString("0.#") + "m radius=" +
                terrainDelta.ToString("0.00") + "m; " + visibility +
                ". Candidates: " + string.Join("; ", candidates.ToArray()) + ".");
        }

        /// <summary>
        /// GenerateLocationsCompleted handler: gives every placed instance an entry, adding
        /// identity-rotation entries only for zones not already recorded, then logs how many
        /// entries the key holds in total.
        /// </summary>
        private static void SaveOrigins()
        {
            if (_world == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            foreach (ZoneSystem.LocationInstance instance in _world.GetLocationList())
            {
                if (IsLocation(instance.m_location))
                {
                    RecordOrigin(instance.m_position);
                }
            }
            _world.GetGlobalKey(OriginsKey, out string value);
            int count = string.IsNullOrEmpty(value)
                ? 0
                : value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
            _log?.LogInfo(
                "Recorded " + count +
                " independent Skygrave origins for reload-safe encounters.");
        }

        /// <summary>
        /// Server poll every five seconds that rereads the origin list on each pass. It builds or
        /// repairs the encounter at origins that have a living player within 190 m and a loaded
        /// zone. Passes where the server is not ready are skipped, and the loop keeps running.
        /// </summary>
        private static IEnumerator Run()
        {
            while (true)
            {
                yield return new WaitForSeconds(UpdateSeconds);
                if (!ServerReady())
                {
                    continue;
                }
                // Picks up a new or replaced ZoneSystem; ServerReady ensures the instance is not
                // null, so _world is set before it is read below.
                if (_world != ZoneSystem.instance)
                {
                    ObserveWorld(ZoneSystem.instance);
                }

                _world.GetGlobalKey(OriginsKey, out string value);
                foreach (string origin in (value ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Malformed entries are skipped silently, and the player check runs before the
                    // zone-loaded check.
                    if (TryOrigin(origin, out string token, out Vector3 center,
                            out Quaternion rotation, out string sourceVariant) &&
                        HasPlayerNear(center) && _world.IsZoneLoaded(center))
                    {
                        EnsureEncounter(center, rotation, sourceVariant, token);
                    }
                }
            }
        }

        /// <summary>
        /// Decides each origin on every pass: finished encounters are left alone, started ones
        /// without a running sequence get one recovery coroutine, and unstarted ones are created or
        /// found and given their guardian.
        /// </summary>
        private static void EnsureEncounter(Vector3 center,
            Quaternion rotation, string sourceVariant, string token)
        {
            if (SkyLeviathanCollapseSystem.IsCompleted(token))
            {
                return;
            }

            const float launchHeight = 55f;
            Vector3 leviathanPosition = center + Vector3.up * launchHeight;
            Vector3 supportPosition =
                SkyLeviathanPrototypeSystem.GetAuthoredSupportPosition(
                    center, rotation, sourceVariant);
            if (SkyLeviathanCollapseSystem.HasStarted(token))
            {
                if (SkyLeviathanCollapseSystem.IsSequenceActive(token))
                {
                    // An in-process collapse/drop owner is still responsible.
                    return;
                }
                // HashSet.Add returns false while a recovery for the token is running, so polls
                // every five seconds do not stack coroutines.
                if (Recovering.Add(token))
                {
                    _host.StartCoroutine(
                        Recover(token, supportPosition, leviathanPosition));
                }
                return;
            }

            // Runs on every pass while a player is near, so the guardian step below must find
            // existing objects instead of adding more.
            GameObject leviathan =
                SkyLeviathanPrototypeSystem.EnsureSkygraveEncounter(
                    center, rotation, token, sourceVariant);
            EnsureSummitAbomination(token, leviathan);
        }

        /// <summary>
        /// Waits for the collapse system's recovery to finish, then frees the token so a later pass
        /// may start another recovery if one is still needed.
        /// </summary>
        private static IEnumerator Recover(string token, Vector3 center,
            Vector3 leviathanPosition)
        {
            yield return SkyLeviathanCollapseSystem.RecoverIfNeeded(
                token, center, leviathanPosition, _log);
            Recovering.Remove(token);
        }

        /// <summary>
        /// Keeps at most one guardian per encounter token. It finds every networked object marked
        /// as this token's Abomination, keeps the first, forces it to level 1, and destroys the
        /// rest. A per-token global key records that a guardian existed, so once that guardian is
        /// gone no new one is spawned for the token.
        /// </summary>
        internal static void EnsureSummitAbomination(string token, GameObject leviathan)
        {
            if (string.IsNullOrEmpty(token) || leviathan == null ||
                ZoneSystem.instance == null || ZNetScene.instance == null ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Colons are replaced, so token '3:-2' gives the key
            // 'bifrost_skygrave_guardian_spawned_3_-2'.
            string guardianKey = GuardianSpawnedKeyPrefix + token.Replace(':', '_');
            GameObject existing = null;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetBool(AbominationMarkerKey, false) &&
                    string.Equals(zdo.GetString(SkyLeviathanPrototypeSystem.EncounterKey,
                            string.Empty), token, StringComparison.Ordinal))
                {
                    if (existing == null)
                    {
                        existing = view.gameObject;
                        var existingCharacter = existing.GetComponent<Character>();
                        if (existingCharacter != null && existingCharacter.GetLevel() != 1)
                        {
                            existingCharacter.SetLevel(1);
                        }
                    }
                    else
                    {
                        // Ownership is taken before the duplicate is destroyed through ZNetScene.
                        if (!view.IsOwner())
                        {
                            view.ClaimOwnership();
                        }
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                }
            }
            if (existing != null)
            {
                // Sets the key if it is missing, so a guardian found in the world counts as
                // spawned.
                if (!ZoneSystem.instance.GetGlobalKey(guardianKey))
                {
                    ZoneSystem.instance.SetGlobalKey(guardianKey);
                }
                return;
            }
            // No guardian was found but the key is set: one was spawned before and is gone, so it
            // is not replaced.
            if (ZoneSystem.instance.GetGlobalKey(guardianKey))
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("Abomination");
            if (prefab == null)
            {
                _log?.LogWarning(
                    "Skygrave " + token + " could not find the vanilla Abomination prefab.");
                return;
            }

            // Placed just above the leviathan's highest solid collider, facing the same way as the
            // leviathan.
            Vector3 spawnPosition = SummitPosition(leviathan);
            GameObject abomination = UnityEngine.Object.Instantiate(
                prefab, spawnPosition, leviathan.transform.rotation);
            var abominationView = abomination.GetComponent<ZNetView>();
            var character = abomination.GetComponent<Character>();
            ZDO abominationZdo = abominationView != null && abominationView.IsValid()
                ? abominationView.GetZDO()
                : null;
            // Without a valid ZDO the marker cannot be stored, so the object is destroyed instead
            // of being left unmarked.
            if (abominationZdo == null || character == null)
            {
                UnityEngine.Object.Destroy(abomination);
                _log?.LogWarning(
                    "Skygrave " + token + " could not create a persistent summit Abomination.");
                return;
            }
            // Present the guardian as an unstarred beast.
            character.SetLevel(1);
            // The marker and token are what the scan above matches on later passes.
            abominationZdo.Set(AbominationMarkerKey, true);
            abominationZdo.Set(SkyLeviathanPrototypeSystem.EncounterKey, token);
            abominationZdo.Set(-841210880, true);
            ZoneSystem.instance.SetGlobalKey(guardianKey);
            _log?.LogInfo(
                "Spawned one unstarred Abomination on Skygrave " + token + " at " +
                Format(spawnPosition) + ".");
        }

        /// <summary>
        /// Returns the leviathan's position with y set 0.5 m above the top of its highest enabled,
        /// non-trigger collider, searching inactive children too. For example, colliders topping
        /// out at y 87.2 give y 87.7. With no such collider it uses 10 m above the leviathan's
        /// position.
        /// </summary>
        private static Vector3 SummitPosition(GameObject leviathan)
        {
            Vector3 position = leviathan.transform.position + Vector3.up * 10f;
            float highest = float.MinValue;
            foreach (Collider collider in leviathan.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                highest = Mathf.Max(highest, collider.bounds.max.y);
            }
            if (highest > float.MinValue)
            {
                position.y = highest + 0.5f;
            }
            return position;
        }

        private static string Format(Vector3 position)
        {
            return "(" + position.x.ToString("0.0") + ", " +
                position.y.ToString("0.0") + ", " +
                position.z.ToString("0.0") + ")";
        }

        /// <summary>
        /// True if any living player is within 190 m, measured as 3D distance and inclusive;
        /// compared squared against 36,100.
        /// </summary>
        private static bool HasPlayerNear(Vector3 center)
        {
            float activationRangeSquared = ActivationRange * ActivationRange;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && !player.IsDead() &&
                    (player.transform.position - center).sqrMagnitude <=
                        activationRangeSquared)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zone coordinates as 'x:y', used as the key for origin entries, audits, recovery and
        /// guardian keys.
        /// </summary>
        private static string Token(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            return zone.x + ":" + zone.y;
        }

        /// <summary>
        /// Reads one entry back and requires exactly one '='. Five or more fields are read as
        /// x,y,z,yaw,variant; fewer are read as x,z followed by an optional yaw and variant, with y
        /// taken from ground height. A yaw that fails to parse leaves the identity rotation.
        /// </summary>
        private static bool TryOrigin(string entry, out string token,
            out Vector3 position, out Quaternion rotation, out string sourceVariant)
        {
            token = string.Empty;
            position = Vector3.zero;
            rotation = Quaternion.identity;
            sourceVariant = string.Empty;
            string[] parts = entry.Split('=');
            if (parts.Length != 2)
            {
                return false;
            }
            token = parts[0];
            string[] numbers = parts[1].Split(',');
            // For example, '3:-2=120.5,34.25,-88,90,V' gives (120.5, 34.25, -88), yaw 90 and
            // variant 'V'; a bad x, y or z rejects the entry.
            if (numbers.Length >= 5)
            {
                if (!float.TryParse(numbers[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float xCurrent) ||
                    !float.TryParse(numbers[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float yCurrent) ||
                    !float.TryParse(numbers[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float zCurrent))
                {
                    return false;
                }
                position = new Vector3(xCurrent, yCurrent, zCurrent);
                if (float.TryParse(numbers[3], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float yawCurrent))
                {
                    rotation = Quaternion.Euler(0f, yawCurrent, 0f);
                }
                sourceVariant = numbers[4];
                return true;
            }
            // Shorter form: '3:-2=120.5,-88,90' gives x 120.5, z -88, yaw 90 and no variant.
            if (numbers.Length < 2 ||
                !float.TryParse(numbers[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(numbers[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }
            if (numbers.Length >= 3 &&
                float.TryParse(numbers[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float yaw))
            {
                rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            if (numbers.Length >= 4)
            {
                sourceVariant = numbers[3];
            }
            // y stays 0 if no ground height is reported.
            position = new Vector3(x, 0f, z);
            if (ZoneSystem.instance.GetGroundHeight(position, out float y))
            {
                position.y = y;
            }
            return true;
        }

        /// <summary>
        /// All loop work needs the host, a running server, and both the ZoneSystem and ZNetScene
        /// instances.
        /// </summary>
        private static bool ServerReady()
        {
            return _host != null && ZNet.instance != null &&
                ZNet.instance.IsServer() && ZoneSystem.instance != null &&
                ZNetScene.instance != null;
        }
    }

    /// <summary>
    /// Makes this location's Hash the stable hash of its name, so it matches the entry
    /// RegisterLocation writes into the hash dictionary.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem.ZoneLocation), "get_Hash")]
    internal static class BifrostSkygraveHashPatch
    {
        private static void Postfix(ZoneSystem.ZoneLocation __instance,
            ref int __result)
        {
            __result = SkygraveSystem.GetLocationHash(__instance, __result);
        }
    }

    /// <summary>
    /// Replaces the game's count for this location with the number of placed instances; other
    /// locations run the original.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "CountNrOfLocation")]
    internal static class BifrostSkygraveCountPatch
    {
        private static bool Prefix(ZoneSystem __instance,
            ZoneSystem.ZoneLocation __0, ref int __result)
        {
            if (!SkygraveSystem.IsLocation(__0))
            {
                return true;
            }
            __result = SkygraveSystem.CountLocations(__instance);
            return false;
        }
    }

    /// <summary>
    /// For this group, the spacing test considers only this location's instances at the given point
    /// and radius; other groups run the original.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class BifrostSkygraveSpacingPatch
    {
        private static bool Prefix(ZoneSystem __instance, string __1,
            Vector3 __2, float __3, ref bool __result)
        {
            if (!SkygraveSystem.IsLocationGroup(__1))
            {
                return true;
            }
            __result = SkygraveSystem.OwnLocationInRange(__instance, __2, __3);
            return false;
        }
    }

    // A direct Skygrave lookup by name remains available.
    [HarmonyPatch(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(string) })]
    internal static class BifrostSkygraveLookupPatch
    {
        // Only fills a null result, so a location the game finds by that name is kept.
        private static void Postfix(string __0, ref ZoneSystem.ZoneLocation __result)
        {
            if (__result == null)
            {
                __result = SkygraveSystem.FindLocationByName(__0);
            }
        }
    }

    /// <summary>
    /// Skips the original spawn for this location and returns the null from SpawnLocation, which
    /// records the origin instead.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
    internal static class BifrostSkygraveSpawnPatch
    {
        private static bool Prefix(ZoneSystem.ZoneLocation __0, Vector3 __2,
            Quaternion __3, ZoneSystem.SpawnMode __4, ref GameObject __result)
        {
            if (!SkygraveSystem.IsLocation(__0))
            {
                return true;
            }
            __result = SkygraveSystem.SpawnLocation(__2, __3, __4);
            return false;
        }
    }
}
