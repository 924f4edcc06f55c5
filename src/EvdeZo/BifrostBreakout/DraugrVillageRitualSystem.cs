/*
 * Runs a server-side loop every five seconds that finds Draugr villages near living players,
 * either from placed world locations or from loaded greathall/longhouse rooms, and turns each one
 * into a one-time ritual encounter identified by its zone token. Augmenting a village creates a
 * Ward, an Abomination and optional demister, mist anchor, altar and torches, tags each with the
 * token in its ZDO, and records every creation step as a world global key so later passes create
 * only what is still missing. Later passes move the ritual objects back onto the computed ritual
 * centre, open nearby doors once, and check for completion. The internal entry points for loaded
 * objects, deaths, destroyed pieces and damage checks read the same ZDO markers and keys.
 * Completion needs both the Ward-destroyed and Abomination-dead keys; it then retires decorations
 * and schedules mist cleanup. Initialize starts the loop and Shutdown stops it and clears the
 * cached state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace EvdeZo.BifrostBreakout
{
    // Bounded Draugr-village augmentation around the MeadowsVillage
    // greathall/longhouse rooms near active players.
    internal static class DraugrVillageRitualSystem
    {
        /// <summary>
        /// Prefab names are resolved through ZNetScene.GetPrefab when needed. If the Ward or
        /// Abomination prefab is missing, augmentation cannot finish. If an optional prefab is
        /// missing, that step is skipped.
        /// </summary>
        internal const string WardPrefabName = "dverger_guardstone";
        internal const string DemisterPrefabName = "dverger_demister_large";
        internal const string AbominationPrefabName = "Abomination";
        internal const string GreenTorchPrefabName = "CastleKit_groundtorch_green";
        /// <summary>
        /// Each of these ZDO string keys holds the village token of the encounter the object
        /// belongs to. Everywhere in this class, an empty value means the object is unmarked.
        /// </summary>
        internal const string WardMarkerKey = "Bifrost.DraugrVillageWard";
        internal const string DemisterMarkerKey = "Bifrost.DraugrVillageDemister";
        internal const string AbominationMarkerKey = "Bifrost.DraugrVillageAbomination";
        internal const string SpawnerMarkerKey = "Bifrost.DraugrVillageProtectedSpawner";
        internal const string DecorationMarkerKey = "Bifrost.DraugrVillageDecoration";
        internal const string RitualAltarPrefabName = "altar";
        internal const string MistAnchorMarkerKey = "Bifrost.DraugrVillageMistAnchor";
        /// <summary>
        /// Used as the Ward's protection radius, its area-marker radius, the containment radius and
        /// the end range of the demister force fields.
        /// </summary>
        internal const float RitualRadius = 35f;
        /// <summary>
        /// ConfigureWard also caps the stored ZDO health at this value, so a Ward cannot keep more
        /// than 100 health.
        /// </summary>
        internal const float RitualWardHealth = 100f;
        /// <summary>
        /// Default player-proximity radius. A village is processed only while a living player is
        /// within this distance of its centre.
        /// </summary>
        internal const float ActivationRange = 150f;
        private const float UpdateSeconds = 5f;
        /// <summary>
        /// Used only to de-duplicate fallback rooms. Other scans declare their own local 80 m
        /// constants.
        /// </summary>
        private const float VillageScanRadius = 80f;
        /// <summary>
        /// Tried in this order by FindVerifiedMistSource, first as ZNetScene prefabs and then as
        /// world vegetation prefabs.
        /// </summary>
        private static readonly string[] MistPrefabCandidates =
        {
            "MistArea", "MistArea_small", "MistArea_edge"
        };
        internal const float MistRadius = 68f;
        internal const float MistHeight = 32f;
        /// <summary>
        /// Once the Ward is destroyed, the mist cleanup deadline is set this many seconds (600)
        /// ahead of network time.
        /// </summary>
        private const double MistAfterWardSeconds = 10.0 * 60.0;
        /// <summary>
        /// Deadline used after full completion. It can only move an existing deadline earlier,
        /// never later.
        /// </summary>
        private const double MistAfterCompletionSeconds = 90.0;
        /// <summary>
        /// Compared ordinally and exactly against the location's prefab name, so letter case must
        /// match.
        /// </summary>
        private static readonly string[] VillagePrefabs = { "WoodVillage1", "WoodVillage2" };
        /// <summary>
        /// The host runs the coroutine. _loop is kept so Shutdown can stop it.
        /// </summary>
        private static MonoBehaviour _host;
        private static ManualLogSource _log;
        private static Coroutine _loop;
        /// <summary>
        /// The last ZoneSystem instance seen by the loop. A different instance means a new world,
        /// which resets the log-once sets.
        /// </summary>
        private static ZoneSystem _world;
        /// <summary>
        /// Tokens that have already logged their waiting or fallback message, so each message
        /// appears only once per world session.
        /// </summary>
        private static readonly HashSet<string> WaitingLogged = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FallbackLogged = new HashSet<string>(StringComparer.Ordinal);

        internal static void Initialize(MonoBehaviour host, ManualLogSource log)
        {
            _host = host;
            _log = log;
            // The loop runs on the host MonoBehaviour, so it stops if that host is destroyed or
            // deactivated.
            _loop = host.StartCoroutine(Run());
        }

        internal static void Shutdown()
        {
            // Stops only the coroutine started by Initialize. Clearing _world makes the next loop
            // pass treat the ZoneSystem as new.
            if (_host != null && _loop != null) _host.StopCoroutine(_loop);
            _loop = null;
            _host = null;
            _log = null;
            _world = null;
            WaitingLogged.Clear();
            FallbackLogged.Clear();
        }

        private static IEnumerator Run()
        {
            // Each pass waits first, so no work happens until five seconds after Initialize.
            // Passes on a client, or before the world singletons exist, do nothing.
            while (true)
            {
                yield return new WaitForSeconds(UpdateSeconds);
                if (!ServerReady()) continue;
                // An exception is caught per pass and logged, so one failing village does not end
                // the coroutine.
                try
                {
                    // A reference change means a different world was loaded. The log-once sets are
                    // cleared so messages can appear again.
                    if (_world != ZoneSystem.instance)
                    {
                        _world = ZoneSystem.instance;
                        WaitingLogged.Clear();
                        FallbackLogged.Clear();
                    }

                    // Every placed village centre is collected, even those with no player nearby.
                    // The fallback then ignores rooms that belong to a known village.
                    var naturalVillageCenters = new List<Vector3>();
                    foreach (ZoneSystem.LocationInstance location in _world.GetLocationList())
                    {
                        if (!IsVillage(location)) continue;
                        naturalVillageCenters.Add(location.m_position);
                        // Only villages with a living player within 150 m of their centre are
                        // maintained or augmented.
                        if (HasPlayerNear(location.m_position)) MaintainOrAugment(location.m_position);
                    }
                    MaintainLoadedVillageFallback(naturalVillageCenters);
                }
                catch (Exception error)
                {
                    _log?.LogError("Draugr-village ritual update failed safely: " + error);
                }
            }
        }

        private static void MaintainOrAugment(Vector3 villageCenter)
        {
            // The token comes from the zone that contains the centre, so every per-village global
            // key below is scoped to that zone.
            string token = Token(villageCenter);
            // A completed encounter is only cleaned up. keepMist is false here, so mist anchors
            // whose deadline has passed are removed as well.
            if (_world.GetGlobalKey(CompletedKey(token)))
            {
                CleanupLoadedEncounter(token, false);
                return;
            }
            // Not yet augmented: TryAugment runs each pass until the Ward, Abomination and spawner
            // steps all succeed.
            if (!_world.GetGlobalKey(AugmentedKey(token)))
            {
                TryAugment(villageCenter);
                return;
            }
            // For an augmented village, the ritual centre is recomputed each pass so objects
            // follow the current room layout. The mist anchor gets another chance to be created in
            // case its source only became available later.
            if (TryFindHeart(villageCenter, out Room heart, out Bounds bounds) &&
                TryFindRitualCenter(heart, bounds, out Vector3 anchor, out Quaternion rotation))
            {
                MigrateRitualObjects(token, villageCenter, anchor, rotation);
                EnsureMistAnchor(anchor, token);
                OpenVillageDoorsOnce(token, villageCenter, anchor);
            }
            // The recovery marks the Abomination dead when no loaded character carries its marker.
            // A player must be within 55 m so that the village area is near a player when this
            // absence check runs.
            if (HasPlayerNear(villageCenter, 55f)) RecoverLegacyAbominationDeath(token);
            // Completion is checked on every pass, in addition to the death and destruction entry
            // points.
            TryComplete(token);
        }

        /// <summary>
        /// Candidate rooms must have a heart name, a living player within 150 m, and at least one
        /// Draugr spawner within 80 m.
        /// </summary>
        private static void MaintainLoadedVillageFallback(List<Vector3> naturalCenters)
        {
            // Loaded village rooms can exist without a matching ZoneSystem
            // LocationInstance. This bounded fallback only uses the loaded
            // greathall/longhouse Room name and nearby player proximity.
            Room[] rooms = UnityEngine.Object.FindObjectsByType<Room>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            var fallbackCenters = new List<Vector3>();
            for (int index = 0; index < rooms.Length; index++)
            {
                Room heart = rooms[index];
                if (heart == null || !IsVillageHeartName(heart.name) ||
                    !HasPlayerNear(heart.transform.position)) continue;
                Vector3 villageCenter = heart.transform.position;
                // A room is skipped if it lies within 80 m of a placed village location, with or
                // without a player near its centre, or of an earlier fallback room in this pass.
                // This keeps one village from being augmented twice under two tokens.
                if (NearAny(villageCenter, naturalCenters, VillageScanRadius) ||
                    NearAny(villageCenter, fallbackCenters, VillageScanRadius)) continue;
                // Uses the same spawner test as TryAugment, so rooms that could never be augmented
                // produce no log or token.
                if (FindDraugrSpawners(villageCenter).Count == 0) continue;
                fallbackCenters.Add(villageCenter);
                string token = Token(villageCenter);
                // HashSet.Add returns false for a token it already holds, so the discovery message
                // is written once.
                if (FallbackLogged.Add(token))
                    _log?.LogInfo("The Village discovered loaded Draugr-village fallback " + token +
                        " from room '" + heart.name + "' because no ZoneSystem LocationInstance was available.");
                MaintainOrAugment(villageCenter);
            }
        }

        /// <summary>
        /// The match is a case-insensitive substring test, so suffixed instance names such as
        /// "(Clone)" still match.
        /// </summary>
        private static bool IsVillageHeartName(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string lower = value.ToLowerInvariant();
            return lower.Contains("meadowsvillage_greathall") ||
                lower.Contains("meadowsvillage_longhouse");
        }

        private static bool NearAny(Vector3 point, List<Vector3> centers, float range)
        {
            // The range is squared once so each comparison avoids a square root.
            float rangeSquared = range * range;
            for (int index = 0; index < centers.Count; index++)
            {
                if ((centers[index] - point).sqrMagnitude <= rangeSquared) return true;
            }
            return false;
        }

        private static bool ServerReady()
        {
            // Returns true only on the server, and only when the ZoneSystem and ZNetScene
            // singletons also exist.
            return ZNet.instance != null && ZNet.instance.IsServer() &&
                ZoneSystem.instance != null && ZNetScene.instance != null;
        }

        private static bool IsVillage(ZoneSystem.LocationInstance location)
        {
            // Location entries that are not yet placed, or that lack a location definition, are
            // never treated as villages.
            if (!location.m_placed || location.m_location == null) return false;
            string prefab = location.m_location.m_prefabName;
            for (int index = 0; index < VillagePrefabs.Length; index++)
            {
                if (string.Equals(prefab, VillagePrefabs[index], StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static bool HasPlayerNear(Vector3 center)
        {
            return HasPlayerNear(center, ActivationRange);
        }
        /// <summary>
        /// Dead and null players are ignored. A range of 150 m becomes 22500 when squared and
        /// compared against squared offsets.
        /// </summary>
        private static bool HasPlayerNear(Vector3 center, float range)
        {
            float rangeSquared = range * range;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                if ((player.transform.position - center).sqrMagnitude <= rangeSquared) return true;
            }
            return false;
        }

        /// <summary>
        /// The steps run in order: spawners, heart room, ritual centre. If any is missing, the
        /// method returns without setting keys, so the next pass retries. Each Ensure step has its
        /// own created key, so a retry creates only what is missing. Only the spawner, Ward and
        /// Abomination results decide whether the augmented key is written. Demister, mist, altar,
        /// torches and doors are optional.
        /// </summary>
        private static void TryAugment(Vector3 villageCenter)
        {
            string token = Token(villageCenter);
            List<CreatureSpawner> spawners = FindDraugrSpawners(villageCenter);
            if (spawners.Count == 0) return;
            if (!TryFindHeart(villageCenter, out Room heart, out Bounds bounds))
            {
                if (WaitingLogged.Add(token))
                    _log?.LogInfo("Draugr village " + token +
                        " has loaded spawners but is waiting for its generated greathall/longhouse room hierarchy.");
                return;
            }
            if (!TryFindRitualCenter(heart, bounds, out Vector3 anchor, out Quaternion rotation))
                return;

            // With a non-empty list this returns the spawner nearest the ritual centre. That
            // spawner becomes the one protected from Undead damage.
            CreatureSpawner protectedSpawner = FindClosestSpawner(spawners, anchor);
            bool spawnerReady = MarkProtectedSpawner(protectedSpawner, token);
            bool wardReady = EnsureWard(anchor, rotation, token);
            bool demisterReady = EnsureDemister(anchor, token);
            bool mistReady = EnsureMistAnchor(anchor, token);
            bool abominationReady = EnsureAbomination(
                anchor, villageCenter, heart.transform.forward, token);
            EnsureRitualAltar(anchor, rotation, token);
            EnsureGreenTorches(anchor, rotation, token);
            OpenVillageDoorsOnce(token, villageCenter, anchor);
            // If any required step failed, the augmented key stays unset. Already-created pieces
            // keep their own keys and are not duplicated.
            if (!wardReady || !abominationReady || !spawnerReady) return;

            _world.SetGlobalKey(AugmentedKey(token));
            // Removing the token lets a later waiting state for the same zone log again.
            WaitingLogged.Remove(token);
            _log?.LogInfo("Augmented The Village " + token + " using room '" + heart.name +
                "' at " + Format(anchor) + ": ground-level protected Undead ritual ward, dormant unstarred " +
                "Abomination, and Draugr spawner '" + protectedSpawner.name +
                "'. Optional demister=" + demisterReady + ", visible mist=" + mistReady + ".");
        }

        /// <summary>
        /// Collects spawners within 80 m whose creature prefab name contains "Draugr" in any case.
        /// Inactive objects are included, and spawners without a prefab are skipped.
        /// </summary>
        private static List<CreatureSpawner> FindDraugrSpawners(Vector3 center)
        {
            var result = new List<CreatureSpawner>();
            const float ScanRadius = 80f;
            float scanRadiusSquared = ScanRadius * ScanRadius;
            CreatureSpawner[] spawners = UnityEngine.Object.FindObjectsByType<CreatureSpawner>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int index = 0; index < spawners.Length; index++)
            {
                CreatureSpawner spawner = spawners[index];
                if (spawner == null || spawner.m_creaturePrefab == null) continue;
                if ((spawner.transform.position - center).sqrMagnitude > scanRadiusSquared) continue;
                string creature = spawner.m_creaturePrefab.name;
                if (creature.IndexOf("Draugr", StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(spawner);
            }
            return result;
        }

        /// <summary>
        /// Scores each greathall or longhouse room within 80 m by its ground footprint, adding
        /// 10000 for a greathall or 5000 for a longhouse and subtracting 2500 if the name contains
        /// "ruin". For example, a 20×30 m greathall scores 10600 and beats a 40×40 m longhouse at
        /// 6600, while a ruined 20×30 m greathall drops to 8100. Because of the &lt;= test, a tie
        /// keeps the earlier room.
        /// </summary>
        private static bool TryFindHeart(Vector3 center, out Room heart, out Bounds bounds)
        {
            heart = null;
            // If no room qualifies, bounds stays a zero-size box at the input centre and heart
            // stays null.
            bounds = new Bounds(center, Vector3.zero);
            float bestScore = float.MinValue;
            const float ScanRadius = 80f;
            float scanRadiusSquared = ScanRadius * ScanRadius;
            Room[] rooms = UnityEngine.Object.FindObjectsByType<Room>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int index = 0; index < rooms.Length; index++)
            {
                Room candidate = rooms[index];
                if (candidate == null) continue;
                if ((candidate.transform.position - center).sqrMagnitude > scanRadiusSquared) continue;
                string name = candidate.name.ToLowerInvariant();
                bool greatHall = name.Contains("meadowsvillage_greathall");
                bool longHall = name.Contains("meadowsvillage_longhouse");
                if (!greatHall && !longHall) continue;
                // Rooms with no enabled collider or renderer are skipped, since they have no
                // footprint to score.
                if (!TryGetBounds(candidate.gameObject, out Bounds candidateBounds)) continue;
                float score = candidateBounds.size.x * candidateBounds.size.z +
                    (greatHall ? 10000f : 5000f) - (name.Contains("ruin") ? 2500f : 0f);
                if (score <= bestScore) continue;
                bestScore = score;
                heart = candidate;
                bounds = candidateBounds;
            }
            return heart != null;
        }

        /// <summary>
        /// Merges the bounds of every enabled collider under the root, including inactive children.
        /// Renderers are used only when no collider qualifies. Returns false when neither kind is
        /// found.
        /// </summary>
        private static bool TryGetBounds(GameObject root, out Bounds bounds)
        {
            bounds = new Bounds(root.transform.position, Vector3.zero);
            bool found = false;
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider candidate = colliders[index];
                if (candidate == null || !candidate.enabled) continue;
                if (!found) { bounds = candidate.bounds; found = true; }
                else bounds.Encapsulate(candidate.bounds);
            }
            if (found) return true;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer candidate = renderers[index];
                if (candidate == null || !candidate.enabled) continue;
                if (!found) { bounds = candidate.bounds; found = true; }
                else bounds.Encapsulate(candidate.bounds);
            }
            return found;
        }

        /// <summary>
        /// The ritual faces away from the hall, toward its farthest door measured horizontally from
        /// the bounds centre. If the room has no doors, the room's own forward is used, and if that
        /// is nearly vertical, world forward is used. The centre is placed 3 m beyond the box edge
        /// in that direction. Returns false, with the room's rotation, when the ground height is
        /// unknown.
        /// </summary>
        private static bool TryFindRitualCenter(
            Room heart, Bounds heartBounds, out Vector3 center, out Quaternion rotation)
        {
            Vector3 horizontalForward = heart.transform.forward;
            horizontalForward.y = 0f;
            Door[] doors = heart.GetComponentsInChildren<Door>(true);
            // Starting at zero means a door directly above or below the bounds centre never
            // replaces the room-forward default.
            float bestDoorDistance = 0f;
            for (int index = 0; index < doors.Length; index++)
            {
                Vector3 delta = doors[index].transform.position - heartBounds.center;
                delta.y = 0f;
                float distance = delta.sqrMagnitude;
                if (distance <= bestDoorDistance) continue;
                bestDoorDistance = distance;
                horizontalForward = delta;
            }
            if (horizontalForward.sqrMagnitude < 0.01f) horizontalForward = Vector3.forward;
            horizontalForward.Normalize();

            // This is the half-width of the box along the chosen direction. Facing +x with extents
            // 10×6 gives 10, so the centre lies 13 m out. Facing diagonally (0.707, 0, 0.707)
            // gives 0.707×10 + 0.707×6 ≈ 11.3, so the centre lies about 14.3 m out.
            float footprint = Mathf.Abs(horizontalForward.x) * heartBounds.extents.x +
                Mathf.Abs(horizontalForward.z) * heartBounds.extents.z;
            center = heartBounds.center + horizontalForward * (footprint + 3f);
            if (!TryTerrainGround(center, out center))
            {
                rotation = heart.transform.rotation;
                return false;
            }
            // The rotation's local +z points outward from the hall, so the negative-z offsets used
            // elsewhere point back toward the building.
            rotation = Quaternion.LookRotation(horizontalForward, Vector3.up);
            return true;
        }

        /// <summary>
        /// Uses the ZoneSystem ground height only, ignoring built floors. Returns false and leaves
        /// the input unchanged when that height is unavailable.
        /// </summary>
        private static bool TryTerrainGround(Vector3 horizontal, out Vector3 grounded)
        {
            grounded = horizontal;
            if (!_world.GetGroundHeight(horizontal, out float groundY)) return false;
            // Keep the anchor from settling into a courtyard hole or floating above
            // the grass.
            grounded.y = groundY + 0.05f;
            return true;
        }

        /// <summary>
        /// Finds the highest solid, non-character surface above the terrain. The downward ray
        /// starts at the higher of rayStart and terrain + 15 m and is 60 m long. Hits below terrain
        /// − 1 m or above the origin are rejected, and terrain height is used if nothing qualifies.
        /// Example: terrain at 30 and rayStart 38.05 give an origin at 45; a floor at 31.2 wins
        /// over the terrain hit at 30.
        /// </summary>
        private static bool TryGround(Vector3 horizontal, float rayStart, out Vector3 grounded)
        {
            grounded = horizontal;
            if (!_world.GetGroundHeight(horizontal, out float terrainY)) return false;
            Vector3 rayOrigin = new Vector3(
                horizontal.x, Mathf.Max(rayStart, terrainY + 15f), horizontal.z);
            RaycastHit[] hits = Physics.RaycastAll(
                rayOrigin, Vector3.down, 60f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int index = 0; index < hits.Length; index++)
            {
                RaycastHit hit = hits[index];
                // Hits on any part of a Character are skipped, so a creature standing there cannot
                // become the ground.
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null) continue;
                if (hit.point.y < terrainY - 1f || hit.point.y > rayOrigin.y) continue;
                if (hit.point.y > best) best = hit.point.y;
            }
            grounded.y = best > float.MinValue ? best : terrainY;
            return true;
        }

        /// <summary>
        /// Returns the nearest spawner by squared distance. With a strict &lt; test, a tie keeps
        /// the earlier entry. Returns null only for an empty list.
        /// </summary>
        private static CreatureSpawner FindClosestSpawner(List<CreatureSpawner> spawners, Vector3 anchor)
        {
            CreatureSpawner closest = null;
            float bestDistance = float.MaxValue;
            for (int index = 0; index < spawners.Count; index++)
            {
                float distance = (spawners[index].transform.position - anchor).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                closest = spawners[index];
            }
            return closest;
        }

        /// <summary>
        /// Returns false only for a null spawner. Spawners that are not destructible or not
        /// networked still count as ready, because there is nothing to mark. The marker written
        /// here is what IgnoreUndeadSpawnerDamage checks.
        /// </summary>
        private static bool MarkProtectedSpawner(CreatureSpawner spawner, string token)
        {
            if (spawner == null) return false;
            Destructible destructible = spawner.GetComponent<Destructible>();
            if (destructible == null)
            {
                _log?.LogInfo("Draugr village " + token + " spawner '" + spawner.name +
                    "' is not destructible and needs no friendly-fire protection.");
                return true;
            }
            ZNetView netView = destructible != null ? destructible.GetComponent<ZNetView>() : null;
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null)
            {
                _log?.LogWarning("Draugr village " + token + " destructible spawner '" + spawner.name +
                    "' lacks a persistent ZNetView; the encounter will continue without marking it.");
                return true;
            }
            zdo.Set(SpawnerMarkerKey, token);
            return true;
        }

        /// <summary>
        /// If the created key is present, a Ward already exists for this token. A local instance
        /// without a valid ZDO is destroyed and reported as not ready, so creation is retried on a
        /// later pass.
        /// </summary>
        private static bool EnsureWard(Vector3 position, Quaternion rotation, string token)
        {
            if (_world.GetGlobalKey(WardCreatedKey(token))) return true;
            GameObject prefab = ZNetScene.instance.GetPrefab(WardPrefabName);
            if (prefab == null) return false;
            GameObject ward = UnityEngine.Object.Instantiate(prefab, position, rotation);
            ZNetView netView = ward.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(ward);
                return false;
            }
            // The marker must be written before ConfigureWard, because ConfigureWard returns early
            // when the marker is empty.
            zdo.Set(WardMarkerKey, token);
            ConfigureWard(ward.GetComponent<PrivateArea>());
            // The created key is written only after success, so a failed attempt never blocks a
            // retry.
            _world.SetGlobalKey(WardCreatedKey(token));
            return true;
        }

        /// <summary>
        /// Runs at creation and again when a marked Ward loads, so the non-persisted values are
        /// applied every time: radius, Undead faction, enabled player-base areas, appearance,
        /// health limit and containment. Only the ZDO owner writes health. A stored value above 100
        /// is lowered, for example 1000 becomes 100, while 40 stays 40.
        /// </summary>
        private static void ConfigureWard(PrivateArea area)
        {
            if (area == null) return;
            ZNetView netView = area.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(WardMarkerKey, string.Empty))) return;
            string token = zdo.GetString(WardMarkerKey, string.Empty);
            area.m_radius = RitualRadius;
            area.m_ownerFaction = Character.Faction.Undead;
            if (area.m_areaMarker != null) area.m_areaMarker.m_radius = RitualRadius;
            EffectArea[] areas = area.GetComponentsInChildren<EffectArea>(true);
            for (int index = 0; index < areas.Length; index++)
            {
                EffectArea effectArea = areas[index];
                // A bit test on the type flags, so an area of any type that includes PlayerBase is
                // switched on.
                if ((effectArea.m_type & EffectArea.Type.PlayerBase) != 0)
                    effectArea.gameObject.SetActive(true);
            }
            ApplyCursedWardAppearance(area.gameObject);
            WearNTear wear = area.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_health = RitualWardHealth;
                if (netView.IsOwner())
                {
                    if (zdo.GetFloat(ZDOVars.s_health, RitualWardHealth) > RitualWardHealth)
                        zdo.Set(ZDOVars.s_health, RitualWardHealth);
                    zdo.Set(ZDOVars.s_maxHealth, RitualWardHealth);
                }
            }
            DraugrVillageContainment containment = area.GetComponent<DraugrVillageContainment>();
            // The containment component is added only once. Later calls reconfigure the existing
            // one.
            if (containment == null)
                containment = area.gameObject.AddComponent<DraugrVillageContainment>();
            containment.Configure(token, RitualRadius);
        }

        /// <summary>
        /// Stops once the Ward is destroyed. The Ward is moved onto the anchor and the demister
        /// 0.15 m below it. Green torches with this token are collected; the name filter leaves the
        /// altar, which shares the decoration marker, where it is. The Abomination is moved to the
        /// ground at the village centre, facing the anchor, only until the centered key is set.
        /// </summary>
        private static void MigrateRitualObjects(
            string token, Vector3 villageCenter, Vector3 anchor, Quaternion rotation)
        {
            if (_world.GetGlobalKey(WardDestroyedKey(token))) return;
            ZNetView[] views = UnityEngine.Object.FindObjectsByType<ZNetView>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            var torches = new List<ZNetView>();
            for (int index = 0; index < views.Length; index++)
            {
                ZNetView view = views[index];
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) continue;
                if (string.Equals(zdo.GetString(WardMarkerKey, string.Empty), token, StringComparison.Ordinal))
                {
                    MovePersistentObject(view, anchor, rotation);
                    continue;
                }
                if (string.Equals(zdo.GetString(DemisterMarkerKey, string.Empty), token, StringComparison.Ordinal))
                {
                    MovePersistentObject(
                        view, anchor + Vector3.down * 0.15f, Quaternion.identity);
                    continue;
                }
                if (string.Equals(zdo.GetString(DecorationMarkerKey, string.Empty), token, StringComparison.Ordinal) &&
                    view.gameObject.name.IndexOf("groundtorch_green", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    torches.Add(view);
                    continue;
                }
                if (!_world.GetGlobalKey(AbominationCenteredKey(token)) &&
                    string.Equals(zdo.GetString(AbominationMarkerKey, string.Empty), token, StringComparison.Ordinal))
                {
                    Vector3 grounded = villageCenter;
                    // If grounding fails, the centered key is not written, so the move is retried
                    // on the next pass.
                    if (!TryTerrainGround(grounded, out grounded)) continue;
                    Vector3 direction = anchor - grounded;
                    direction.y = 0f;
                    // If the anchor lies almost exactly above the creature, it faces along the
                    // ritual's forward direction instead.
                    if (direction.sqrMagnitude < 0.01f) direction = rotation * Vector3.forward;
                    direction.Normalize();
                    MovePersistentObject(view, grounded, Quaternion.LookRotation(direction, Vector3.up));
                    _world.SetGlobalKey(AbominationCenteredKey(token));
                }
            }

            // Existing green torches carry no index, so order them by ZDO uid
            // and place each onto one of the four ritual offsets.
            torches.Sort((left, right) =>
            {
                ZDO leftZdo = left != null && left.IsValid() ? left.GetZDO() : null;
                ZDO rightZdo = right != null && right.IsValid() ? right.GetZDO() : null;
                string leftId = leftZdo != null ? leftZdo.m_uid.ToString() : string.Empty;
                string rightId = rightZdo != null ? rightZdo.m_uid.ToString() : string.Empty;
                return string.CompareOrdinal(leftId, rightId);
            });
            // Only the first four torches after sorting receive offsets. Any extra marked torches
            // are left where they are.
            Vector3[] offsets = RitualTorchOffsets();
            int count = Mathf.Min(torches.Count, offsets.Length);
            for (int index = 0; index < count; index++)
            {
                Vector3 grounded = anchor + rotation * offsets[index];
                if (TryTerrainGround(grounded, out grounded))
                    MovePersistentObject(torches[index], grounded, rotation);
            }
        }

        /// <summary>
        /// Objects already within 0.2 m (0.04 squared) and under 2° of the target are left alone,
        /// so the five-second passes do not repeatedly claim ownership or log. Both the transform
        /// and the ZDO position and rotation are written, so the move persists and reaches other
        /// peers.
        /// </summary>
        private static void MovePersistentObject(ZNetView view, Vector3 position, Quaternion rotation)
        {
            if (view == null || !view.IsValid()) return;
            if ((view.transform.position - position).sqrMagnitude < 0.04f &&
                Quaternion.Angle(view.transform.rotation, rotation) < 2f) return;

            // Ownership is claimed first so that this peer's ZDO writes are the authoritative
            // ones.
            if (!view.IsOwner()) view.ClaimOwnership();
            view.transform.SetPositionAndRotation(position, rotation);
            ZDO zdo = view.GetZDO();
            if (zdo != null)
            {
                zdo.SetPosition(position);
                zdo.SetRotation(rotation);
            }
            _log?.LogInfo("The Village moved persistent ritual object '" +
                view.gameObject.name + "' to ground-level objective at " + Format(position) + ".");
        }

        /// <summary>
        /// Applies to Wards with the current marker, and also to objects that carry a string under
        /// the integer key LegacyAugmentHashCode. Any other ward returns untouched.
        /// </summary>
        internal static void ApplyCursedWardAppearance(GameObject ward)
        {
            if (ward == null) return;
            ZNetView netView = ward.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            const int LegacyAugmentHashCode = 1888340365;
            bool current = zdo != null && !string.IsNullOrEmpty(
                zdo.GetString(WardMarkerKey, string.Empty));
            bool legacy = zdo != null && !string.IsNullOrEmpty(
                zdo.GetString(LegacyAugmentHashCode, string.Empty));
            if (!current && !legacy) return;

            // Render only the marked ritual Ward as dark stone with a quiet
            // green cult rune. Ordinary Wards keep their original colors.
            Color monolithStone = new Color(0.085f, 0.035f, 0.025f, 1f);
            Color cultRune = new Color(0.030f, 0.180f, 0.045f, 1f);
            Renderer[] renderers = ward.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null) continue;
                // Renderer.materials returns per-renderer material instances, so only this Ward's
                // copies change and other Wards that share the material are unaffected.
                Material[] materials = renderer.materials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) continue;
                    if (material.HasProperty("_Color"))
                    {
                        Color original = material.color;
                        // Blends 78% of the way toward the dark stone colour. White (1,1,1)
                        // becomes about 0.286 red, because 1 × 0.22 + 0.085 × 0.78 ≈ 0.286. The
                        // original alpha is kept.
                        Color darkened = Color.Lerp(original, monolithStone, 0.78f);
                        darkened.a = original.a;
                        material.color = darkened;
                    }
                    if (material.HasProperty("_BaseColor"))
                    {
                        Color original = material.GetColor("_BaseColor");
                        Color darkened = Color.Lerp(original, monolithStone, 0.78f);
                        darkened.a = original.a;
                        material.SetColor("_BaseColor", darkened);
                    }
                    // Renderer and material names together decide the glow. Names containing rune,
                    // glow or active get the green emission and every other emissive material is
                    // set to black.
                    string name = (renderer.name + " " + material.name).ToLowerInvariant();
                    bool runeMaterial = name.Contains("rune") || name.Contains("glow") ||
                        name.Contains("active");
                    if (material.HasProperty("_EmissionColor"))
                        material.SetColor("_EmissionColor", runeMaterial ? cultRune : Color.black);
                }
            }
        }

        /// <summary>
        /// Places the demister 0.15 m below the anchor with identity rotation. A missing prefab or
        /// ZDO returns false, but TryAugment does not require it.
        /// </summary>
        private static bool EnsureDemister(Vector3 position, string token)
        {
            if (_world.GetGlobalKey(DemisterCreatedKey(token))) return true;
            GameObject prefab = ZNetScene.instance.GetPrefab(DemisterPrefabName);
            if (prefab == null) return false;
            GameObject demister = UnityEngine.Object.Instantiate(
                prefab, position + Vector3.down * 0.15f, Quaternion.identity);
            ZNetView netView = demister.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(demister);
                return false;
            }
            zdo.Set(DemisterMarkerKey, token);
            ConfigureDemister(demister);
            _world.SetGlobalKey(DemisterCreatedKey(token));
            return true;
        }

        /// <summary>
        /// Acts only on demisters that carry a token. If that token's Ward is already destroyed,
        /// the owner deletes the demister instead of configuring it, and a non-owner leaves it
        /// unchanged. Setting m_triggerPrivateArea to false on its WearNTear, when present, leaves
        /// the ritual Ward's area unaffected by this piece.
        /// </summary>
        private static void ConfigureDemister(GameObject demister)
        {
            if (demister == null) return;
            ZNetView netView = demister.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(DemisterMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token)) return;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(WardDestroyedKey(token)))
            {
                if (netView.IsOwner()) ZNetScene.instance.Destroy(demister);
                return;
            }
            WearNTear wear = demister.GetComponent<WearNTear>();
            if (wear != null) wear.m_triggerPrivateArea = false;

            // Hide the prefab's visible meshes and colliders; only the
            // forcefield volume is wanted.
            MeshRenderer[] renderers = demister.GetComponentsInChildren<MeshRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
                renderers[index].enabled = false;
            Collider[] colliders = demister.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
                colliders[index].enabled = false;

            // Undo the demister root scale on each force field so its end range
            // matches the ritual radius without changing the prefab itself.
            ParticleSystemForceField[] fields =
                demister.GetComponentsInChildren<ParticleSystemForceField>(true);
            for (int index = 0; index < fields.Length; index++)
            {
                Transform parent = fields[index].transform.parent;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                // Inverts the parent's world scale, with a floor of 0.01 to avoid dividing by
                // zero. A parent lossy scale of 2 gives a local scale of 0.5, so the field ends up
                // with unit world scale.
                fields[index].transform.localScale = new Vector3(
                    1f / Mathf.Max(0.01f, parentScale.x),
                    1f / Mathf.Max(0.01f, parentScale.y),
                    1f / Mathf.Max(0.01f, parentScale.z));
                fields[index].endRange = RitualRadius;
            }
        }

        /// <summary>
        /// Creation depends on a verified mist source. Until the visual reports one, the method
        /// returns false without writing a key, and MaintainOrAugment retries it on every pass.
        /// </summary>
        private static bool EnsureMistAnchor(Vector3 position, string token)
        {
            if (_world.GetGlobalKey(MistCreatedKey(token))) return true;
            if (!DraugrVillageMistVisual.HasVerifiedSource()) return false;

            // Reuse the demister prefab as a persistent networked anchor; its
            // demisting parts are disabled and the mist visual is attached.
            GameObject template = ZNetScene.instance.GetPrefab(DemisterPrefabName);
            if (template == null) return false;
            GameObject anchor = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
            ZNetView netView = anchor.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(anchor);
                return false;
            }
            // As with the Ward, the marker must exist before configuration, which reads it to find
            // the token.
            zdo.Set(MistAnchorMarkerKey, token);
            ConfigureMistAnchor(anchor);
            _world.SetGlobalKey(MistCreatedKey(token));
            _log?.LogInfo("Draugr village " + token + " created a Bifrost-owned " +
                MistRadius.ToString("0") + "m temporary mist volume from " +
                DraugrVillageMistVisual.VerifiedSourceName + ".");
            return true;
        }

        /// <summary>
        /// Turns a demister instance into an anchor with no demister effect. It disables the
        /// Demister components, force-field objects, meshes, colliders and WearNTear, then attaches
        /// or reuses the mist visual and configures it for this token.
        /// </summary>
        private static void ConfigureMistAnchor(GameObject anchor)
        {
            if (anchor == null) return;
            ZNetView netView = anchor.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(MistAnchorMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token)) return;
            Demister[] demisters = anchor.GetComponentsInChildren<Demister>(true);
            for (int index = 0; index < demisters.Length; index++) demisters[index].enabled = false;
            ParticleSystemForceField[] fields =
                anchor.GetComponentsInChildren<ParticleSystemForceField>(true);
            for (int index = 0; index < fields.Length; index++) fields[index].gameObject.SetActive(false);
            MeshRenderer[] meshes = anchor.GetComponentsInChildren<MeshRenderer>(true);
            for (int index = 0; index < meshes.Length; index++) meshes[index].enabled = false;
            Collider[] colliders = anchor.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++) colliders[index].enabled = false;
            WearNTear wear = anchor.GetComponent<WearNTear>();
            if (wear != null) wear.enabled = false;
            DraugrVillageMistVisual visual = anchor.GetComponent<DraugrVillageMistVisual>();
            if (visual == null) visual = anchor.AddComponent<DraugrVillageMistVisual>();
            visual.Configure(token);
        }

        /// <summary>
        /// Spawns the Abomination at the village centre, 0.2 m above the terrain, facing the ritual
        /// anchor. A missing prefab, unknown ground height, or missing ZDO or Character returns
        /// false so TryAugment retries later.
        /// </summary>
        private static bool EnsureAbomination(
            Vector3 anchor, Vector3 villageCenter, Vector3 fallbackDirection, string token)
        {
            if (_world.GetGlobalKey(AbominationCreatedKey(token))) return true;
            GameObject prefab = ZNetScene.instance.GetPrefab(AbominationPrefabName);
            if (prefab == null) return false;

            Vector3 spawn = villageCenter;
            if (!_world.GetGroundHeight(spawn, out float groundY)) return false;
            spawn.y = groundY + 0.2f;
            Vector3 direction = anchor - spawn;
            direction.y = 0f;
            // When the anchor is within about 0.32 m horizontally (0.1 squared), the heart's
            // forward is used instead. The y component is cleared in both cases.
            if (direction.sqrMagnitude < 0.1f) direction = fallbackDirection; direction.y = 0f;
            direction.Normalize();

            GameObject creature = UnityEngine.Object.Instantiate(
                prefab, spawn, Quaternion.LookRotation(direction, Vector3.up));
            ZNetView netView = creature.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            Character character = creature.GetComponent<Character>();
            if (zdo == null || character == null)
            {
                UnityEngine.Object.Destroy(creature);
                return false;
            }
            const int DormantStateHash = -841210880;
            zdo.Set(AbominationMarkerKey, token);
            // Writes a boolean under the integer key DormantStateHash, alongside the token marker
            // and level 1.
            zdo.Set(DormantStateHash, true);
            character.SetLevel(1);
            _world.SetGlobalKey(AbominationCreatedKey(token));
            // The centered key is set together with the created key, so MigrateRitualObjects does
            // not move a newly placed Abomination.
            _world.SetGlobalKey(AbominationCenteredKey(token));
            return true;
        }

        /// <summary>
        /// Runs once per token, and only while a living player is within 34 m of the ritual centre.
        /// Every networked door within 80 m of the village centre that is in state 0 is set to
        /// state 1. If the reflected method cannot be found, or no networked door is loaded, no key
        /// is written and the next pass retries. Example: 5 doors found with 2 already non-zero are
        /// logged as "3 of 5".
        /// </summary>
        private static void OpenVillageDoorsOnce(string token, Vector3 villageCenter, Vector3 ritualCenter)
        {
            if (_world.GetGlobalKey(DoorsOpenedKey(token))) return;
            if (!HasPlayerNear(ritualCenter, 34f)) return;
            // Door.SetState is invoked through reflection after claiming
            // ownership, and the global state is written once.
            MethodInfo setState = AccessTools.Method(typeof(Door), "SetState", new Type[] { typeof(int) });
            if (setState == null) return;
            Door[] doors = UnityEngine.Object.FindObjectsByType<Door>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            int found = 0;
            int changed = 0;
            const float MistScanRadius = 80f;
            float mistScanRadiusSquared = MistScanRadius * MistScanRadius;
            for (int index = 0; index < doors.Length; index++)
            {
                Door door = doors[index];
                if (door == null) continue;
                if ((door.transform.position - villageCenter).sqrMagnitude > mistScanRadiusSquared) continue;
                ZNetView netView = door.GetComponent<ZNetView>();
                ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
                if (zdo == null) continue;
                found++;
                // Doors that are already in a non-zero state are counted but left unchanged.
                if (zdo.GetInt(ZDOVars.s_state, 0) != 0) continue;
                if (!netView.IsOwner()) netView.ClaimOwnership();
                setState.Invoke(door, new object[] { 1 });
                changed++;
            }
            if (found == 0) return;
            _world.SetGlobalKey(DoorsOpenedKey(token));
            _log?.LogInfo("The Village trap " + token + " opened " + changed + " of " + found +
                " loaded door(s) in one networked activation.");
        }

        /// <summary>
        /// The altar is optional, and its key is written in every outcome, including a missing
        /// prefab, failed grounding or a missing ZDO, so it is attempted at most once per token. It
        /// stands 2.2 m from the anchor toward the hall and is grounded from 8 m above the anchor,
        /// so it can rest on a built surface.
        /// </summary>
        private static void EnsureRitualAltar(Vector3 anchor, Quaternion rotation, string token)
        {
            if (_world.GetGlobalKey(AltarCreatedKey(token))) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(RitualAltarPrefabName);
            if (prefab == null)
            {
                _log?.LogInfo("Optional ritual prefab altar is not a runtime network prefab; The Village altar was deferred.");
                _world.SetGlobalKey(AltarCreatedKey(token));
                return;
            }
            Vector3 position = anchor + rotation * new Vector3(0f, 0f, -2.2f);
            if (!TryGround(position, anchor.y + 8f, out position))
            {
                _log?.LogWarning("The Village " + token + " could not ground its optional ritual altar.");
                _world.SetGlobalKey(AltarCreatedKey(token));
                return;
            }
            GameObject altar = UnityEngine.Object.Instantiate(prefab, position, rotation);
            ZNetView netView = altar.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(altar);
                _log?.LogInfo("Optional ritual prefab altar lacks a persistent ZNetView; The Village altar was deferred.");
                _world.SetGlobalKey(AltarCreatedKey(token));
                return;
            }
            // The decoration marker lets completion cleanup remove the altar along with the
            // torches.
            zdo.Set(DecorationMarkerKey, token);
            _world.SetGlobalKey(AltarCreatedKey(token));
            _log?.LogInfo("The Village " + token + " placed optional ritual altar '" + RitualAltarPrefabName +
                "' at " + Format(position) + ".");
        }

        /// <summary>
        /// Places up to four torches at the ritual offsets, grounded on terrain. Positions where
        /// grounding fails, or instances without a ZDO, are skipped. The key is written even when
        /// none were placed, so torches are attempted once.
        /// </summary>
        private static void EnsureGreenTorches(Vector3 anchor, Quaternion rotation, string token)
        {
            if (_world.GetGlobalKey(DecorationsCreatedKey(token))) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(GreenTorchPrefabName);
            if (prefab == null)
            {
                _log?.LogInfo("Optional ritual prefab " + GreenTorchPrefabName +
                    " is not a runtime network prefab; green torches were deferred.");
                _world.SetGlobalKey(DecorationsCreatedKey(token));
                return;
            }
            Vector3[] offsets = RitualTorchOffsets();
            int count = 0;
            for (int index = 0; index < offsets.Length; index++)
            {
                // The offsets rotate with the ritual. Facing +x, the offset (3,0,3) lands at world
                // (+3, 0, −3) from the anchor.
                Vector3 position = anchor + rotation * offsets[index];
                if (!TryTerrainGround(position, out position)) continue;
                GameObject torch = UnityEngine.Object.Instantiate(prefab, position, rotation);
                ZNetView netView = torch.GetComponent<ZNetView>();
                ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
                if (zdo != null)
                {
                    zdo.Set(DecorationMarkerKey, token);
                    count++;
                }
                else UnityEngine.Object.Destroy(torch);
            }
            _world.SetGlobalKey(DecorationsCreatedKey(token));
            _log?.LogInfo("Draugr village " + token + " placed " + count +
                " optional green ritual torch(es).");
        }

        /// <summary>
        /// Returns a new array on each call. The order of entries is also the order in which
        /// MigrateRitualObjects assigns sorted torches.
        /// </summary>
        private static Vector3[] RitualTorchOffsets()
        {
            return new Vector3[]
            {
                new Vector3(3f, 0f, 3f),
                new Vector3(-3f, 0f, 3f),
                new Vector3(3f, 0f, -3f),
                new Vector3(-3f, 0f, -3f)
            };
        }

        /// <summary>
        /// Returns true only when the Destructible carries a non-empty spawner marker and the
        /// attacker is of the Undead faction. Hits without an attacker return false. Completion
        /// clears the marker, which ends this protection.
        /// </summary>
        internal static bool IgnoreUndeadSpawnerDamage(Destructible destructible, HitData hit)
        {
            if (destructible == null || hit == null) return false;
            ZNetView netView = destructible.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(SpawnerMarkerKey, string.Empty)))
                return false;
            Character attacker = hit.GetAttacker();
            return attacker != null && attacker.GetFaction() == Character.Faction.Undead;
        }

        /// <summary>
        /// The same rule as for spawners, applied to a WearNTear that carries the Ward marker.
        /// </summary>
        internal static bool IgnoreUndeadWardDamage(WearNTear wear, HitData hit)
        {
            if (wear == null || hit == null) return false;
            ZNetView netView = wear.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(WardMarkerKey, string.Empty)))
                return false;
            Character attacker = hit.GetAttacker();
            return attacker != null && attacker.GetFaction() == Character.Faction.Undead;
        }

        /// <summary>
        /// Reapplies the runtime setup for each marker the ZDO holds. If the first non-empty
        /// marker's encounter is already complete, the object is cleaned up without keeping its
        /// mist.
        /// </summary>
        internal static void ConfigureLoadedObject(GameObject gameObject)
        {
            if (gameObject == null) return;
            ZNetView netView = gameObject.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null) return;
            if (!string.IsNullOrEmpty(zdo.GetString(WardMarkerKey, string.Empty)))
                ConfigureWard(gameObject.GetComponent<PrivateArea>());
            if (!string.IsNullOrEmpty(zdo.GetString(DemisterMarkerKey, string.Empty)))
                ConfigureDemister(gameObject);
            if (!string.IsNullOrEmpty(zdo.GetString(MistAnchorMarkerKey, string.Empty)))
                ConfigureMistAnchor(gameObject);
            // Marker order matters: a Ward token takes precedence over the others when several are
            // set.
            string token = FirstMarker(
                zdo, WardMarkerKey, DemisterMarkerKey, AbominationMarkerKey,
                DecorationMarkerKey, SpawnerMarkerKey);
            if (!string.IsNullOrEmpty(token) && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(CompletedKey(token)))
                CleanupLoadedObject(gameObject, zdo, token, false);
        }

        /// <summary>
        /// Server only. Any character whose ZDO holds an Abomination marker sets that token's dead
        /// key and triggers a completion check.
        /// </summary>
        internal static void OnCharacterDeath(Character character)
        {
            if (!ServerReady() || character == null) return;
            ZNetView netView = character.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(AbominationMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token)) return;
            ZoneSystem.instance.SetGlobalKey(AbominationDeadKey(token));
            _log?.LogInfo("Draugr village ritual Abomination " + token + " was killed.");
            TryComplete(token);
        }

        /// <summary>
        /// Server only. Destroying the marked Ward sets its key and a mist deadline 600 s ahead,
        /// overwriting any earlier deadline. It then deletes every demister whose parent ZDO
        /// carries the matching demister marker. Mist anchors carry a different marker and are not
        /// touched.
        /// </summary>
        internal static void OnWearNTearDestroyed(WearNTear wear)
        {
            if (!ServerReady() || wear == null) return;
            ZNetView netView = wear.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(WardMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token)) return;
            ZoneSystem.instance.SetGlobalKey(WardDestroyedKey(token));
            SetMistCleanupDeadline(token, MistAfterWardSeconds, false);

            // Retire this encounter's optional demister when its Ward breaks.
            Demister[] demisters = UnityEngine.Object.FindObjectsByType<Demister>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int index = 0; index < demisters.Length; index++)
            {
                Demister demister = demisters[index];
                ZNetView demisterView = demister.GetComponentInParent<ZNetView>();
                ZDO demisterZdo = demisterView != null && demisterView.IsValid() ? demisterView.GetZDO() : null;
                if (demisterZdo == null || !string.Equals(
                        demisterZdo.GetString(DemisterMarkerKey, string.Empty), token, StringComparison.Ordinal))
                    continue;
                if (!demisterView.IsOwner()) demisterView.ClaimOwnership();
                ZNetScene.instance.Destroy(demisterView.gameObject);
            }
            _log?.LogInfo("Draugr village ritual Ward " + token +
                " was destroyed; its 35m demister was removed and the mist will close in for at most " +
                (MistAfterWardSeconds / 60.0).ToString("0.#") + " minutes.");
            TryComplete(token);
        }

        /// <summary>
        /// Runs only when the Abomination was created but is not yet recorded dead. If no loaded
        /// character carries its marker, it is recorded dead.
        /// </summary>
        private static void RecoverLegacyAbominationDeath(string token)
        {
            if (!_world.GetGlobalKey(AbominationCreatedKey(token)) ||
                _world.GetGlobalKey(AbominationDeadKey(token))) return;
            Character[] characters = UnityEngine.Object.FindObjectsByType<Character>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int index = 0; index < characters.Length; index++)
            {
                ZNetView netView = characters[index].GetComponent<ZNetView>();
                ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
                if (zdo != null && string.Equals(
                    zdo.GetString(AbominationMarkerKey, string.Empty), token, StringComparison.Ordinal))
                    return;
            }
            _world.SetGlobalKey(AbominationDeadKey(token));
            _log?.LogInfo("Recovered completed ritual Abomination state for existing Draugr village " + token + ".");
        }

        /// <summary>
        /// Completion needs both the Ward-destroyed and Abomination-dead keys, and the completed
        /// key makes it run once. The mist deadline can only move earlier: a Ward broken at time
        /// 1000 gives 1600, and a later kill at 1200 shortens it to 1290, while a kill at 1550
        /// (giving 1640) keeps 1600. Cleanup keeps mist anchors but removes demisters and
        /// decorations and clears the spawner marker.
        /// </summary>
        private static void TryComplete(string token)
        {
            if (_world == null || _world.GetGlobalKey(CompletedKey(token))) return;
            if (!_world.GetGlobalKey(WardDestroyedKey(token)) ||
                !_world.GetGlobalKey(AbominationDeadKey(token))) return;
            _world.SetGlobalKey(CompletedKey(token));
            // Keep the culmination brief, then let normal event mist disperse.
            SetMistCleanupDeadline(token, MistAfterCompletionSeconds, true);
            CleanupLoadedEncounter(token, true);
            _log?.LogInfo("Draugr village ritual " + token + " completed permanently: " +
                "Ward and ritual Abomination are dead. Decorations were retired and the closing mist will clear in 90 seconds.");
        }

        /// <summary>
        /// Stores the deadline inside the global key string itself, as the key, a space and then
        /// whole seconds. For example, time 1234.2 plus 600 is stored as 1835. Invariant culture
        /// keeps the write and the later parse consistent on any locale.
        /// </summary>
        private static void SetMistCleanupDeadline(string token, double seconds, bool onlyShorten)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null) return;
            double deadline = ZNet.instance.GetTimeSeconds() + seconds;
            if (onlyShorten && ZoneSystem.instance.GetGlobalKey(MistCleanupKey(token), out string existing) &&
                double.TryParse(existing, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double current) && current <= deadline) return;
            ZoneSystem.instance.SetGlobalKey(MistCleanupKey(token) + " " +
                Math.Ceiling(deadline).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns false when the key is missing, cannot be parsed, or the network time has not yet
        /// reached the deadline.
        /// </summary>
        internal static bool MistExpired(string token)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null) return false;
            return ZoneSystem.instance.GetGlobalKey(MistCleanupKey(token), out string value) &&
                double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double deadline) &&
                ZNet.instance.GetTimeSeconds() >= deadline;
        }

        /// <summary>
        /// Applies the per-object cleanup to every loaded networked object with a valid ZDO.
        /// </summary>
        private static void CleanupLoadedEncounter(string token, bool keepMist)
        {
            ZNetView[] views = UnityEngine.Object.FindObjectsByType<ZNetView>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int index = 0; index < views.Length; index++)
            {
                ZNetView view = views[index];
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null) CleanupLoadedObject(view.gameObject, zdo, token, keepMist);
            }
        }

        /// <summary>
        /// The spawner's marker is cleared, but the spawner itself remains. Demister and decoration
        /// objects are destroyed. Mist anchors are destroyed only when keepMist is false and the
        /// deadline has passed. The Ward and Abomination markers are not checked here, so those
        /// objects are never removed by this method.
        /// </summary>
        private static void CleanupLoadedObject(GameObject gameObject, ZDO zdo, string token, bool keepMist)
        {
            if (string.Equals(
                    zdo.GetString(SpawnerMarkerKey, string.Empty), token, StringComparison.Ordinal))
            {
                zdo.Set(SpawnerMarkerKey, string.Empty);
            }
            bool mist = string.Equals(
                zdo.GetString(MistAnchorMarkerKey, string.Empty), token, StringComparison.Ordinal);
            if (!string.Equals(zdo.GetString(DemisterMarkerKey, string.Empty), token, StringComparison.Ordinal) &&
                !string.Equals(zdo.GetString(DecorationMarkerKey, string.Empty), token, StringComparison.Ordinal) &&
                (!mist || keepMist || !MistExpired(token)))
                return;
            if (ZNetScene.instance == null) return;
            ZNetView netView = gameObject.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            // Ownership is claimed before the networked destroy so this peer may remove the
            // object.
            if (!netView.IsOwner()) netView.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Returns the first non-empty value in key order, or an empty string when no key is set.
        /// </summary>
        private static string FirstMarker(ZDO zdo, params string[] keys)
        {
            for (int index = 0; index < keys.Length; index++)
            {
                string value = zdo.GetString(keys[index], string.Empty);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return string.Empty;
        }

        private static string Token(Vector3 position)
        {
            // Zone (3, −5) yields "3:-5". Any two centres in the same zone share one token and
            // therefore one set of keys.
            Vector2s zone = ZoneSystem.GetZone(position);
            return zone.x + ":" + zone.y;
        }

        private static string StateKey(string prefix, string token)
        {
            // Colons become underscores, so the token above gives the suffix "3_-5".
            return prefix + token.Replace(':', '_');
        }

        private static string AugmentedKey(string token) { return StateKey("bifrost_draugr_village_augmented_", token); }
        private static string WardCreatedKey(string token) { return StateKey("bifrost_draugr_village_ward_created_", token); }
        private static string WardDestroyedKey(string token) { return StateKey("bifrost_draugr_village_ward_destroyed_", token); }
        private static string DemisterCreatedKey(string token) { return StateKey("bifrost_draugr_village_demister_created_", token); }
        private static string AbominationCreatedKey(string token) { return StateKey("bifrost_draugr_village_abomination_created_", token); }
        private static string AbominationCenteredKey(string token) { return StateKey("bifrost_draugr_village_abomination_centered_", token); }
        private static string AltarCreatedKey(string token) { return StateKey("bifrost_draugr_village_altar_created_", token); }
        private static string DecorationsCreatedKey(string token) { return StateKey("bifrost_draugr_village_decorations_created_", token); }
        private static string DoorsOpenedKey(string token) { return StateKey("bifrost_draugr_village_doors_opened_", token); }
        private static string MistCreatedKey(string token) { return StateKey("bifrost_draugr_village_mist_created_", token); }
        private static string MistCleanupKey(string token) { return StateKey("bifrost_draugr_village_mist_cleanup_", token); }
        private static string AbominationDeadKey(string token) { return StateKey("bifrost_draugr_village_abomination_dead_", token); }
        private static string CompletedKey(string token) { return StateKey("bifrost_draugr_village_completed_", token); }
        private static string Format(Vector3 value)
        {
            return value.x.ToString("0.0") + "," + value.y.ToString("0.0") + "," + value.z.ToString("0.0");
        }

        // Returns the first candidate mist prefab that has a Mister and a
        // MistEmitter with a particle system and no ZNetView, or null.
        internal static GameObject FindVerifiedMistSource()
        {
            // Returns null until both scene singletons exist.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return null;
            for (int index = 0; index < MistPrefabCandidates.Length; index++)
            {
                GameObject candidate = ZNetScene.instance.GetPrefab(MistPrefabCandidates[index]);
                if (IsVerifiedMistSource(candidate)) return candidate;
            }
            // Fall back to world vegetation prefabs with the same candidate
            // names, still rejecting any that carry a ZNetView.
            for (int candidateIndex = 0; candidateIndex < MistPrefabCandidates.Length; candidateIndex++)
            {
                // The outer loop runs over candidate names, so a vegetation "MistArea" is
                // preferred over "MistArea_small" even if the latter appears earlier in the
                // vegetation list.
                for (int index = 0; index < ZoneSystem.instance.m_vegetation.Count; index++)
                {
                    GameObject value = ZoneSystem.instance.m_vegetation[index].m_prefab;
                    if (value == null ||
                        !string.Equals(
                            value.name, MistPrefabCandidates[candidateIndex], StringComparison.Ordinal))
                        continue;
                    if (IsVerifiedMistSource(value)) return value;
                }
            }
            return null;
        }

        private static bool IsVerifiedMistSource(GameObject source)
        {
            // A source must contain both a Mister and a MistEmitter, and must have no ZNetView
            // anywhere in its hierarchy.
            if (source == null ||
                source.GetComponentInChildren<Mister>(true) == null ||
                source.GetComponentInChildren<MistEmitter>(true) == null ||
                source.GetComponentInChildren<ZNetView>(true) != null)
                return false;
            MistEmitter[] emitters = source.GetComponentsInChildren<MistEmitter>(true);
            // At least one emitter must reference a particle system for the source to count as
            // verified.
            for (int index = 0; index < emitters.Length; index++)
                if (emitters[index].m_psystem != null) return true;
            return false;
        }

    }
}
