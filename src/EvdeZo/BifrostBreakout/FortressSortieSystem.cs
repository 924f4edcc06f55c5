/*
 * Runs a server-side loop that, every five seconds, finds placed fortress locations. For each
 * fortress with a player within 100 m horizontally, it makes sure the fortress has a tagged
 * commander and a courtyard ward. When enough defenders are gathered inside, it opens both
 * exterior gates and points those defenders at that player. Each fortress is keyed by the zone its
 * position falls in, and that token ties its commander, ward and gates together through ZDO string
 * markers and through world global keys that permanently record assignment, creation, death and
 * destruction. Gate and ward components are tracked in static lists filled through the Register
 * methods, while the other internal methods are entry points for hooks elsewhere. Initialize
 * starts the loop; Shutdown stops it and clears every cached list.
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
    internal static class FortressSortieSystem
    {
        internal const string FortressPrefabName = "CharredFortress";
        internal const string CommanderPrefabName = "Charred_Mage";
        internal const string ExteriorGatePrefabName = "Ashlands_Fortress_Gate_Door";
        internal const string WardPrefabName = "dverger_guardstone";

        /// <summary>
        /// Integer ZDO keys. This class itself reads and writes the commander marker, the ward
        /// marker and the ward layout version; the marker values hold a fortress token string.
        /// </summary>
        internal const int CommanderMarkerKey = 694315693;
        internal const int WardMarkerKey = 1888340365;
        internal const int GateFortressMarkerKey = 470325472;
        internal const int GateOpenMarkerKey = 2050492924;
        internal const int GateCloseTimeKey = -55907439;
        internal const int GatePhaseKey = 778750144;
        internal const int WardLayoutVersionKey = -1203120781;
        /// <summary>
        /// Minimum number of defenders counted inside the fortress square before a sortie may
        /// start.
        /// </summary>
        internal const int SortieThreshold = 8;
        /// <summary>
        /// Horizontal (XZ) distance in metres; a fortress is only updated while some eligible
        /// player is at most this far from its center.
        /// </summary>
        internal const float PlayerActivationRange = 100f;
        internal const float GateOpenSeconds = 30f;
        internal const float FortressWardRadius = 65f;

        private const float UpdateIntervalSeconds = 5f;
        private const float CentralCommanderRadius = 6f;
        private const float CentralCommanderMinimumHeight = 8f;
        /// <summary>
        /// Gates count as exterior only when their horizontal distance from the center lies in this
        /// 14–24 m ring, both ends inclusive.
        /// </summary>
        private const float ExteriorGateRadiusMin = 14f;
        private const float ExteriorGateRadiusMax = 24f;
        private const float CourtyardWardOffset = 8f;
        private const float WardGroundRayStart = 20f;
        private const float WardGroundRayDistance = 50f;
        private const int CurrentWardLayoutVersion = 1;
        /// <summary>
        /// Half the side of the square, aligned to the gate axis, in which defenders are counted;
        /// the full square is 37 m across.
        /// </summary>
        private const float InteriorHalfExtent = 18.5f;
        /// <summary>
        /// Sortie phases are stored on the gates. 0 allows a sortie. 1 is set when a sortie starts
        /// and blocks further sorties until the inside population drops below the threshold, which
        /// moves the fortress to 2. Phase 2 allows the next sortie once the population refills.
        /// </summary>
        private const int InitialSortiePhase = 0;
        private const int WaitingForPopulationDropPhase = 1;
        private const int WaitingForRefillPhase = 2;

        /// <summary>
        /// Prefab names counted as defenders, compared ordinally after the "(Clone)" suffix is
        /// stripped. A mage counts as a defender only when it carries no commander marker.
        /// </summary>
        private static readonly HashSet<string> DefenderPrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            "Charred_Archer",
            CommanderPrefabName,
            "Charred_Melee",
            "Charred_Melee_Dyrnwyn",
            "Charred_Twitcher"
        };

        /// <summary>
        /// Members of MonsterAI looked up once by reflection. Any of them may be null if the lookup
        /// fails, and AlertAndTargetOnce checks each one before use.
        /// </summary>
        private static readonly MethodInfo WakeupMethod =
            AccessTools.Method(typeof(MonsterAI), "Wakeup");
        private static readonly MethodInfo SetTargetMethod =
            AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
        private static readonly MethodInfo SetAlertedMethod =
            AccessTools.Method(typeof(MonsterAI), "SetAlerted", new Type[] { typeof(bool) });
        private static readonly FieldInfo TargetCreatureField =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        /// <summary>
        /// Known fortresses keyed by zone token. Entries are only dropped when the world instance
        /// changes or on Shutdown.
        /// </summary>
        private static readonly Dictionary<string, FortressState> Fortresses = new Dictionary<string, FortressState>(StringComparer.Ordinal);
        private static readonly List<FortressGateRuntime> Gates = new List<FortressGateRuntime>();
        private static readonly List<FortressWardRuntime> Wards = new List<FortressWardRuntime>();
        private static readonly List<Character> Defenders = new List<Character>();
        /// <summary>
        /// Scratch lists refilled for each fortress inside UpdateFortress. Their contents are valid
        /// only during that one call.
        /// </summary>
        private static readonly List<FortressGateRuntime> ExteriorGates = new List<FortressGateRuntime>();
        /// <summary>
        /// Reused hit buffer for the ward ground raycast; any hits beyond 32 are not reported.
        /// </summary>
        private static readonly RaycastHit[] WardGroundHits = new RaycastHit[32];

        private static MonoBehaviour _host;
        private static ManualLogSource _log;
        private static Coroutine _loop;
        /// <summary>
        /// The ZoneSystem instance the cache was built for; a different instance means a new world,
        /// so the fortress cache is reset.
        /// </summary>
        private static ZoneSystem _world;

        internal static void Initialize(MonoBehaviour host, ManualLogSource log)
        {
            _host = host;
            _log = log;
            // The coroutine runs on the host behaviour, so it stops if that object is disabled or
            // destroyed, even without Shutdown.
            _loop = host.StartCoroutine(Run());
        }

        internal static void Shutdown()
        {
            // Shutdown is safe to call before Initialize or twice, because the stop only happens
            // when both host and coroutine are set.
            if (_host != null && _loop != null)
                _host.StopCoroutine(_loop);

            _loop = null;
            _host = null;
            _world = null;
            _log = null;
            Fortresses.Clear();
            Gates.Clear();
            Wards.Clear();
            Defenders.Clear();
            ExteriorGates.Clear();
        }

        private static IEnumerator Run()
        {
            // Waits first and then checks readiness, so the first pass happens at least five
            // seconds after Initialize. Clients and half-loaded worlds simply skip a tick.
            for (;;)
            {
                yield return new WaitForSeconds(UpdateIntervalSeconds);
                if (!ServerReady())
                    continue;

                try
                {
                    // Comparing against the cached instance detects a world reload and drops
                    // fortress entries whose centers belong to the previous world.
                    if (_world != ZoneSystem.instance)
                    {
                        _world = ZoneSystem.instance;
                        Fortresses.Clear();
                    }

                    RefreshFortresses();
                    foreach (FortressState fortress in Fortresses.Values)
                    {
                        Player player = FindNearbyPlayer(fortress.Center);
                        if (player != null)
                            UpdateFortress(fortress, player);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the endless loop alive. One failing pass is logged, and
                    // the next pass retries after the usual interval.
                    _log?.LogError("Fortress sortie update failed safely: " + ex);
                }
            }
        }

        /// <summary>
        /// Only the server runs the sortie logic, and it also needs the zone and scene singletons
        /// used by every step.
        /// </summary>
        private static bool ServerReady() =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && ZNetScene.instance != null;

        private static void RefreshFortresses()
        {
            // Only placed instances of the fortress prefab are considered. Two locations in the
            // same zone produce the same token and share one entry, with the later one's position
            // winning.
            foreach (ZoneSystem.LocationInstance instance in _world.GetLocationList())
            {
                if (!instance.m_placed || instance.m_location == null ||
                    !string.Equals(instance.m_location.m_prefabName, FortressPrefabName, StringComparison.Ordinal))
                    continue;

                string token = FortressToken(instance.m_position);
                // An existing entry is kept, so its token stays stable, and only its center is
                // refreshed.
                if (Fortresses.TryGetValue(token, out FortressState existing))
                    existing.Center = instance.m_position;
                else
                    Fortresses[token] = new FortressState(token, instance.m_position);
            }
        }

        /// <summary>
        /// Returns the closest living player who is outdoors, not teleporting, and within 100 m
        /// horizontally. Height is ignored. Because the comparison is &lt;=, a later player at
        /// exactly the same distance replaces an earlier one.
        /// </summary>
        private static Player FindNearbyPlayer(Vector3 center)
        {
            Player selected = null;
            float best = PlayerActivationRange;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate.IsDead() || candidate.InInterior() || candidate.IsTeleporting())
                    continue;
                float distance = DistanceXZ(candidate.transform.position, center);
                if (distance <= best)
                {
                    selected = candidate;
                    best = distance;
                }
            }

            return selected;
        }

        /// <summary>
        /// The gate, ward and commander steps run before the sortie checks, so the ward and
        /// commander are maintained even on passes where no sortie is possible.
        /// </summary>
        private static void UpdateFortress(FortressState fortress, Player player)
        {
            FindExteriorGates(fortress.Center, ExteriorGates);
            EnsureWard(fortress, ExteriorGates);
            EnsureCommander(fortress);

            double now = ZNet.instance.GetTimeSeconds();
            // Expired gates are closed before the gate count and commander checks, so gates opened
            // earlier still close after the other gate is destroyed or the commander dies.
            CloseExpiredGates(ExteriorGates, now);

            // Everything below needs exactly two exterior gates. A destroyed gate, or one not
            // loaded, stops sorties for this fortress.
            if (ExteriorGates.Count != 2)
                return;

            // A sortie needs a living tagged commander. Once the dead key is set, sorties for this
            // fortress stay off for good.
            string deadKey = CommanderDeadKey(fortress.Token);
            if (_world.GetGlobalKey(deadKey) ||
                FindCommander(fortress.Token) == null)
                return;

            FindInsideDefenders(fortress, ExteriorGates, Defenders);
            int phase = ReadSortiePhase(ExteriorGates);
            // Example: a sortie with 10 defenders leaves phase 1. If later only 7 remain inside,
            // the phase becomes 2. When 8 or more are counted again and both gates are shut, the
            // next sortie starts.
            if (phase == WaitingForPopulationDropPhase && Defenders.Count < SortieThreshold)
            {
                WriteSortiePhase(ExteriorGates, WaitingForRefillPhase);
                phase = WaitingForRefillPhase;
            }

            // A sortie waits while any gate is still open from the previous one, while fewer than
            // 8 defenders are inside, or while the fortress waits for the population to drop.
            if (AnyGateOpen(ExteriorGates) || Defenders.Count < SortieThreshold || phase == WaitingForPopulationDropPhase)
                return;

            BeginSortie(fortress, ExteriorGates, Defenders, player, now);
        }

        /// <summary>
        /// Order matters: a dead commander is never replaced, and a living tagged one only has its
        /// level enforced. If the assigned key exists but the commander is not loaded, no new mage
        /// is chosen, which keeps one fortress from gaining several commanders.
        /// </summary>
        private static void EnsureCommander(FortressState fortress)
        {
            if (_world.GetGlobalKey(CommanderDeadKey(fortress.Token)))
                return;

            Character commander = FindCommander(fortress.Token);
            if (commander != null)
            {
                SetCommanderLevel(commander);
                return;
            }

            if (_world.GetGlobalKey(CommanderAssignedKey(fortress.Token)))
                return;

            Character central = FindCentralCommanderCandidate(fortress.Center);
            if (central != null)
                AssignCommander(central, fortress.Token);
        }

        /// <summary>
        /// Picks the nearest living mage within 6 m horizontally of the center and at least 8 m
        /// above the center's height. Returns null if none qualifies.
        /// </summary>
        private static Character FindCentralCommanderCandidate(Vector3 center)
        {
            Character selected = null;
            float best = CentralCommanderRadius;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() ||
                    !IsPrefab(character.gameObject, CommanderPrefabName) ||
                    character.transform.position.y < center.y + CentralCommanderMinimumHeight)
                    continue;

                float distance = DistanceXZ(character.transform.position, center);
                if (distance <= best)
                {
                    selected = character;
                    best = distance;
                }
            }

            return selected;
        }

        /// <summary>
        /// Scans every loaded character for a ZDO commander marker equal to the token. Dead
        /// characters are skipped, so a dying commander is not returned.
        /// </summary>
        private static Character FindCommander(string token)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                    continue;

                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && string.Equals(zdo.GetString(CommanderMarkerKey, string.Empty), token, StringComparison.Ordinal))
                    return character;
            }

            return null;
        }

        /// <summary>
        /// Ownership is claimed before the ZDO write and level change so that this peer's changes
        /// are the authoritative ones. The assigned global key is set last, and only after a valid
        /// view was found.
        /// </summary>
        private static void AssignCommander(Character character, string token)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            if (!view.IsOwner())
                view.ClaimOwnership();
            view.GetZDO().Set(CommanderMarkerKey, token);
            SetCommanderLevel(character);
            ZoneSystem.instance.SetGlobalKey(CommanderAssignedKey(token));
            _log?.LogInfo("Assigned the central Charred_Mage as the two-star commander of fortress " + token + ".");
        }

        /// <summary>
        /// Level 3 is enforced on every pass and every initialization; when the level already
        /// matches, ownership is left alone.
        /// </summary>
        private static void SetCommanderLevel(Character commander)
        {
            if (commander.GetLevel() == 3)
                return;

            ZNetView view = commander.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            if (!view.IsOwner())
                view.ClaimOwnership();
            commander.SetLevel(3);
        }

        /// <summary>
        /// Hook for a newly initialized character. It acts only on the owning peer and catches its
        /// own errors.
        /// </summary>
        internal static void TryInitializeCharacter(Character character)
        {
            if (character == null || ZoneSystem.instance == null)
                return;

            try
            {
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                    return;
                // An already tagged character, for example one reloaded from save, only needs its
                // level restored.
                if (!string.IsNullOrEmpty(view.GetZDO().GetString(CommanderMarkerKey, string.Empty)))
                {
                    SetCommanderLevel(character);
                    return;
                }

                if (!IsPrefab(character.gameObject, CommanderPrefabName))
                    return;

                // Uses the same 6 m horizontal and 8 m height test as
                // FindCentralCommanderCandidate, against every placed fortress.
                foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
                {
                    if (!instance.m_placed || instance.m_location == null ||
                        !string.Equals(instance.m_location.m_prefabName, FortressPrefabName, StringComparison.Ordinal) ||
                        DistanceXZ(character.transform.position, instance.m_position) > CentralCommanderRadius ||
                        character.transform.position.y < instance.m_position.y + CentralCommanderMinimumHeight)
                        continue;

                    string token = FortressToken(instance.m_position);
                    if (!ZoneSystem.instance.GetGlobalKey(CommanderDeadKey(token)) &&
                        !ZoneSystem.instance.GetGlobalKey(CommanderAssignedKey(token)))
                        AssignCommander(character, token);
                    // Returns at the first fortress whose geometry matches, even when that
                    // fortress already has a dead or assigned commander, so no other fortress is
                    // tried.
                    return;
                }
            }
            catch (Exception ex)
            {
                _log?.LogError("Fortress commander initialization failed safely: " + ex);
            }
        }

        /// <summary>
        /// Only a character carrying a commander marker sets a key. The dead key is never cleared
        /// here, so that fortress's sorties end permanently.
        /// </summary>
        internal static void OnCharacterDeath(Character character)
        {
            if (character == null || ZoneSystem.instance == null)
                return;

            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(CommanderMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token))
                return;

            ZoneSystem.instance.SetGlobalKey(CommanderDeadKey(token));
            _log?.LogInfo("Fortress commander " + token + " was killed; its automatic sorties are permanently disabled.");
        }

        /// <summary>
        /// Walks the registry backwards so that removing destroyed entries, which Unity reports as
        /// null, does not skip elements.
        /// </summary>
        private static void FindExteriorGates(Vector3 center, List<FortressGateRuntime> result)
        {
            result.Clear();
            for (int index = Gates.Count - 1; index >= 0; index--)
            {
                FortressGateRuntime gate = Gates[index];
                if (gate == null)
                {
                    Gates.RemoveAt(index);
                    continue;
                }

                float distance = DistanceXZ(gate.transform.position, center);
                if (distance >= ExteriorGateRadiusMin && distance <= ExteriorGateRadiusMax)
                    result.Add(gate);
            }

            // Ranks ring candidates by how far their distance strays from 19 m (half extent plus
            // 0.5) and keeps the two closest. Example: gates at 15, 19.5 and 22 m differ by 4, 0.5
            // and 3, so the 19.5 and 22 m gates are kept.
            result.Sort((left, right) =>
                Math.Abs(DistanceXZ(left.transform.position, center) - (InteriorHalfExtent + 0.5f)).CompareTo(
                    Math.Abs(DistanceXZ(right.transform.position, center) - (InteriorHalfExtent + 0.5f))));
            if (result.Count > 2)
                result.RemoveRange(2, result.Count - 2);
        }

        private static void FindInsideDefenders(FortressState fortress, List<FortressGateRuntime> gates, List<Character> result)
        {
            result.Clear();
            // The square is oriented by the direction to the first gate, with side as its
            // horizontal perpendicular. If that gate sits within 0.1 m of the center, the list
            // stays empty and no sortie can start.
            Vector3 axis = gates[0].transform.position - fortress.Center;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.01f)
                return;
            axis.Normalize();
            Vector3 side = new Vector3(axis.z, 0f, -axis.x);

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || IsCommander(character))
                    continue;

                string prefab = CleanPrefabName(character.gameObject);
                if (!DefenderPrefabs.Contains(prefab))
                    continue;

                Vector3 delta = character.transform.position - fortress.Center;
                delta.y = 0f;
                // Projecting onto both axes tests membership in the rotated 37 m square; height is
                // ignored, so defenders on any floor count.
                if (Math.Abs(Vector3.Dot(delta, axis)) > InteriorHalfExtent ||
                    Math.Abs(Vector3.Dot(delta, side)) > InteriorHalfExtent)
                    continue;

                result.Add(character);
            }
        }

        /// <summary>
        /// Any non-empty commander marker counts, whichever fortress token it holds.
        /// </summary>
        private static bool IsCommander(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(CommanderMarkerKey, string.Empty));
        }

        private static void BeginSortie(FortressState fortress, List<FortressGateRuntime> gates, List<Character> defenders, Player player, double now)
        {
            double closeAt = now + GateOpenSeconds;
            // Both gates get the same close time and phase 1 in one call, so they reopen and close
            // together and ReadSortiePhase sees a consistent phase.
            foreach (FortressGateRuntime gate in gates)
                gate.SetFortressState(fortress.Token, true, closeAt, WaitingForPopulationDropPhase);

            int triggered = 0;
            foreach (Character defender in defenders)
            {
                if (AlertAndTargetOnce(defender, player))
                    triggered++;
            }

            _log?.LogInfo("Fortress " + fortress.Token + " launched a sortie: both exterior gates open for 30 seconds; " +
                triggered + " of " + defenders.Count + " defenders received one initial player target.");
        }

        /// <summary>
        /// Wakes a sleeping defender, clears its current creature target, targets the player and
        /// sets it alerted, all after claiming ownership. Nothing here repeats the targeting later.
        /// The return is true whenever the guard checks pass.
        /// </summary>
        private static bool AlertAndTargetOnce(Character defender, Player player)
        {
            MonsterAI creature = defender.GetComponent<MonsterAI>();
            ZNetView view = defender.GetComponent<ZNetView>();
            if (creature == null || view == null || !view.IsValid() || player == null)
                return false;
            if (!view.IsOwner())
                view.ClaimOwnership();

            if (WakeupMethod != null && creature.IsSleeping())
                WakeupMethod.Invoke(creature, null);
            if (TargetCreatureField != null)
                TargetCreatureField.SetValue(creature, null);
            SetTargetMethod?.Invoke(creature, new object[] { player });
            SetAlertedMethod?.Invoke(creature, new object[] { true });
            return true;
        }

        /// <summary>
        /// A gate closes on the first pass at or after its stored close time. With five-second
        /// ticks, a 30 s opening can last up to about 35 s.
        /// </summary>
        private static void CloseExpiredGates(List<FortressGateRuntime> gates, double now)
        {
            foreach (FortressGateRuntime gate in gates)
            {
                if (gate.IsOpen && now >= gate.CloseAt)
                    gate.SetOpen(false, 0d);
            }
        }

        private static bool AnyGateOpen(List<FortressGateRuntime> gates)
        {
            foreach (FortressGateRuntime gate in gates)
            {
                if (gate.IsOpen)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the highest phase across the gates. Example: phases 1 and 0 read as 1, so a gate
        /// that lost its phase cannot unlock an early sortie.
        /// </summary>
        private static int ReadSortiePhase(List<FortressGateRuntime> gates)
        {
            int result = InitialSortiePhase;
            foreach (FortressGateRuntime gate in gates)
                result = Math.Max(result, gate.SortiePhase);
            return result;
        }

        private static void WriteSortiePhase(List<FortressGateRuntime> gates, int phase)
        {
            foreach (FortressGateRuntime gate in gates)
                gate.SetSortiePhase(phase);
        }

        /// <summary>
        /// A destroyed ward is never recreated. A loaded ward is only migrated. The created key
        /// prevents a duplicate while the original ward is unloaded.
        /// </summary>
        private static void EnsureWard(FortressState fortress, List<FortressGateRuntime> exteriorGates)
        {
            if (_world.GetGlobalKey(WardDestroyedKey(fortress.Token)))
                return;

            FortressWardRuntime existing = FindWard(fortress.Token);
            if (existing != null)
            {
                MoveExistingWardToCourtyard(existing, fortress, exteriorGates);
                return;
            }

            if (_world.GetGlobalKey(WardCreatedKey(fortress.Token)) || exteriorGates == null || exteriorGates.Count != 2)
                return;
            GameObject prefab = ZNetScene.instance.GetPrefab(WardPrefabName);
            if (prefab == null)
                return;

            if (!TryGetCourtyardWardPlacement(fortress, exteriorGates, out Vector3 position,
                    out Quaternion rotation, out string groundSource))
                return;

            // If the spawned object has no valid network view, it is destroyed immediately and no
            // key is set, so the next pass tries again.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                if (instance != null)
                    UnityEngine.Object.Destroy(instance);
                return;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set(WardMarkerKey, fortress.Token);
            // New wards are stamped with the current layout version so that
            // MoveExistingWardToCourtyard leaves them in place.
            zdo.Set(WardLayoutVersionKey, CurrentWardLayoutVersion, false);
            ConfigureWardInstance(instance.GetComponent<PrivateArea>());
            _world.SetGlobalKey(WardCreatedKey(fortress.Token));
            _log?.LogInfo("Created a " + FortressWardRadius.ToString("0") + "m Demon-faction Dvergr guardstone in the courtyard of fortress " +
                fortress.Token + " at " + FormatPosition(position) + " (ground=" + groundSource + "); its PlayerBase spawn-suppression child is disabled.");
        }

        /// <summary>
        /// Moves wards whose stored layout version is missing (read as 0) or older than the current
        /// one. The transform and the ZDO position and rotation are both updated, and the version
        /// is then raised so the move happens only once.
        /// </summary>
        private static void MoveExistingWardToCourtyard(FortressWardRuntime ward, FortressState fortress,
            List<FortressGateRuntime> exteriorGates)
        {
            ZNetView view = ward != null ? ward.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || zdo.GetInt(WardLayoutVersionKey, 0) >= CurrentWardLayoutVersion ||
                exteriorGates == null || exteriorGates.Count != 2)
                return;

            if (!TryGetCourtyardWardPlacement(fortress, exteriorGates, out Vector3 position, out Quaternion rotation, out string groundSource))
                return;
            if (!view.IsOwner())
                view.ClaimOwnership();
            ward.transform.SetPositionAndRotation(position, rotation);
            zdo.SetPosition(position);
            zdo.SetRotation(rotation);
            zdo.Set(WardLayoutVersionKey, CurrentWardLayoutVersion, false);
            _log?.LogInfo("Moved existing fortress Ward " + fortress.Token + " into its courtyard at " +
                FormatPosition(position) + " (ground=" + groundSource + ").");
        }

        /// <summary>
        /// The ward goes 8 m from the center along the gate axis, facing back toward the center.
        /// Returns false when there are not two gates, the axis is degenerate, or the terrain
        /// height is unavailable.
        /// </summary>
        private static bool TryGetCourtyardWardPlacement(FortressState fortress, List<FortressGateRuntime> exteriorGates,
            out Vector3 position, out Quaternion rotation, out string groundSource)
        {
            position = fortress.Center;
            rotation = Quaternion.identity;
            groundSource = string.Empty;
            if (exteriorGates == null || exteriorGates.Count != 2)
                return false;

            Vector3 outward = exteriorGates[0].transform.position - fortress.Center;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
                return false;
            outward.Normalize();
            // Flipping the axis to point toward +z (or toward +x when z is near 0) gives the same
            // spot whichever of the two opposite gates sorted first. Example: (-0.6,0,-0.8)
            // becomes (0.6,0,0.8), so the ward lands at center + (4.8, 0, 6.4).
            if (outward.z < 0f || (Mathf.Abs(outward.z) < 0.01f && outward.x < 0f))
                outward = -outward;

            position = fortress.Center + (outward * CourtyardWardOffset);
            rotation = Quaternion.LookRotation(-outward, Vector3.up);

            if (!_world.GetGroundHeight(position, out float terrainHeight))
                return false;

            Vector3 rayStart = position;
            // The ray starts 20 m above the higher of the fortress center and the terrain, so it
            // begins above the fortress floors it should hit, and it reaches 50 m down.
            rayStart.y = Mathf.Max(fortress.Center.y, terrainHeight) + WardGroundRayStart;
            int hitCount = Physics.RaycastNonAlloc(rayStart, Vector3.down, WardGroundHits,
                WardGroundRayDistance, -5,
                QueryTriggerInteraction.Ignore);
            bool found = false;
            float highest = float.MinValue;
            string selectedCollider = string.Empty;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = WardGroundHits[index];
                // Character colliders, hits above the ray start and hits more than 1 m below the
                // terrain are ignored. The highest remaining surface wins, so the ward sits on the
                // top floor at that point.
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null)
                    continue;
                if (hit.point.y > rayStart.y || hit.point.y < terrainHeight - 1f)
                    continue;
                if (!found || hit.point.y > highest)
                {
                    found = true;
                    highest = hit.point.y;
                    selectedCollider = hit.collider.name;
                }
            }
            // When no collider qualifies, the terrain height is used and the method still
            // succeeds.
            position.y = found ? highest : terrainHeight;
            groundSource = found ? "collider " + selectedCollider : "terrain fallback";
            return true;
        }

        private static string FormatPosition(Vector3 position) =>
            position.x.ToString("0.0") + "," + position.y.ToString("0.0") + "," + position.z.ToString("0.0");

        /// <summary>
        /// Removes destroyed wards while searching backwards and returns the first live ward whose
        /// token matches.
        /// </summary>
        private static FortressWardRuntime FindWard(string token)
        {
            for (int index = Wards.Count - 1; index >= 0; index--)
            {
                FortressWardRuntime ward = Wards[index];
                if (ward == null)
                    Wards.RemoveAt(index);
                else if (string.Equals(ward.FortressToken, token, StringComparison.Ordinal))
                    return ward;
            }

            return null;
        }

        /// <summary>
        /// Called with any PrivateArea. Areas without a ward marker are left untouched, so ordinary
        /// wards keep their settings. Running it again reuses the existing runtime component.
        /// </summary>
        internal static void ConfigureWardInstance(PrivateArea area)
        {
            if (area == null)
                return;

            ZNetView view = area.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(WardMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token))
                return;

            area.m_radius = FortressWardRadius;
            area.m_ownerFaction = Character.Faction.Demon;
            if (area.m_areaMarker != null)
                area.m_areaMarker.m_radius = FortressWardRadius;

            // The true argument includes inactive children. Every effect area flagged PlayerBase
            // is switched off, while areas with other flags stay active.
            foreach (EffectArea effectArea in area.GetComponentsInChildren<EffectArea>(true))
            {
                if ((effectArea.m_type & EffectArea.Type.PlayerBase) != 0)
                    effectArea.gameObject.SetActive(false);
            }
            DraugrVillageRitualSystem.ApplyCursedWardAppearance(area.gameObject);

            FortressWardRuntime runtime = area.GetComponent<FortressWardRuntime>();
            if (runtime == null)
                runtime = area.gameObject.AddComponent<FortressWardRuntime>();
            runtime.Initialize(token);
        }

        /// <summary>
        /// Attaches a gate runtime to each exterior gate piece once; the GetComponent check
        /// prevents duplicates when a piece is seen again.
        /// </summary>
        internal static void ObserveWearNTear(WearNTear wearNTear)
        {
            if (wearNTear == null || !IsPrefab(wearNTear.gameObject, ExteriorGatePrefabName))
                return;
            if (wearNTear.GetComponent<FortressGateRuntime>() == null)
                wearNTear.gameObject.AddComponent<FortressGateRuntime>();
        }

        internal static void ForgetGate(WearNTear wearNTear)
        {
            if (wearNTear == null)
                return;
            FortressGateRuntime gate = wearNTear.GetComponent<FortressGateRuntime>();
            if (gate != null)
                Gates.Remove(gate);
        }

        /// <summary>
        /// Only a piece carrying a ward marker sets the destroyed key, and EnsureWard then stops
        /// recreating or moving that fortress's ward.
        /// </summary>
        internal static void OnWearNTearDestroyed(WearNTear wearNTear)
        {
            if (wearNTear == null || ZoneSystem.instance == null)
                return;

            ZNetView view = wearNTear.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string token = zdo != null ? zdo.GetString(WardMarkerKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(token))
                return;

            ZoneSystem.instance.SetGlobalKey(WardDestroyedKey(token));
            _log?.LogInfo("Fortress Ward " + token + " was destroyed; building protection will not return.");
        }

        /// <summary>
        /// Contains keeps the registry free of duplicates; removal of a gate not in the list is
        /// harmless.
        /// </summary>
        internal static void RegisterGate(FortressGateRuntime gate)
        {
            if (gate != null && !Gates.Contains(gate))
                Gates.Add(gate);
        }

        internal static void UnregisterGate(FortressGateRuntime gate) => Gates.Remove(gate);

        internal static void RegisterWard(FortressWardRuntime ward)
        {
            if (ward != null && !Wards.Contains(ward))
                Wards.Add(ward);
        }

        internal static void UnregisterWard(FortressWardRuntime ward) => Wards.Remove(ward);

        /// <summary>
        /// Builds the token from the zone coordinates. Example: zone (3,-2) gives "3_-2", which is
        /// then appended to the global key names.
        /// </summary>
        private static string FortressToken(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            return zone.x.ToString() + "_" + zone.y.ToString();
        }

        private static string CommanderAssignedKey(string token) => "bifrost_fortress_commander_assigned_" + token;
        private static string CommanderDeadKey(string token) => "bifrost_fortress_commander_dead_" + token;
        private static string WardCreatedKey(string token) => "bifrost_fortress_ward_created_" + token;
        private static string WardDestroyedKey(string token) => "bifrost_fortress_ward_destroyed_" + token;

        private static bool IsPrefab(GameObject gameObject, string prefabName) =>
            string.Equals(CleanPrefabName(gameObject), prefabName, StringComparison.Ordinal);

        /// <summary>
        /// Unity adds "(Clone)" to instantiated objects. Example: "Charred_Melee(Clone)" becomes
        /// "Charred_Melee". A null or unnamed object gives an empty string.
        /// </summary>
        private static string CleanPrefabName(GameObject gameObject)
        {
            if (gameObject == null || string.IsNullOrEmpty(gameObject.name))
                return string.Empty;
            const string suffix = "(Clone)";
            string name = gameObject.name;
            return name.EndsWith(suffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - suffix.Length) : name;
        }

        /// <summary>
        /// Horizontal distance only. Example: points differing by 3 in x, 4 in z and 50 in y are 5
        /// apart.
        /// </summary>
        private static float DistanceXZ(Vector3 left, Vector3 right)
        {
            float dx = left.x - right.x;
            float dz = left.z - right.z;
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>
        /// Cached data for one fortress. The token is fixed at creation, while the center is
        /// overwritten on each refresh.
        /// </summary>
        private sealed class FortressState
        {
            internal readonly string Token;
            internal Vector3 Center;

            internal FortressState(string token, Vector3 center)
            {
                Token = token;
                Center = center;
            }
        }
    }
}
