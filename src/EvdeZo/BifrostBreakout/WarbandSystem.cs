/*
 * Spawns groups of follower creatures around selected leader creatures, and later restores the
 * fixed weapon of any follower that was given one. WarbandDefinition describes a leader prefab, an
 * optional spawn-template requirement and its follower entries. WarbandSystem keeps two static
 * tables: definitions keyed by leader prefab name, and overrides keyed by spawn template id.
 * Initialize must run first, because it stores the config entries and validates both tables.
 * TryProcessLeader then picks a definition, marks the leader's ZDO, expands the follower entries
 * into requests, resolves their prefabs, finds ground positions and instantiates, marks and levels
 * each follower. PrepareFollowerLoadout reads the marks on a follower's ZDO to reapply its weapon,
 * and Shutdown clears all shared static state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    /// <summary>
    /// Describes one leader's band: which prefab leads it, which spawn templates it accepts, and
    /// which followers it gets, at what level and with which weapon.
    /// </summary>
    internal sealed class WarbandDefinition
    {
        /// <summary>
        /// Generic band with a single follower entry of count 1 and level 1; the real head count
        /// comes from config in BuildFollowerRequests. Because RequiredTemplateId is null,
        /// MatchesTemplate returns true before it reaches the alias list.
        /// </summary>
        internal WarbandDefinition(string leaderPrefab, string followerPrefab)
        {
            LeaderPrefab = leaderPrefab;
            RequiredTemplateId = null;
            LeaderLevel = 0;
            UsesGenericFollowerCount = true;
            Followers = new[]
            {
                new WarbandFollowerDefinition(followerPrefab, 1, 1)
            };
        }

        /// <summary>
        /// Fixed squad whose leader level is 0, which TryProcessLeader treats as keeping the
        /// leader's own level.
        /// </summary>
        internal WarbandDefinition(
            string leaderPrefab,
            string requiredTemplateId,
            params WarbandFollowerDefinition[] followers)
            : this(leaderPrefab, requiredTemplateId, 0, followers)
        {
        }

        /// <summary>
        /// Fixed squad: each follower entry is expanded Count times, in array order, by
        /// BuildFollowerRequests.
        /// </summary>
        internal WarbandDefinition(
            string leaderPrefab,
            string requiredTemplateId,
            int leaderLevel,
            params WarbandFollowerDefinition[] followers)
        {
            LeaderPrefab = leaderPrefab;
            RequiredTemplateId = requiredTemplateId;
            RequiredTemplateAliases = new List<string>();
            LeaderLevel = leaderLevel;
            UsesGenericFollowerCount = false;
            Followers = followers;
        }

        internal string LeaderPrefab { get; private set; }

        internal string RequiredTemplateId { get; private set; }

        private List<string> RequiredTemplateAliases { get; set; }

        /// <summary>
        /// Returns the same instance so aliases can be chained inside the table initializers; a
        /// null or empty id is ignored.
        /// </summary>
        internal WarbandDefinition WithTemplateAlias(string templateId)
        {
            if (!string.IsNullOrEmpty(templateId))
            {
                RequiredTemplateAliases.Add(templateId);
            }
            return this;
        }

        /// <summary>
        /// With no required id, any template (including an empty one) matches. Otherwise the id
        /// must equal RequiredTemplateId ordinally or appear in the aliases. For example, the
        /// Fenring entry accepts FenringHuntTemplateId and, through its aliases, the Black Forest
        /// and Plains hunt ids.
        /// </summary>
        internal bool MatchesTemplate(string templateId)
        {
            if (string.IsNullOrEmpty(RequiredTemplateId))
            {
                return true;
            }
            if (string.Equals(templateId, RequiredTemplateId, StringComparison.Ordinal))
            {
                return true;
            }
            return RequiredTemplateAliases.Contains(templateId);
        }

        /// <summary>
        /// Zero means the leader keeps its level; ValidateDefinitions accepts only 0 to 3.
        /// </summary>
        internal int LeaderLevel { get; private set; }

        /// <summary>
        /// True only for bands built with the two-string constructor.
        /// </summary>
        internal bool UsesGenericFollowerCount { get; private set; }

        internal WarbandFollowerDefinition[] Followers { get; private set; }
    }

    /// <summary>
    /// Static coordinator that decides whether a creature leads a band and, if so, spawns and tags
    /// its followers; all state lives in static fields set by Initialize.
    /// </summary>
    internal static class WarbandSystem
    {
        /// <summary>
        /// ZDO bool key set on leaders and on their followers; once it is set, TryProcessLeader
        /// skips that creature.
        /// </summary>
        internal const int ProcessedMarkerKey = -841210880;
        /// <summary>
        /// ZDO bool key set only on spawned followers; it stops a follower from leading a band and
        /// tells PrepareFollowerLoadout to act.
        /// </summary>
        internal const int FollowerMarkerKey = 636850596;
        /// <summary>
        /// ZDO string key that holds the forced weapon prefab name, so the loadout can be rebuilt
        /// from the ZDO alone.
        /// </summary>
        internal const int FollowerWeaponKey = -1400265048;
        /// <summary>
        /// Resolved once through HarmonyLib reflection; TryProcessLeader invokes it with no
        /// arguments on certain Ulv followers.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Wakeup =
            AccessTools.Method(typeof(MonsterAI), "Wakeup");

        /// <summary>
        /// Key of the leader's ZDO string that TryProcessLeader compares against the template
        /// requirements.
        /// </summary>
        private const string SpawnTemplateIdKey = "spawn_template_id";
        private const string WolfAlphaTemplateId = "CalmeNix_Mountain_WolfAlpha";
        private const string FenringHuntTemplateId = "CalmeNix_Mountain_FenringHunt";
        private const string BlackForestFenringHuntTemplateId = "CalmeNix_BlackForest_FenringHunt";
        private const string PlainsFenringHuntTemplateId = "CalmeNix_Plains_FenringHunt";
        private const string MountainCultistCovenTemplateId = "CalmeNix_Mountain_CultistCoven";
        private const string BlackForestCultistCovenTemplateId = "CalmeNix_BlackForest_CultistCoven";
        private const string PlainsCultistCovenTemplateId = "CalmeNix_Plains_CultistCoven";
        private const string BlackForestVileShamanTemplateId = "CalmeNix_BlackForest_VileShaman";
        private const string PlainsVileShamanTemplateId = "CalmeNix_Plains_VileShaman";
        private const string AshlandsVileRitualTemplateId = "CalmeNix_Ashlands_VileRitual";
        private const string DvergrPatrolTemplateId = "CalmeNix_Mountain_DvergrPatrol";
        private const string GoblinWarPartyTemplateId = "CalmeNix_Apex_GoblinBruteWarband";
        private const string SwampGoblinWarPartyTemplateId = "CalmeNix_Swamp_GoblinBruteWarband";
        private const string PlainsGoblinWarPartyTemplateId = "CalmeNix_Plains_Day_GoblinBruteWarband";
        private const string WraithPatrolTemplateId = "CalmeNix_Meadows_WraithPatrol";
        private const string DraugrWarbandTemplateId = "CalmeNix_Swamp_DraugrWarband";
        private const string SurtlingWarbandTemplateId = "CalmeNix_Swamp_SurtlingWarband";
        /// <summary>
        /// Placement limits: up to 8 tries per follower; reject ground more than 6 units above or
        /// below the leader, slopes whose normal has y below 0.6 (steeper than about 53 degrees),
        /// ground within 0.25 of water level, and spots closer than 1.5 to an already chosen
        /// follower.
        /// </summary>
        private const int PlacementAttemptsPerFollower = 8;
        private const float MaximumVerticalPlacementDelta = 6.0f;
        private const float MinimumSurfaceNormalY = 0.6f;
        private const float WaterClearance = 0.25f;
        private const float MinimumFollowerSeparation = 1.5f;

        /// <summary>
        /// Keyed by leader prefab name, and ValidateDefinitions requires each key to equal its
        /// LeaderPrefab. Entries with a null template id apply to every spawn of that prefab; the
        /// others apply only when the leader's template matches.
        /// </summary>
        private static readonly Dictionary<string, WarbandDefinition> Definitions =
            new Dictionary<string, WarbandDefinition>(StringComparer.Ordinal)
            {
                { "Troll", new WarbandDefinition("Troll", "Greydwarf") },
                { "Abomination", new WarbandDefinition("Abomination", "Draugr") },
                {
                    "Ghost",
                    new WarbandDefinition(
                        "Ghost",
                        null,
                        3,
                        new WarbandFollowerDefinition("Wraith", 1, 3),
                        new WarbandFollowerDefinition("Skeleton", 2, 3, "skeleton_bow"),
                        new WarbandFollowerDefinition("Skeleton", 1, 3, "skeleton_sword"))
                },
                {
                    "StoneGolem",
                    new WarbandDefinition(
                        "StoneGolem",
                        null,
                        1,
                        new WarbandFollowerDefinition("Greydwarf_Shaman", 2, 1),
                        new WarbandFollowerDefinition("Greydwarf_Elite", 1, 1))
                },
                {
                    "GoblinBrute",
                    new WarbandDefinition(
                        "GoblinBrute",
                        GoblinWarPartyTemplateId,
                        1,
                        new WarbandFollowerDefinition("GoblinShaman", 1, 1),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinSpear"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinSword"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinClub"),
                        new WarbandFollowerDefinition("Goblin", 1, 1, "GoblinTorch")
                    ).WithTemplateAlias(SwampGoblinWarPartyTemplateId)
                     .WithTemplateAlias(PlainsGoblinWarPartyTemplateId)
                },
                {
                    "Wraith",
                    new WarbandDefinition(
                        "Wraith",
                        WraithPatrolTemplateId,
                        1,
                        new WarbandFollowerDefinition("Skeleton", 1, 1, "skeleton_bow"),
                        new WarbandFollowerDefinition("Skeleton", 1, 1, "skeleton_sword"),
                        new WarbandFollowerDefinition("Draugr", 2, 1))
                },
                {
                    "Draugr_Elite",
                    new WarbandDefinition(
                        "Draugr_Elite",
                        DraugrWarbandTemplateId,
                        1,
                        new WarbandFollowerDefinition("Draugr", 4, 1))
                },
                {
                    "Surtling",
                    new WarbandDefinition(
                        "Surtling",
                        SurtlingWarbandTemplateId,
                        3,
                        new WarbandFollowerDefinition("Surtling", 4, 1))
                },
                { "SeekerBrute", new WarbandDefinition("SeekerBrute", "Seeker") },
                { "Morgen", new WarbandDefinition("Morgen", "Charred_Twitcher") },
                { "Morgen_NonSleeping", new WarbandDefinition("Morgen_NonSleeping", "Charred_Twitcher") },
                {
                    "Wolf",
                    new WarbandDefinition(
                        "Wolf",
                        WolfAlphaTemplateId,
                        new WarbandFollowerDefinition("Wolf", 3, 1))
                },
                {
                    "Fenring",
                    new WarbandDefinition(
                        "Fenring",
                        FenringHuntTemplateId,
                        new WarbandFollowerDefinition("Ulv", 3, 1))
                        .WithTemplateAlias(BlackForestFenringHuntTemplateId)
                        .WithTemplateAlias(PlainsFenringHuntTemplateId)
                        .WithTemplateAlias("CalmeNix_Ashlands_FenringHunt")
                },
                {
                    "Fenring_Cultist",
                    new WarbandDefinition(
                        "Fenring_Cultist",
                        MountainCultistCovenTemplateId,
                        2,
                        new WarbandFollowerDefinition("Bat", 4, 3))
                        .WithTemplateAlias(BlackForestCultistCovenTemplateId)
                        .WithTemplateAlias(PlainsCultistCovenTemplateId)
                        .WithTemplateAlias("CalmeNix_Ashlands_CultistCoven")
                },
                {
                    "Unbjorn",
                    new WarbandDefinition(
                        "Unbjorn",
                        BlackForestVileShamanTemplateId,
                        2,
                        new WarbandFollowerDefinition("GoblinShaman", 1, 2))
                        .WithTemplateAlias(PlainsVileShamanTemplateId)
                        .WithTemplateAlias("CalmeNix_Mountain_VileShaman")
                        .WithTemplateAlias("CalmeNix_Swamp_VileShaman")
                },
                { "Dverger", new WarbandDefinition("Dverger", DvergrPatrolTemplateId, new WarbandFollowerDefinition("DvergerMageFire", 1, 1), new WarbandFollowerDefinition("DvergerMageIce", 1, 1), new WarbandFollowerDefinition("DvergerMageSupport", 1, 1)) }
            };

        /// <summary>
        /// Looked up by template id before Definitions. This lets one prefab, here Unbjorn, get a
        /// different squad for one template, while the leader's prefab name must still equal
        /// LeaderPrefab.
        /// </summary>
        private static readonly Dictionary<string, WarbandDefinition> TemplateOverrides =
            new Dictionary<string, WarbandDefinition>(StringComparer.Ordinal)
            {
                {
                    AshlandsVileRitualTemplateId,
                    new WarbandDefinition(
                        "Unbjorn",
                        AshlandsVileRitualTemplateId,
                        3,
                        new WarbandFollowerDefinition("GoblinShaman", 2, 1))
                }
            };

        /// <summary>
        /// Set by Initialize and cleared by Shutdown; while they are null, the methods return early
        /// or skip logging.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _warbandsEnabled;
        private static ConfigEntry<int> _followersPerLeader;
        private static ConfigEntry<float> _spawnRadiusMin;
        private static ConfigEntry<float> _spawnRadiusMax;
        private static ConfigEntry<bool> _debugLogging;
        /// <summary>
        /// TryProcessLeader does nothing unless both tables passed validation.
        /// </summary>
        private static bool _definitionsValid;
        /// <summary>
        /// Limits the faction audit to once per Initialize.
        /// </summary>
        private static bool _runtimeFactionsLogged;

        /// <summary>
        /// _log is assigned before ValidateDefinitions runs, so validation errors reach the log.
        /// Re-initializing also re-arms the faction audit.
        /// </summary>
        internal static void Initialize(
            ManualLogSource log,
            ConfigEntry<bool> warbandsEnabled,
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
            _runtimeFactionsLogged = false;
        }

        /// <summary>
        /// After this, TryProcessLeader returns at once because _definitionsValid is false, and
        /// Debug stops logging.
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
            _runtimeFactionsLogged = false;
        }

        /// <summary>
        /// The flag is set before the audit, so the audit runs at most once per Initialize even
        /// when a prefab cannot be resolved. A call made before ZNetScene exists leaves the flag
        /// unset, so a later call can still run it.
        /// </summary>
        internal static void LogRuntimeFactionCompatibility()
        {
            if (_runtimeFactionsLogged || ZNetScene.instance == null)
            {
                return;
            }

            _runtimeFactionsLogged = true;
            LogFactionPair("Cultist/Bat coven", "Fenring_Cultist", "Bat");
            LogFactionPair("Vile/Fuling Shaman squad", "Unbjorn", "GoblinShaman");
        }

        /// <summary>
        /// Only reads and logs the factions of the two prefabs' Character components; it never
        /// changes them.
        /// </summary>
        private static void LogFactionPair(string label, string leaderName, string followerName)
        {
            GameObject leaderPrefab = ZNetScene.instance.GetPrefab(leaderName);
            GameObject followerPrefab = ZNetScene.instance.GetPrefab(followerName);
            Character leader = leaderPrefab == null ? null : leaderPrefab.GetComponent<Character>();
            Character follower = followerPrefab == null ? null : followerPrefab.GetComponent<Character>();
            if (leader == null || follower == null)
            {
                _log?.LogWarning(label + " faction audit could not resolve both runtime prefabs.");
                return;
            }
            Character.Faction leaderFaction = leader.GetFaction();
            Character.Faction followerFaction = follower.GetFaction();
            string message = label + " runtime factions: " + leaderName + "=" + leaderFaction +
                ", " + followerName + "=" + followerFaction + ".";
            if (leaderFaction == followerFaction)
            {
                _log?.LogInfo(message + " Natural squad alliance confirmed.");
            }
            else
            {
                _log?.LogWarning(message + " Vanilla factions differ; Bifrost does not override them.");
            }
        }

        /// <summary>
        /// Runs only on the ZDO owner, so a single peer spawns the band. The definition must match
        /// both the prefab name and the template, and the leader must not be a follower or already
        /// processed. Any exception is caught and logged, so a failure never escapes to the caller.
        /// </summary>
        internal static void TryProcessLeader(Character leader)
        {
            if (leader == null || !_definitionsValid || _warbandsEnabled == null || !_warbandsEnabled.Value)
            {
                return;
            }

            try
            {
                ZNetView view = leader.GetComponent<ZNetView>();
                // Requiring ownership keeps every other peer from spawning a second band for the
                // same leader.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                ZDO leaderZdo = view.GetZDO();
                if (leaderZdo == null)
                {
                    Debug("Leader has no valid ZDO; skipping.");
                    return;
                }

                if (leaderZdo.GetBool(FollowerMarkerKey, false))
                {
                    // A follower is never itself a warband leader.
                    return;
                }

                // The biome check is skipped while WorldGenerator is missing, so the leader is
                // then still processed.
                if (WorldGenerator.instance != null
                    && WorldGenerator.instance.GetBiome(leader.transform.position) == Heightmap.Biome.DeepNorth)
                {
                    Debug("Deep North leader ignored; Bifrost warbands are disabled in that biome.");
                    return;
                }

                string leaderPrefabName = ResolvePrefabName(leaderZdo);
                string templateId = leaderZdo.GetString(SpawnTemplateIdKey, string.Empty);
                WarbandDefinition definition;
                // A template override takes precedence; without one, a leader whose prefab name
                // cannot be resolved is ignored.
                if (!TemplateOverrides.TryGetValue(templateId, out definition))
                {
                    if (leaderPrefabName == null || !Definitions.TryGetValue(leaderPrefabName, out definition))
                    {
                        return;
                    }
                }
                // For example, a Wolf spawned without WolfAlphaTemplateId fails MatchesTemplate
                // and gets no pack, while an override is rejected if the leader is not its prefab.
                if (!string.Equals(leaderPrefabName, definition.LeaderPrefab, StringComparison.Ordinal)
                    || !definition.MatchesTemplate(templateId))
                {
                    return;
                }

                Debug("Warband leader detected: " + leaderPrefabName);

                if (leaderZdo.GetBool(ProcessedMarkerKey, false))
                {
                    Debug(leaderPrefabName + " already has processed warband marker; skipping.");
                    return;
                }

                // Fixed squads may force the leader's level; this happens before leaderLevel is
                // read below, so the summary reports the forced level.
                if (definition.LeaderLevel > 0
                    && leader.GetLevel() != definition.LeaderLevel)
                {
                    leader.SetLevel(definition.LeaderLevel);
                    Debug(leaderPrefabName + " fixed-squad leader level set to " + definition.LeaderLevel + ".");
                }

                List<WarbandFollowerDefinition> requestsList = BuildFollowerRequests(definition, leader);
                Dictionary<string, GameObject> prefabCache = ResolveFollowerPrefabs(requestsList);
                // The marker is not yet set, so a leader whose prefabs failed to resolve is tried
                // again on a later call.
                if (prefabCache == null)
                {
                    return;
                }

                int leaderLevel = Mathf.Clamp(leader.GetLevel(), 1, 3);
                int count = requestsList.Count;

                MonsterAI leaderAI = leader.GetComponent<MonsterAI>();
                // Followers inherit the leader's day despawn so the band leaves together.
                bool inheritsDayDespawn = leaderAI != null && leaderAI.DespawnInDay();

                // The marker is written before spawning, so a partly failed spawn is never
                // repeated for this leader.
                leaderZdo.Set(ProcessedMarkerKey, true);

                // Minimum is clamped to 1-30 and maximum to 2-50, then swapped if inverted: a
                // minimum of 40 and a maximum of 10 become 30 and 10, then 10 to 30.
                float radiusMin = Mathf.Clamp(_spawnRadiusMin.Value, 1.0f, 30.0f);
                float radiusMax = Mathf.Clamp(_spawnRadiusMax.Value, 2.0f, 50.0f);
                if (radiusMax < radiusMin)
                {
                    float swap = radiusMin;
                    radiusMin = radiusMax;
                    radiusMax = swap;
                }

                // There may be fewer positions than requests. Positions are paired with requests
                // by index, so any shortfall drops the requests at the end of the list.
                List<Vector3> positions = FindSpawnPositions(leader.transform.position, count, radiusMin, radiusMax);
                int spawned = 0;
                for (int i = 0; i < positions.Count; i++)
                {
                    WarbandFollowerDefinition request = requestsList[i];
                    // Each follower has its own try, so one failed instantiation does not stop the
                    // rest of the band.
                    try
                    {
                        Quaternion rotation = Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f);
                        GameObject follower = UnityEngine.Object.Instantiate(prefabCache[request.Prefab], positions[i], rotation);
                        if (follower != null)
                        {
                            // A weapon name in the request is always in prefabCache, because
                            // ResolveFollowerPrefabs returns null when any weapon is missing.
                            GameObject forcedWeapon = string.IsNullOrEmpty(request.ForcedWeaponPrefab) ? null : prefabCache[request.ForcedWeaponPrefab];
                            MarkAndLevelFollower(follower, request.Level, request.ForcedWeaponPrefab, forcedWeapon);
                            MonsterAI followerAI = follower.GetComponent<MonsterAI>();
                            if (inheritsDayDespawn && followerAI != null)
                            {
                                followerAI.SetDespawnInDay(true);
                            }
                            // Only Ulv followers of a Fenring band that land in the Plains get the
                            // reflected Wakeup call.
                            if (request.Prefab == "Ulv"
                                && definition.LeaderPrefab == "Fenring"
                                && Heightmap.FindBiome(follower.transform.position) == Heightmap.Biome.Plains)
                            {
                                Wakeup.Invoke(follower.GetComponent<MonsterAI>(), null);
                            }
                            spawned++;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                        {
                            _log.LogError("Failed to spawn " + request.Prefab + " for " + leaderPrefabName + ": " + ex.Message);
                        }
                    }
                }

                // Fixed squads always log the summary at info level, while generic bands log it
                // only through Debug.
                string summary = "Spawned " + spawned + "/" + count + " followers for " + leaderPrefabName +
                    " (leader level " + leaderLevel + (definition.UsesGenericFollowerCount
                        ? ", generic star-scaled band)."
                        : ", fixed squad: " + DescribeFollowers(definition) + ").");
                if (!definition.UsesGenericFollowerCount && _log != null)
                {
                    _log.LogInfo(summary);
                }
                else
                {
                    Debug(summary);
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
        /// Acts only on creatures whose ZDO carries the follower marker and a non-empty weapon
        /// name, and looks that weapon up by name in ZNetScene. Failures are logged, never thrown.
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
                ZDO followerZdo = view == null || !view.IsValid() ? null : view.GetZDO();
                if (followerZdo == null || !followerZdo.GetBool(FollowerMarkerKey, false))
                {
                    return;
                }

                string forcedWeaponPrefabName = followerZdo.GetString(FollowerWeaponKey, string.Empty);
                if (string.IsNullOrEmpty(forcedWeaponPrefabName) || ZNetScene.instance == null)
                {
                    return;
                }

                GameObject forcedWeaponPrefab = ZNetScene.instance.GetPrefab(forcedWeaponPrefabName);
                if (forcedWeaponPrefab == null)
                {
                    if (_log != null)
                    {
                        _log.LogWarning("Could not restore fixed follower weapon prefab: " + forcedWeaponPrefabName);
                    }
                    return;
                }

                ApplyFixedWeaponLoadout(follower, forcedWeaponPrefab);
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
        /// Example for Wraith: "1x Skeleton level 1 with skeleton_bow, 1x Skeleton level 1 with
        /// skeleton_sword, 2x Draugr level 1".
        /// </summary>
        private static string DescribeFollowers(WarbandDefinition definition)
        {
            List<string> parts = new List<string>();
            foreach (WarbandFollowerDefinition request in definition.Followers)
            {
                parts.Add(request.Count + "x " + request.Prefab + " level " + request.Level +
                    (string.IsNullOrEmpty(request.ForcedWeaponPrefab)
                        ? string.Empty
                        : " with " + request.ForcedWeaponPrefab));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Generic bands repeat the single entry clamp(config, 1, 12) + (leader level clamped to
        /// 1-3, minus 1) times: a config of 2 and a level-3 leader give 4. Fixed squads repeat each
        /// entry Count times in order, so Ghost yields Wraith, bow Skeleton, bow Skeleton, then
        /// sword Skeleton.
        /// </summary>
        private static List<WarbandFollowerDefinition> BuildFollowerRequests(
            WarbandDefinition definition,
            Character leader)
        {
            List<WarbandFollowerDefinition> requests = new List<WarbandFollowerDefinition>();
            if (definition.UsesGenericFollowerCount)
            {
                int starMultiplier = Mathf.Clamp(Mathf.Clamp(leader.GetLevel(), 1, 3) - 1, 0, 2);
                int count = Mathf.Clamp(_followersPerLeader.Value, 1, 12) + starMultiplier;
                for (int i = 0; i < count; i++)
                {
                    requests.Add(definition.Followers[0]);
                }
                return requests;
            }

            foreach (WarbandFollowerDefinition entry in definition.Followers)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    requests.Add(entry);
                }
            }
            return requests;
        }

        /// <summary>
        /// All or nothing: one unresolved creature or weapon prefab makes it return null, and the
        /// whole band is skipped. Creature and weapon names share one cache keyed ordinally, and
        /// each name is looked up once.
        /// </summary>
        private static Dictionary<string, GameObject> ResolveFollowerPrefabs(
            List<WarbandFollowerDefinition> requests)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (WarbandFollowerDefinition entry in requests)
            {
                if (!cache.ContainsKey(entry.Prefab))
                {
                    GameObject prefab = scene.GetPrefab(entry.Prefab);
                    if (prefab == null)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Could not resolve follower prefab: " + entry.Prefab);
                        }
                        return null;
                    }
                    cache.Add(entry.Prefab, prefab);
                }

                if (!string.IsNullOrEmpty(entry.ForcedWeaponPrefab) && !cache.ContainsKey(entry.ForcedWeaponPrefab))
                {
                    GameObject weaponPrefab = scene.GetPrefab(entry.ForcedWeaponPrefab);
                    if (weaponPrefab == null)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Could not resolve fixed follower weapon prefab: " + entry.ForcedWeaponPrefab);
                        }
                        return null;
                    }
                    cache.Add(entry.ForcedWeaponPrefab, weaponPrefab);
                }
            }
            return cache;
        }

        /// <summary>
        /// Both markers are set, so a follower that is itself a leader prefab (Surtling, Draugr,
        /// Wolf) never spawns its own band. Markers are written only when the ZDO is valid, and the
        /// level is clamped to 1-3 whatever the request says.
        /// </summary>
        private static void MarkAndLevelFollower(
            GameObject follower,
            int level,
            string forcedWeaponPrefabName,
            GameObject forcedWeaponPrefab)
        {
            ZNetView followerView = follower.GetComponent<ZNetView>();
            ZDO followerZdo = followerView == null || !followerView.IsValid() ? null : followerView.GetZDO();
            if (followerZdo != null)
            {
                followerZdo.Set(FollowerMarkerKey, true);
                followerZdo.Set(ProcessedMarkerKey, true);
                if (!string.IsNullOrEmpty(forcedWeaponPrefabName))
                {
                    followerZdo.Set(FollowerWeaponKey, forcedWeaponPrefabName);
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
        /// Empties the default items, shields, item sets and random items, leaving the given prefab
        /// as the only random-weapon choice.
        /// </summary>
        private static void ApplyFixedWeaponLoadout(Humanoid follower, GameObject weaponPrefab)
        {
            follower.m_defaultItems = new GameObject[0];
            follower.m_randomWeapon = new[] { weaponPrefab };
            follower.m_randomShield = new GameObject[0];
            follower.m_randomSets = new Humanoid.ItemSet[0];
            follower.m_randomItems = new Humanoid.RandomItem[0];
        }

        /// <summary>
        /// Returns null when there is no scene, the ZDO's prefab hash is 0, or the hash maps to no
        /// prefab.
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
        /// Each follower slot gets an even share of the circle plus up to 35 degrees of jitter and
        /// a random radius in range. It keeps the first of up to 8 candidates that passes the
        /// ground, slope, water, character and spacing checks. Unplaced slots are only logged, so
        /// the list can be shorter than requestedCount.
        /// </summary>
        private static List<Vector3> FindSpawnPositions(
            Vector3 leaderPosition,
            int requestedCount,
            float radiusMin,
            float radiusMax)
        {
            List<Vector3> positions = new List<Vector3>(requestedCount);
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                Debug("ZoneSystem is unavailable; no follower placement attempted.");
                return positions;
            }

            for (int group = 0; group < requestedCount; group++)
            {
                bool placed = false;
                for (int attempt = 0; attempt < PlacementAttemptsPerFollower; attempt++)
                {
                    // With 4 followers the base angles are 0, 90, 180 and 270 degrees, so each
                    // lands within its own 70-degree arc.
                    float angle = (360.0f / requestedCount * group) + UnityEngine.Random.Range(-35.0f, 35.0f);
                    float radians = angle * Mathf.Deg2Rad;
                    float radius = UnityEngine.Random.Range(radiusMin, radiusMax);
                    Vector3 candidate = leaderPosition + new Vector3(
                        Mathf.Cos(radians) * radius,
                        4.0f,
                        Mathf.Sin(radians) * radius);

                    float height;
                    Vector3 normal;
                    GameObject surfaceObject;
                    if (!zones.GetSolidHeight(candidate, out height, out normal, out surfaceObject))
                    {
                        continue;
                    }
                    // A surface that belongs to a creature is rejected, so followers are not
                    // placed on top of other characters.
                    if (Mathf.Abs(height - leaderPosition.y) > MaximumVerticalPlacementDelta
                        || normal.y < MinimumSurfaceNormalY
                        || height <= zones.m_waterLevel + WaterClearance
                        || (surfaceObject != null && surfaceObject.GetComponentInParent<Character>() != null))
                    {
                        continue;
                    }

                    // The follower is placed 0.1 above the found surface height.
                    Vector3 finalPosition = new Vector3(candidate.x, height + 0.1f, candidate.z);
                    // Spacing uses full 3D distance, so the height difference between two spots
                    // counts toward the 1.5 separation.
                    if (IsTooCloseToExistingPosition(finalPosition, positions))
                    {
                        continue;
                    }

                    positions.Add(finalPosition);
                    placed = true;
                    break;
                }

                if (!placed)
                {
                    Debug("Could not find safe placement for follower " + (group + 1) + ".");
                }
            }

            return positions;
        }

        /// <summary>
        /// Compares squared distances against 1.5 × 1.5 = 2.25 to avoid square roots.
        /// </summary>
        private static bool IsTooCloseToExistingPosition(Vector3 candidate, List<Vector3> positions)
        {
            float minimumSquaredDistance = MinimumFollowerSeparation * MinimumFollowerSeparation;
            foreach (Vector3 existing in positions)
            {
                if ((candidate - existing).sqrMagnitude < minimumSquaredDistance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every entry and logs every error before returning; a single error disables the
        /// whole system. A null weapon is allowed, but an empty or whitespace name is not. Entries
        /// with no followers skip the per-follower checks.
        /// </summary>
        private static bool ValidateDefinitions()
        {
            bool valid = true;
            foreach (KeyValuePair<string, WarbandDefinition> item in Definitions)
            {
                WarbandDefinition definition = item.Value;
                if (!string.Equals(item.Key, definition.LeaderPrefab, StringComparison.Ordinal))
                {
                    valid = false;
                    if (_log != null)
                    {
                        _log.LogError("Warband definition key does not match leader prefab: " + item.Key);
                    }
                }
                if (definition.Followers == null || definition.Followers.Length == 0)
                {
                    valid = false;
                    if (_log != null)
                    {
                        _log.LogError("Warband definition has no followers: " + item.Key);
                    }
                    continue;
                }
                if (definition.LeaderLevel < 0 || definition.LeaderLevel > 3)
                {
                    valid = false;
                    if (_log != null)
                    {
                        _log.LogError("Invalid fixed leader level for: " + item.Key);
                    }
                }
                foreach (WarbandFollowerDefinition follower in definition.Followers)
                {
                    if (string.IsNullOrEmpty(follower.Prefab) || follower.Count < 1
                        || follower.Level < 1 || follower.Level > 3)
                    {
                        valid = false;
                        if (_log != null)
                        {
                            _log.LogError("Invalid follower definition for leader: " + item.Key);
                        }
                    }
                    if (follower.ForcedWeaponPrefab != null && string.IsNullOrWhiteSpace(follower.ForcedWeaponPrefab))
                    {
                        valid = false;
                        if (_log != null)
                        {
                            _log.LogError("Invalid fixed follower weapon for leader: " + item.Key);
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, WarbandDefinition> item in TemplateOverrides)
            {
                WarbandDefinition overrideDefinition = item.Value;
                // An override must accept its own key as a template, so it can never be selected
                // but then rejected by MatchesTemplate in TryProcessLeader.
                if (!overrideDefinition.MatchesTemplate(item.Key))
                {
                    valid = false;
                    if (_log != null)
                    {
                        _log.LogError("Warband template override does not match its key: " + item.Key);
                    }
                }
                if (overrideDefinition.Followers == null || overrideDefinition.Followers.Length == 0
                    || overrideDefinition.LeaderLevel < 0 || overrideDefinition.LeaderLevel > 3)
                {
                    valid = false;
                    if (_log != null)
                    {
                        _log.LogError("Invalid warband template override: " + item.Key);
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Does nothing before Initialize, after Shutdown, or while the debug config entry is
        /// false.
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
