/*
 * Spawns a group of followers around a creature when TryProcessLeader is called on it. The
 * creature's prefab name, read through its ZDO, picks a WarbandDefinition from a fixed table, and
 * some entries also require a spawn template id stored in that ZDO. The follower list is built
 * from the definition, either a configured count plus one per star or a fixed squad. Every
 * creature and weapon prefab is resolved before anything is spawned, then ring positions around
 * the leader are searched for solid, dry, gently sloped ground. Spawned followers get follower,
 * processed and optional weapon markers in their ZDO, and PrepareFollowerLoadout later reads the
 * weapon marker to narrow a Humanoid's item arrays to that weapon. Until Initialize has stored the
 * config entries and the table has passed validation, TryProcessLeader does nothing, and Shutdown
 * returns it to that state.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sollavik.Calmenix
{
    /// <summary>
    /// One follower entry of a squad: the prefab to spawn, how many copies, the level given to each
    /// copy, and an optional weapon prefab name; a null weapon leaves the prefab's own item arrays
    /// untouched.
    /// </summary>
    internal sealed class WarbandFollowerDefinition
    {
        internal WarbandFollowerDefinition(string prefab, int count, int level)
            : this(prefab, count, level, null)
        {
        }

        /// <summary>
        /// ValidateDefinitions accepts a null weapon but rejects an empty or whitespace name, and
        /// requires Count of at least 1 and Level from 1 to 3.
        /// </summary>
        internal WarbandFollowerDefinition(string prefab, int count, int level, string forcedWeaponPrefab)
        {
            Prefab = prefab;
            Count = count;
            Level = level;
            ForcedWeaponPrefab = forcedWeaponPrefab;
        }

        internal string Prefab { get; private set; }
        internal int Count { get; private set; }
        internal int Level { get; private set; }
        internal string ForcedWeaponPrefab { get; private set; }
    }

    internal sealed class WarbandDefinition
    {
        /// <summary>
        /// Generic band: a single follower entry whose Count of 1 is ignored, because
        /// BuildFollowerRequests repeats it by the configured count instead; LeaderLevel 0 leaves
        /// the leader's level alone, and a null template id lets every leader of this prefab
        /// qualify.
        /// </summary>
        internal WarbandDefinition(string leaderPrefab, string followerPrefab)
        {
            LeaderPrefab = leaderPrefab;
            RequiredTemplateId = null;
            LeaderLevel = 0;
            UsesGenericFollowerCount = true;
            Followers = new[] { new WarbandFollowerDefinition(followerPrefab, 1, 1) };
        }

        internal WarbandDefinition(string leaderPrefab, string requiredTemplateId,
                                   params WarbandFollowerDefinition[] followers)
            : this(leaderPrefab, requiredTemplateId, 0, followers)
        {
        }

        /// <summary>
        /// Fixed squad: followers are spawned in array order, each entry repeated Count times; a
        /// LeaderLevel from 1 to 3 is forced onto the leader, 0 means no override, and other values
        /// fail validation.
        /// </summary>
        internal WarbandDefinition(string leaderPrefab, string requiredTemplateId,
                                   int leaderLevel,
                                   params WarbandFollowerDefinition[] followers)
        {
            LeaderPrefab = leaderPrefab;
            RequiredTemplateId = requiredTemplateId;
            LeaderLevel = leaderLevel;
            UsesGenericFollowerCount = false;
            Followers = followers;
        }

        internal string LeaderPrefab { get; private set; }
        internal string RequiredTemplateId { get; private set; }
        internal int LeaderLevel { get; private set; }
        /// <summary>
        /// True only when the two-string constructor is used; it selects the star-scaled count in
        /// BuildFollowerRequests and logs the spawn summary only when debug logging is on.
        /// </summary>
        internal bool UsesGenericFollowerCount { get; private set; }
        internal WarbandFollowerDefinition[] Followers { get; private set; }
    }

    internal static class WarbandSystem
    {
        /// <summary>
        /// Written to a leader's ZDO before its followers spawn, and to each follower's ZDO, so a
        /// given ZDO produces at most one band.
        /// </summary>
        internal const string ProcessedMarkerKey = "Sollavik.Calmenix.WarbandSpawned";
        /// <summary>
        /// Set on every spawned follower that has a ZDO; TryProcessLeader ignores such creatures,
        /// and PrepareFollowerLoadout acts only on them.
        /// </summary>
        internal const string FollowerMarkerKey = "Sollavik.Calmenix.WarbandFollower";
        /// <summary>
        /// Stores the forced weapon prefab name in the follower's ZDO so PrepareFollowerLoadout can
        /// reapply the loadout from the ZDO alone.
        /// </summary>
        internal const string FollowerWeaponKey = "Sollavik.Calmenix.WarbandFollowerWeapon";
        /// <summary>
        /// ZDO string that is compared ordinally with a definition's RequiredTemplateId.
        /// </summary>
        private const string SpawnTemplateIdKey = "spawn_template_id";
        private const string WolfAlphaTemplateId = "CalmeNix_Mountain_WolfAlpha";
        private const string FenringHuntTemplateId = "CalmeNix_Mountain_FenringHunt";
        /// <summary>
        /// Looked up by reflection and invoked only on Ulv followers of a Fenring hunt that land in
        /// the Plains.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Wakeup =
            AccessTools.Method(typeof(MonsterAI), "Wakeup");
        private const string DvergrPatrolTemplateId = "CalmeNix_Mountain_DvergrPatrol";
        private const string GoblinWarPartyTemplateId = "CalmeNix_Apex_GoblinBruteWarband";
        /// <summary>
        /// Each follower gets 8 placement attempts; a candidate is rejected if its ground height
        /// differs from the leader's by more than 6, if the surface normal's y is below 0.6
        /// (steeper than about 53 degrees), if it lies within 0.25 of water level, or if it is
        /// closer than 1.5 to an earlier follower.
        /// </summary>
        private const int PlacementAttemptsPerFollower = 8;
        private const float MaximumVerticalPlacementDelta = 6f;
        private const float MinimumSurfaceNormalY = 0.6f;
        private const float WaterClearance = 0.25f;
        private const float MinimumFollowerSeparation = 1.5f;

        /// <summary>
        /// Keyed by leader prefab name with ordinal comparison, and each key must equal its
        /// LeaderPrefab or validation fails. Entries with a template id apply only to leaders
        /// carrying that id; entries with a null id apply to every leader of that prefab.
        /// </summary>
        private static readonly Dictionary<string, WarbandDefinition> Definitions =
            new Dictionary<string, WarbandDefinition>(StringComparer.Ordinal)
            {
                {
                    "Troll",
                    new WarbandDefinition("Troll", "Greydwarf")
                },
                {
                    "Abomination",
                    new WarbandDefinition("Abomination", "Draugr")
                },
                {
                    "Ghost",
                    new WarbandDefinition("Ghost", null, 3,
                        new WarbandFollowerDefinition("Wraith", 1, 3),
                        new WarbandFollowerDefinition("Skeleton", 2, 3, "skeleton_bow"),
                        new WarbandFollowerDefinition("Skeleton", 1, 3, "skeleton_sword"))
                },
                {
                    "StoneGolem",
                    new WarbandDefinition("StoneGolem", null, 1,
                        new WarbandFollowerDefinition("Greydwarf_Shaman", 2, 1),
                        new WarbandFollowerDefinition("Greydwarf_Elite", 1, 1))
                },
                {
                    "GoblinBrute",
                    new WarbandDefinition("GoblinBrute", GoblinWarPartyTemplateId, 1,
                        new WarbandFollowerDefinition("GoblinShaman", 1, 1),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinSpear"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinSword"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinClub"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinTorch"))
                },
                {
                    "SeekerBrute",
                    new WarbandDefinition("SeekerBrute", "Seeker")
                },
                                {
                    "Morgen",
                    new WarbandDefinition("Morgen", "Charred_Twitcher")
                },
                {
                    "Morgen_NonSleeping",
                    new WarbandDefinition("Morgen_NonSleeping", "Charred_Twitcher")
                },
                {
                    "Wolf",
                    new WarbandDefinition("Wolf", WolfAlphaTemplateId,
                        new WarbandFollowerDefinition("Wolf", 3, 1))
                },
                {
                    "Fenring",
                    new WarbandDefinition("Fenring", FenringHuntTemplateId,
                        new WarbandFollowerDefinition("Fenring_Cultist", 1, 2),
                        new WarbandFollowerDefinition("Ulv", 3, 1))
                },
                {
                    "Dverger",
                    new WarbandDefinition("Dverger", DvergrPatrolTemplateId,
                        new WarbandFollowerDefinition("DvergerMageFire", 1, 1),
                        new WarbandFollowerDefinition("DvergerMageIce", 1, 1),
                        new WarbandFollowerDefinition("DvergerMageSupport", 1, 1))
                },
            };

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _warbandsEnabled;
        private static ConfigEntry<int> _followersPerLeader;
        private static ConfigEntry<float> _spawnRadiusMin;
        private static ConfigEntry<float> _spawnRadiusMax;
        private static ConfigEntry<bool> _debugLogging;
        /// <summary>
        /// Cached result of ValidateDefinitions; a single bad table entry disables warbands
        /// entirely, not just that entry.
        /// </summary>
        private static bool _definitionsValid;

        /// <summary>
        /// The log is stored before validation runs so that every definition error can be reported.
        /// </summary>
        internal static void Initialize(ManualLogSource log, ConfigEntry<bool> warbandsEnabled,
                                         ConfigEntry<int> followersPerLeader,
                                         ConfigEntry<float> spawnRadiusMin,
                                         ConfigEntry<float> spawnRadiusMax,
                                         ConfigEntry<bool> debugLogging)
        {
            _log = log;
            _warbandsEnabled = warbandsEnabled;
            _followersPerLeader = followersPerLeader;
            _spawnRadiusMin = spawnRadiusMin;
            _spawnRadiusMax = spawnRadiusMax;
            _debugLogging = debugLogging;
            _definitionsValid = ValidateDefinitions();
        }

        /// <summary>
        /// Clears every reference and the validity flag, after which TryProcessLeader returns at
        /// its first check and Debug logs nothing.
        /// </summary>
        internal static void Shutdown()
        {
            _log = null;
            _warbandsEnabled = null;
            _followersPerLeader = null;
            _spawnRadiusMin = null;
            _spawnRadiusMax = null;
            _debugLogging = null;
            _definitionsValid = false;
        }

        /// <summary>
        /// The checks run in a fixed order: follower marker, biome, definition lookup, template id,
        /// processed marker. Because the processed marker is written only after all prefabs
        /// resolve, a leader whose prefabs fail to resolve stays eligible for a later call. Once
        /// the marker is written, placement or spawn failures are not retried.
        /// </summary>
        internal static void TryProcessLeader(Character leader)
        {
            if (leader == null || !_definitionsValid || _warbandsEnabled == null ||
                !_warbandsEnabled.Value)
            {
                return;
            }

            try
            {
                ZNetView view = leader.GetComponent<ZNetView>();
                // Only the owner of the network object continues, so the band is created by one
                // peer rather than by every client that sees the leader.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    Debug("Leader has no valid ZDO; skipping.");
                    return;
                }

                // Followers are never treated as leaders, even when their prefab, such as Wolf, is
                // itself a key in Definitions.
                if (zdo.GetBool(FollowerMarkerKey))
                {
                    return;
                }

                // No warbands are spawned for leaders in the Deep North.
                if (WorldGenerator.instance != null &&
                    WorldGenerator.instance.GetBiome(leader.transform.position) ==
                        Heightmap.Biome.DeepNorth)
                {
                    Debug("Deep North leader ignored; Bifrost warbands are disabled in that biome.");
                    return;
                }

                // The name comes from the prefab hash stored in the ZDO, looked up in ZNetScene;
                // it is null when there is no scene, the hash is 0, or the hash is unknown.
                string prefabName = ResolvePrefabName(zdo);
                WarbandDefinition definition;
                if (prefabName == null || !Definitions.TryGetValue(prefabName, out definition))
                {
                    return;
                }

                // An empty default stands in for a missing key; when RequiredTemplateId is null or
                // empty, the template id is not checked at all.
                string spawnTemplateId = zdo.GetString(SpawnTemplateIdKey, string.Empty);
                if (!string.IsNullOrEmpty(definition.RequiredTemplateId) &&
                    !string.Equals(spawnTemplateId, definition.RequiredTemplateId,
                                   StringComparison.Ordinal))
                {
                    return;
                }

                Debug("Warband leader detected: " + prefabName);

                if (zdo.GetBool(ProcessedMarkerKey))
                {
                    Debug(prefabName + " already has processed warband marker; skipping.");
                    return;
                }

                // Runs before the follower requests are built, so the forced level is the one the
                // star bonus and the summary see; generic definitions have LeaderLevel 0 and never
                // enter this branch.
                if (definition.LeaderLevel > 0 &&
                    leader.GetLevel() != definition.LeaderLevel)
                {
                    leader.SetLevel(definition.LeaderLevel);
                    Debug(prefabName + " fixed-squad leader level set to " +
                          definition.LeaderLevel + ".");
                }

                // For Ghost this gives four requests in table order: Wraith, Skeleton with
                // skeleton_bow, Skeleton with skeleton_bow, Skeleton with skeleton_sword.
                List<WarbandFollowerDefinition> requestedFollowers =
                    BuildFollowerRequests(definition, leader);
                Dictionary<string, GameObject> prefabs =
                    ResolveFollowerPrefabs(requestedFollowers);
                // A missing scene or any unresolvable creature or weapon prefab returns null, so
                // nothing spawns and the leader is left unmarked.
                if (prefabs == null)
                {
                    return;
                }

                // Used only in the summary text below.
                int level = Mathf.Clamp(leader.GetLevel(), 1, 3);
                int followerCount = requestedFollowers.Count;
                // Marked before spawning, so an exception during placement or spawning cannot lead
                // to a second band on a later call.
                zdo.Set(ProcessedMarkerKey, true);

                // The minimum is clamped to 1..30 and the maximum to 2..50, then swapped if
                // inverted; for example, a configured 40 and 10 becomes 30 and 10, which becomes
                // 10..30.
                float radiusMin = Mathf.Clamp(_spawnRadiusMin.Value, 1f, 30f);
                float radiusMax = Mathf.Clamp(_spawnRadiusMax.Value, 2f, 50f);
                if (radiusMax < radiusMin)
                {
                    float swap = radiusMin;
                    radiusMin = radiusMax;
                    radiusMax = swap;
                }

                Vector3 leaderPosition = leader.transform.position;
                // Positions come back in order and may be fewer than the requests, and position i
                // is paired with request i. If the second of Ghost's four placements fails, the
                // three positions go to the first three requests, so the sword Skeleton at the end
                // is the one dropped.
                List<Vector3> positions = FindSpawnPositions(
                    leaderPosition, followerCount, radiusMin, radiusMax);
                int spawned = 0;

                for (int i = 0; i < positions.Count; i++)
                {
                    WarbandFollowerDefinition request = requestedFollowers[i];
                    try
                    {
                        Quaternion rotation = Quaternion.Euler(
                            0f, UnityEngine.Random.Range(0f, 360f), 0f);
                        GameObject follower = UnityEngine.Object.Instantiate(
                            prefabs[request.Prefab], positions[i], rotation);
                        if (follower != null)
                        {
                            // The weapon prefab comes from the same dictionary as the creatures,
                            // where ResolveFollowerPrefabs has already placed it.
                            GameObject forcedWeapon = string.IsNullOrEmpty(
                                request.ForcedWeaponPrefab) ? null :
                                prefabs[request.ForcedWeaponPrefab];
                            MarkAndLevelFollower(
                                follower,
                                request.Level,
                                request.ForcedWeaponPrefab,
                                forcedWeapon);
                            if (request.Prefab == "Ulv" &&
                                spawnTemplateId == FenringHuntTemplateId &&
                                Heightmap.FindBiome(follower.transform.position) == Heightmap.Biome.Plains)
                            {
                                // GetComponent returns null when the follower has no MonsterAI,
                                // and Invoke on a null target throws into the catch below; the
                                // follower has already been marked and levelled at that point but
                                // is not counted as spawned.
                                Wakeup.Invoke(
                                    follower.GetComponent<MonsterAI>(), null);
                            }
                            spawned++;
                        }
                    }
                    catch (Exception spawnException)
                    {
                        if (_log != null)
                        {
                            _log.LogError("Failed to spawn " + request.Prefab + " for " +
                                           prefabName + ": " + spawnException.Message);
                        }
                    }
                }

                string spawnSummary = "Spawned " + spawned + "/" + followerCount +
                    " followers for " + prefabName +
                    " (leader level " + level +
                    (definition.UsesGenericFollowerCount
                        ? ", generic star-scaled band)."
                        : ", fixed squad: " +
                          DescribeFollowers(definition) + ").");
                // Fixed squads are always logged at info level when a log exists, while generic
                // bands are reported only through debug logging.
                if (!definition.UsesGenericFollowerCount && _log != null)
                {
                    _log.LogInfo(spawnSummary);
                }
                else
                {
                    Debug(spawnSummary);
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogError("Warband processing failed safely: " + ex);
                }
            }
        }

        /// <summary>
        /// Acts only on objects whose ZDO carries the follower marker and a stored weapon name; if
        /// the weapon prefab can no longer be found, a warning is logged and the item arrays are
        /// left as they were.
        /// </summary>
        internal static void PrepareFollowerLoadout(Humanoid follower)
        {
            if (follower == null)
            {
                return;
            }

            try
            {
                ZNetView view = follower.GetComponent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                if (zdo == null || !zdo.GetBool(FollowerMarkerKey))
                {
                    return;
                }

                string weaponName = zdo.GetString(FollowerWeaponKey, string.Empty);
                if (string.IsNullOrEmpty(weaponName) || ZNetScene.instance == null)
                {
                    return;
                }

                GameObject weaponPrefab = ZNetScene.instance.GetPrefab(weaponName);
                if (weaponPrefab == null)
                {
                    if (_log != null)
                    {
                        _log.LogWarning("Could not restore fixed follower weapon prefab: " +
                                        weaponName);
                    }
                    return;
                }

                ApplyFixedWeaponLoadout(follower, weaponPrefab);
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogError("Fixed follower loadout preparation failed safely: " + ex);
                }
            }
        }

        /// <summary>
        /// Ghost gives "1x Wraith level 3, 2x Skeleton level 3 with skeleton_bow, 1x Skeleton level
        /// 3 with skeleton_sword".
        /// </summary>
        private static string DescribeFollowers(WarbandDefinition definition)
        {
            List<string> parts = new List<string>();
            foreach (WarbandFollowerDefinition follower in definition.Followers)
            {
                parts.Add(follower.Count + "x " + follower.Prefab +
                          " level " + follower.Level +
                          (string.IsNullOrEmpty(follower.ForcedWeaponPrefab)
                              ? string.Empty
                              : " with " + follower.ForcedWeaponPrefab));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// For generic bands, the first follower entry is repeated by the configured count clamped
        /// to 1..12, plus one for each star above the first. For example, a setting of 2 with a
        /// level-3 leader gives 2 + 2 = 4, and a setting of 20 with a level-1 leader gives 12. For
        /// fixed squads, each entry is repeated by its own Count.
        /// </summary>
        private static List<WarbandFollowerDefinition> BuildFollowerRequests(
            WarbandDefinition definition, Character leader)
        {
            List<WarbandFollowerDefinition> requests =
                new List<WarbandFollowerDefinition>();
            if (definition.UsesGenericFollowerCount)
            {
                // Each star above the first adds one follower to the
                // configured baseline.
                int starLevel = Mathf.Clamp(leader.GetLevel(), 1, 3);
                int starBonus = Mathf.Clamp(starLevel - 1, 0, 2);
                int count = Mathf.Clamp(_followersPerLeader.Value, 1, 12) +
                            starBonus;
                for (int i = 0; i < count; i++)
                {
                    requests.Add(definition.Followers[0]);
                }
                return requests;
            }

            foreach (WarbandFollowerDefinition follower in definition.Followers)
            {
                for (int i = 0; i < follower.Count; i++)
                {
                    requests.Add(follower);
                }
            }

            return requests;
        }

        /// <summary>
        /// Creature and weapon prefabs share one name-keyed dictionary, and repeated names are
        /// looked up only once. The first name that cannot be resolved aborts the whole band by
        /// returning null, so a partially resolved set is never returned.
        /// </summary>
        private static Dictionary<string, GameObject> ResolveFollowerPrefabs(
            List<WarbandFollowerDefinition> requests)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            Dictionary<string, GameObject> prefabs =
                new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (WarbandFollowerDefinition request in requests)
            {
                if (!prefabs.ContainsKey(request.Prefab))
                {
                    GameObject prefab = scene.GetPrefab(request.Prefab);
                    if (prefab == null)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Could not resolve follower prefab: " +
                                            request.Prefab);
                        }
                        return null;
                    }
                    prefabs.Add(request.Prefab, prefab);
                }

                if (!string.IsNullOrEmpty(request.ForcedWeaponPrefab) &&
                    !prefabs.ContainsKey(request.ForcedWeaponPrefab))
                {
                    GameObject weaponPrefab =
                        scene.GetPrefab(request.ForcedWeaponPrefab);
                    if (weaponPrefab == null)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Could not resolve fixed follower weapon prefab: " +
                                            request.ForcedWeaponPrefab);
                        }
                        return null;
                    }
                    prefabs.Add(request.ForcedWeaponPrefab, weaponPrefab);
                }
            }

            return prefabs;
        }

        /// <summary>
        /// The three ZDO markers are written only when the object has a valid view. The level is
        /// clamped to 1..3 and set only on objects that have a Character, and the weapon loadout is
        /// applied only when the object is a Humanoid and a weapon prefab was given.
        /// </summary>
        private static void MarkAndLevelFollower(GameObject follower, int level,
                                                  string forcedWeaponPrefabName,
                                                  GameObject forcedWeaponPrefab)
        {
            ZNetView view = follower.GetComponent<ZNetView>();
            ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
            if (zdo != null)
            {
                zdo.Set(FollowerMarkerKey, true);
                // A follower must never be processed as an independent
                // leader even if its prefab were included in Definitions later.
                zdo.Set(ProcessedMarkerKey, true);
                if (!string.IsNullOrEmpty(forcedWeaponPrefabName))
                {
                    zdo.Set(FollowerWeaponKey, forcedWeaponPrefabName);
                }
            }

            Character character = follower.GetComponent<Character>();
            if (character != null)
            {
                character.SetLevel(Mathf.Clamp(level, 1, 3));
            }

            Humanoid humanoid = follower.GetComponent<Humanoid>();
            if (humanoid != null && forcedWeaponPrefab != null)
            {
                ApplyFixedWeaponLoadout(humanoid, forcedWeaponPrefab);
            }
        }

        /// <summary>
        /// Empties the default item, shield, set and random item arrays and leaves the given weapon
        /// as the only entry in the random weapon array.
        /// </summary>
        private static void ApplyFixedWeaponLoadout(
            Humanoid follower, GameObject weaponPrefab)
        {
            follower.m_defaultItems = new GameObject[0];
            follower.m_randomWeapon = new[] { weaponPrefab };
            follower.m_randomShield = new GameObject[0];
            follower.m_randomSets = new Humanoid.ItemSet[0];
            follower.m_randomItems = new Humanoid.RandomItem[0];
        }

        /// <summary>
        /// Returns null when the scene is missing, the ZDO has no prefab hash, or the hash matches
        /// no registered prefab.
        /// </summary>
        private static string ResolvePrefabName(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            int hash = zdo.GetPrefab();
            if (hash == 0)
            {
                return null;
            }

            GameObject prefab = scene.GetPrefab(hash);
            return prefab == null ? null : prefab.name;
        }

        /// <summary>
        /// Returns up to requestedCount positions, one per follower that found valid ground, in
        /// follower order. The list is empty when ZoneSystem is missing or requestedCount is 0, and
        /// in the second case the loop never reaches the division by requestedCount. For four
        /// followers the base angles are 0, 90, 180 and 270 degrees, and each attempt adds its own
        /// jitter of up to 35 degrees either way.
        /// </summary>
        private static List<Vector3> FindSpawnPositions(Vector3 leaderPosition,
                                                         int requestedCount,
                                                         float radiusMin,
                                                         float radiusMax)
        {
            List<Vector3> positions = new List<Vector3>(requestedCount);
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                Debug("ZoneSystem is unavailable; no follower placement attempted.");
                return positions;
            }

            for (int i = 0; i < requestedCount; i++)
            {
                bool placed = false;

                for (int attempt = 0; attempt < PlacementAttemptsPerFollower; attempt++)
                {
                    // Use a roughly even ring around the leader. Each attempt
                    // adds a small random angular offset so followers
                    // do not all contest the exact same point when rejected.
                    float spreadOffset = UnityEngine.Random.Range(-35f, 35f);
                    float evenAngle = 360f / requestedCount * i;
                    float angleRadians = (evenAngle + spreadOffset) *
                                         Mathf.Deg2Rad;
                    float distance = UnityEngine.Random.Range(radiusMin, radiusMax);
                    // The probe point sits 4 units above the leader's height at the candidate's
                    // horizontal position; only its x and z are carried into the final position.
                    Vector3 candidateXZ = leaderPosition + new Vector3(
                        Mathf.Cos(angleRadians) * distance,
                        4f,
                        Mathf.Sin(angleRadians) * distance);

                    float height;
                    Vector3 normal;
                    GameObject solidObject;
                    if (!zoneSystem.GetSolidHeight(candidateXZ, out height, out normal,
                                                   out solidObject))
                    {
                        continue;
                    }

                    // A candidate more than 6 units above or below the leader is rejected, which
                    // keeps followers off cliff tops and out of pits.
                    if (Mathf.Abs(height - leaderPosition.y) >
                        MaximumVerticalPlacementDelta)
                    {
                        continue;
                    }

                    // A mostly horizontal collider normal indicates a wall or
                    // steep slope rather than ground.
                    if (normal.y < MinimumSurfaceNormalY)
                    {
                        continue;
                    }

                    // Ground at or below 0.25 above the zone system's water level counts as
                    // submerged or shoreline and is rejected.
                    if (height <= zoneSystem.m_waterLevel + WaterClearance)
                    {
                        continue;
                    }

                    // Other Characters should not be used as follower
                    // mounting spots.
                    if (solidObject != null && solidObject.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    // The follower is placed 0.1 above the sampled surface.
                    Vector3 position = new Vector3(candidateXZ.x, height + 0.1f,
                                                   candidateXZ.z);
                    // Spacing is checked only against followers already accepted, not against the
                    // leader's own position.
                    if (IsTooCloseToExistingPosition(position, positions))
                    {
                        continue;
                    }

                    positions.Add(position);
                    placed = true;
                    break;
                }

                if (!placed)
                {
                    Debug("Could not find safe placement for follower " + (i + 1) + ".");
                }
            }

            return positions;
        }

        /// <summary>
        /// Compares squared distances against 1.5 squared, which is 2.25, so no square root is
        /// needed.
        /// </summary>
        private static bool IsTooCloseToExistingPosition(Vector3 candidate,
                                                         List<Vector3> positions)
        {
            float minimumSquared = MinimumFollowerSeparation *
                                   MinimumFollowerSeparation;
            foreach (Vector3 position in positions)
            {
                if ((candidate - position).sqrMagnitude < minimumSquared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks every entry and keeps going after a failure so that all problems are logged in
        /// one pass. An entry with no followers skips the per-follower checks. Whether a prefab
        /// actually exists is checked only later, by ResolveFollowerPrefabs at spawn time.
        /// </summary>
        private static bool ValidateDefinitions()
        {
            bool ok = true;
            foreach (KeyValuePair<string, WarbandDefinition> pair in Definitions)
            {
                WarbandDefinition definition = pair.Value;
                if (!string.Equals(pair.Key, definition.LeaderPrefab, StringComparison.Ordinal))
                {
                    ok = false;
                    if (_log != null)
                    {
                        _log.LogError("Warband definition key does not match leader prefab: " +
                                       pair.Key);
                    }
                }

                if (definition.Followers == null || definition.Followers.Length == 0)
                {
                    ok = false;
                    if (_log != null)
                    {
                        _log.LogError("Warband definition has no followers: " + pair.Key);
                    }
                    continue;
                }

                if (definition.LeaderLevel < 0 || definition.LeaderLevel > 3)
                {
                    ok = false;
                    if (_log != null)
                    {
                        _log.LogError("Invalid fixed leader level for: " + pair.Key);
                    }
                }

                foreach (WarbandFollowerDefinition follower in definition.Followers)
                {
                    if (string.IsNullOrEmpty(follower.Prefab) || follower.Count < 1 ||
                        follower.Level < 1 || follower.Level > 3)
                    {
                        ok = false;
                        if (_log != null)
                        {
                            _log.LogError("Invalid follower definition for leader: " +
                                           pair.Key);
                        }
                    }

                    if (follower.ForcedWeaponPrefab != null &&
                        string.IsNullOrWhiteSpace(follower.ForcedWeaponPrefab))
                    {
                        ok = false;
                        if (_log != null)
                        {
                            _log.LogError("Invalid fixed follower weapon for leader: " +
                                           pair.Key);
                        }
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Logs at info level only when debug logging is enabled, and stays silent before
        /// Initialize or after Shutdown.
        /// </summary>
        private static void Debug(string message)
        {
            if (_log != null && _debugLogging != null && _debugLogging.Value)
            {
                _log.LogInfo(message);
            }
        }
    }
}
