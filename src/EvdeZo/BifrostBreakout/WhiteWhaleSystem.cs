/*
 * Spawns and tracks a recurring two-star Serpent encounter in deep Ocean water, driven by a
 * per-player "Sea Disturbance" meter. Only the server runs it. A coroutine started by Initialize
 * calls Tick at a configured interval. Each Tick first rebuilds tracking of marked ZDOs from world
 * state through AquaticZdoTracker. It then keeps at most one live encounter, and otherwise raises
 * or decays each player's disturbance. When a maritime player crosses the threshold and no
 * cooldown or retry delay is active, it samples nearby water and spawns a marked Serpent. A
 * successful spawn starts a cooldown stored as a world global key, so it outlives restarts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class WhiteWhaleSystem
    {
        /// <summary>
        /// Identifier of the encounter; nothing in this class reads it.
        /// </summary>
        internal const string InternalId = "Calmenix_WhiteSerpent";
        /// <summary>
        /// Global key that ClearLegacyCooldownKey removes once per loaded world whenever it is
        /// found.
        /// </summary>
        internal const string DefeatedGlobalKey = "defeated_calmenix_white_whale";
        /// <summary>
        /// Prefab that is spawned, and the only prefab name IsCurrentEncounterPrefab accepts for a
        /// tracked encounter.
        /// </summary>
        private const string EncounterPrefabName = "Serpent";
        /// <summary>
        /// ZDO bool key that marks an instance as this encounter; IsWhiteWhale and the tracker both
        /// rely on it.
        /// </summary>
        private const int MarkerKey = -1290420267;
        /// <summary>
        /// ZDO long key holding the world time, in whole seconds, after which GetSingleActiveZdo
        /// destroys the encounter.
        /// </summary>
        private const int ExpiryKey = 327154800;
        /// <summary>
        /// ZDO int key holding the AI schema version; instances with a value below
        /// VanillaAiSchemaVersion, including instances where it is unset, are destroyed.
        /// </summary>
        private const int SchemaKey = 2021577984;
        /// <summary>
        /// ZDO bool key set once on death, so death handling runs once and the instance then leaves
        /// tracking.
        /// </summary>
        private const int DeathHandledKey = -652576725;
        /// <summary>
        /// Global key whose value is the cooldown's expiry world time, written as "&lt;key&gt;
        /// &lt;expiry&gt;" by BeginSpawnCooldown.
        /// </summary>
        private const string SpawnCooldownGlobalKey = "bifrost_serpent_next_spawn";
        private const int TwoStarCharacterLevel = 3;
        private const int VanillaAiSchemaVersion = 1;
        private const float MinimumOpenWaterDepth = 5f;
        /// <summary>
        /// 900 seconds equals the 15 minutes quoted in the log messages.
        /// </summary>
        private const double SuccessfulSpawnCooldownSeconds = 900d;
        private static BaseUnityPlugin _host;
        private static ManualLogSource _logger;
        /// <summary>
        /// Handle of the running Run coroutine, kept so Shutdown can stop it.
        /// </summary>
        private static Coroutine _coroutine;
        /// <summary>
        /// ZoneSystem instance seen on the last tick; a different instance means a new world was
        /// loaded and transient state must be reset.
        /// </summary>
        private static ZoneSystem _observedZoneSystem;
        private static AquaticZdoTracker _tracker;
        private static bool _initialized;
        /// <summary>
        /// Set once ClearLegacyCooldownKey has run for the current world.
        /// </summary>
        private static bool _legacyCooldownKeyCleared;
        /// <summary>
        /// Cached cooldown expiry (0 when none), refreshed on each IsSpawnCooldownActive call and
        /// used only for the remaining-time log text.
        /// </summary>
        private static double _spawnCooldownUntil;
        /// <summary>
        /// Last cooldown expiry that was logged; it is stored negated once the expiry itself has
        /// been logged, so each message appears once.
        /// </summary>
        private static long _loggedSpawnCooldownExpiry;
        /// <summary>
        /// World time before which no new spawn attempt is made after a failed attempt; 0 means no
        /// delay.
        /// </summary>
        private static double _nextSpawnAttemptTime;
        /// <summary>
        /// World time after which a repeated block reason may be logged again.
        /// </summary>
        private static double _nextAttemptBlockLogTime;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _tickSeconds;
        private static ConfigEntry<float> _disturbanceThreshold;
        private static ConfigEntry<float> _swimRate;
        private static ConfigEntry<float> _boatRate;
        private static ConfigEntry<float> _quietDecayRate;
        private static ConfigEntry<float> _spawnDistanceMin;
        private static ConfigEntry<float> _spawnDistanceMax;
        private static ConfigEntry<float> _minimumWaterDepth;
        private static ConfigEntry<int> _spawnCandidateAttempts;
        private static ConfigEntry<float> _spawnRetrySeconds;
        private static ConfigEntry<float> _encounterDurationSeconds;
        private static ConfigEntry<bool> _debugLogging;
        /// <summary>
        /// Shutdown runs first, so a second Initialize stops the earlier coroutine and clears all
        /// state before rebinding. The tracker watches marked ZDOs of both serpent prefabs. That
        /// lets leftover non-Serpent instances be found and then removed in GetSingleActiveZdo.
        /// _initialized must be true before the coroutine starts, because Run loops only while it
        /// holds.
        /// </summary>
        internal static void Initialize(BaseUnityPlugin host, ManualLogSource logger, ConfigFile config)
        {
            Shutdown();
            _host = host;
            _logger = logger;
            _tracker = new AquaticZdoTracker(MarkerKey, new[]
            {
                EncounterPrefabName,
                "BonemawSerpent"
            });
            _enabled = config.Bind("White Whale", "Enabled", true, "Enable Project Snake Eyes: a recurring, regularly named two-star vanilla Serpent encounter.");
            _tickSeconds = config.Bind("White Whale", "TickSeconds", 5f, new ConfigDescription("Seconds between lightweight Sea Disturbance and encounter checks.", new AcceptableValueRange<float>(1f, 30f)));
            _disturbanceThreshold = config.Bind("White Whale", "DisturbanceThreshold", 100f, new ConfigDescription("Sea Disturbance required before Project Snake Eyes attempts an encounter.", new AcceptableValueRange<float>(1f, 1000f)));
            _swimRate = BindRate(config, "SwimmingDisturbancePerSecond", 10f, "Disturbance gained per second while swimming or treading in deep Ocean water.");
            _boatRate = BindRate(config, "BoatDisturbancePerSecond", 1f, "Disturbance gained per second while aboard a ship in deep Ocean water.");
            _quietDecayRate = BindRate(config, "QuietDecayPerSecond", 0.25f, "Disturbance lost per second while not exposed to deep Ocean water.");
            _spawnDistanceMin = config.Bind("White Whale", "SpawnDistanceMin", 10f, new ConfigDescription("Minimum water-spawn distance from the selected swimming/boating player.", new AcceptableValueRange<float>(5f, 150f)));
            _spawnDistanceMax = config.Bind("White Whale", "SpawnDistanceMax", 15f, new ConfigDescription("Maximum water-spawn distance from the selected swimming/boating player. The close-range default is intended to test native Serpent sensing and attacks.", new AcceptableValueRange<float>(5f, 200f)));
            _minimumWaterDepth = config.Bind("White Whale", "MinimumWaterDepth", MinimumOpenWaterDepth, new ConfigDescription("Minimum terrain-to-water depth required in the Ocean biome for disturbance and spawning.", new AcceptableValueRange<float>(5f, 30f)));
            _spawnCandidateAttempts = config.Bind("White Whale", "SpawnCandidateAttempts", 24, new ConfigDescription("Maximum bounded water samples per encounter attempt.", new AcceptableValueRange<int>(4, 64)));
            _spawnRetrySeconds = config.Bind("White Whale", "FailedSpawnRetrySeconds", 30f, new ConfigDescription("Delay after no valid water is found; prevents tight retry loops.", new AcceptableValueRange<float>(10f, 300f)));
            _encounterDurationSeconds = config.Bind("White Whale", "EncounterDurationSeconds", 300f, new ConfigDescription("Maximum lifetime before the marked encounter is removed without manipulating its AI.", new AcceptableValueRange<float>(30f, 1800f)));
            _debugLogging = config.Bind("Debug", "WhiteWhaleDebugLogging", false, "Log Project Snake Eyes disturbance milestones, deep-water failures, cooldowns, state changes, and encounter cleanup.");
            _initialized = true;
            _coroutine = _host.StartCoroutine(Run());
        }
        internal static void Shutdown()
        {
            // Cleared first, so the Run loop also ends on its next check if the coroutine handle
            // was lost.
            _initialized = false;
            if (_host != null && _coroutine != null)
            {
                _host.StopCoroutine(_coroutine);
            }
            _coroutine = null;
            _host = null;
            _observedZoneSystem = null;
            _legacyCooldownKeyCleared = false;
            _spawnCooldownUntil = 0d;
            _loggedSpawnCooldownExpiry = 0L;
            _nextSpawnAttemptTime = 0d;
            _lastAttemptBlockReason = string.Empty;
            _nextAttemptBlockLogTime = 0d;
            // The tracker is reset before being dropped so it releases whatever it holds. _logger
            // is kept, so later log calls still work.
            if (_tracker != null) { _tracker.Reset(); }
            _tracker = null;
            SeaStates.Clear();
            MissingPlayers.Clear();
            TrackedEncounterZdos.Clear();
        }
        /// <summary>
        /// Called both for loaded marked characters and right after a spawn. Clearing
        /// m_defeatSetGlobalKey stops the kill from setting the character's defeat global key. Only
        /// the ZDO owner changes the level, so non-owners never write to the ZDO. Unmarked
        /// characters pass through untouched.
        /// </summary>
        internal static void TryInitializeCharacter(Character character)
        {
            if (character == null || !IsWhiteWhale(character)) { return; }
            character.m_defeatSetGlobalKey = string.Empty;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && character.GetLevel() != TwoStarCharacterLevel)
            {
                character.SetLevel(TwoStarCharacterLevel);
            }
        }
        /// <summary>
        /// The DeathHandledKey check keeps a repeated death callback from handling one kill twice.
        /// Only the ZDO owner records the death and drops it from tracking. The spawn cooldown is
        /// left as it was, so a kill neither lengthens nor shortens it.
        /// </summary>
        internal static void OnCharacterDeath(Character character)
        {
            if (character == null || !IsWhiteWhale(character)) { return; }
            character.m_defeatSetGlobalKey = string.Empty;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetBool(DeathHandledKey, false)) { return; }
                zdo.Set(DeathHandledKey, true);
                if (_tracker != null) { _tracker.Untrack(zdo); }
                if (_logger != null)
                {
                    _logger.LogWarning("Project Snake Eyes Serpent killed; its successful-spawn cooldown remains unchanged.");
                }
            }
        }
        /// <summary>
        /// Binds a per-second rate in the shared section, limited to 0–100.
        /// </summary>
        private static ConfigEntry<float> BindRate(ConfigFile config, string key, float value, string description)
        {
            return config.Bind("White Whale", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(0f, 100f)));
        }
        /// <summary>
        /// The interval is read afresh on every cycle, so a changed TickSeconds takes effect at the
        /// next wait. The same value is passed to Tick as the elapsed time used to scale
        /// disturbance. For example, a 5 s tick with a swim rate of 10 adds 50. Exceptions are
        /// caught and logged so one failing tick does not end the coroutine.
        /// </summary>
        private static IEnumerator Run()
        {
            while (_initialized)
            {
                float wait = (_tickSeconds != null) ? Mathf.Max(1f, _tickSeconds.Value) : 5f;
                yield return new WaitForSeconds(wait);
                try
                {
                    Tick(wait);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Project Snake Eyes tick failed cleanly: " + ex);
                }
            }
        }
        /// <summary>
        /// Order matters here. Recovery must finish before anything else runs, so no spawn can
        /// happen while marked ZDOs from world state are still unknown. The cooldown is read before
        /// the active check so its cached value stays current. Disturbance accrues only while no
        /// encounter is active. Cooldown and retry checks come after candidate selection, so they
        /// are logged only when a player actually qualifies.
        /// </summary>
        private static void Tick(float elapsed)
        {
            if (!IsServerReady()) { return; }
            double now = ZNet.instance.GetTimeSeconds();
            ResetTransientStateForNewWorld();
            int recovered = 0;
            bool recoveryComplete = false;
            // Recovery is spread over at most four steps per tick, so a large world does not stall
            // one frame. If it does not finish, the tick ends and resumes next time.
            for (int step = 0; step < 4 && !recoveryComplete; step++)
            {
                int seen;
                recoveryComplete = _tracker.RecoverStep(out seen);
                recovered += seen;
            }
            if (recovered > 0)
            {
                DebugLog("Project Snake Eyes tracking recovered " + recovered + " marked aquatic ZDO(s) from world state.");
            }
            if (!recoveryComplete) { return; }
            // While the feature is disabled, every tick destroys all tracked marked encounters.
            if (!_enabled.Value)
            {
                DestroyAllMarkedWhiteWhales("feature disabled");
                return;
            }
            ClearLegacyCooldownKey();
            bool cooldownActive = IsSpawnCooldownActive(now);
            ZDO active = GetSingleActiveZdo(now);
            if (active != null)
            {
                LogAttemptBlocked("active", "existing active encounter", now);
                MaintainEncounterBookkeeping(active);
                return;
            }
            UpdateSeaDisturbance(elapsed, now);
            Player target = SelectEncounterCandidate();
            // With no qualifying player there is nothing being blocked. Clearing the reason lets
            // the next block be logged at once.
            if (target == null)
            {
                _lastAttemptBlockReason = string.Empty;
                return;
            }
            if (cooldownActive)
            {
                LogAttemptBlocked("spawn-cooldown", "successful-spawn cooldown (about " + Math.Max(0d, _spawnCooldownUntil - now).ToString("0", CultureInfo.InvariantCulture) + "s remaining)", now);
                return;
            }
            if (now < _nextSpawnAttemptTime)
            {
                LogAttemptBlocked("spawn-retry", "failed-water retry delay (about " + (_nextSpawnAttemptTime - now).ToString("0", CultureInfo.InvariantCulture) + "s remaining)", now);
                return;
            }
            // By this point the target already has a SeaState, because SelectEncounterCandidate
            // only returns players found in SeaStates.
            SeaState state = GetSeaState(target.GetPlayerID());
            _lastAttemptBlockReason = string.Empty;
            DebugLog("Project Snake Eyes encounter trigger reached for " + target.GetPlayerName() + ": disturbance=" + state.Disturbance.ToString("0.0", CultureInfo.InvariantCulture) + "/" + _disturbanceThreshold.Value.ToString("0.0", CultureInfo.InvariantCulture) + ", activity=" + state.LastActivity + ".");
            TryStartEncounter(target, now);
        }
        private static bool IsServerReady()
        {
            return ZNet.instance != null
                && ZNet.instance.IsServer()
                && ZoneSystem.instance != null
                && ZNetScene.instance != null;
        }
        /// <summary>
        /// The cast to object makes this a plain reference comparison. A new ZoneSystem instance
        /// means a new world, so per-world caches, per-player meters and tracking are cleared. The
        /// cooldown itself lives in a global key and is read back on the next check.
        /// </summary>
        private static void ResetTransientStateForNewWorld()
        {
            if (_observedZoneSystem == (object)ZoneSystem.instance) { return; }
            _observedZoneSystem = ZoneSystem.instance;
            _legacyCooldownKeyCleared = false;
            _spawnCooldownUntil = 0d;
            _loggedSpawnCooldownExpiry = 0L;
            _nextSpawnAttemptTime = 0d;
            _lastAttemptBlockReason = string.Empty;
            _nextAttemptBlockLogTime = 0d;
            SeaStates.Clear();
            MissingPlayers.Clear();
            _tracker.Reset();
            DebugLog("Project Snake Eyes transient state reset for the newly loaded world; successful-spawn cooldown will be restored from world state.");
        }
        /// <summary>
        /// Runs once per loaded world, since the flag is cleared on a world change.
        /// </summary>
        private static void ClearLegacyCooldownKey()
        {
            if (_legacyCooldownKeyCleared || ZoneSystem.instance == null) { return; }
            if (ZoneSystem.instance.GetGlobalKey(DefeatedGlobalKey, out _))
            {
                ZoneSystem.instance.RemoveGlobalKey(DefeatedGlobalKey);
                _logger.LogWarning("Project Snake Eyes removed the retired defeat/death-cooldown global key.");
            }
            _legacyCooldownKeyCleared = true;
        }
        /// <summary>
        /// The expiry is rounded up to whole seconds. For example, now = 1234.2 gives
        /// Ceiling(2134.2) = 2135. It is written into the global key itself, so it persists with
        /// the world.
        /// </summary>
        private static void BeginSpawnCooldown(double now)
        {
            long expiry = (long)Math.Ceiling(now + SuccessfulSpawnCooldownSeconds);
            _spawnCooldownUntil = expiry;
            _loggedSpawnCooldownExpiry = expiry;
            ZoneSystem.instance.SetGlobalKey(SpawnCooldownGlobalKey + " " + expiry.ToString(CultureInfo.InvariantCulture));
            DebugLog("Project Snake Eyes successful-spawn cooldown started for 15 minutes; next eligibility at world time " + expiry + ".");
        }
        /// <summary>
        /// Reads the expiry from the global key value. A missing key means no cooldown. An
        /// unparsable value is deleted and treated as no cooldown. A value that has passed is
        /// deleted and reported expired. Logging uses the sign of _loggedSpawnCooldownExpiry: for
        /// example, with until = 2135 it stores 2135 after the "restored" message and -2135 after
        /// "expired", so neither message repeats for the same expiry.
        /// </summary>
        private static bool IsSpawnCooldownActive(double now)
        {
            string value;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(SpawnCooldownGlobalKey, out value))
            {
                _spawnCooldownUntil = 0d;
                return false;
            }
            long until;
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out until))
            {
                ZoneSystem.instance.RemoveGlobalKey(SpawnCooldownGlobalKey);
                _spawnCooldownUntil = 0d;
                _logger.LogWarning("Project Snake Eyes removed an invalid successful-spawn cooldown value.");
                return false;
            }
            _spawnCooldownUntil = until;
            if (now >= until)
            {
                ZoneSystem.instance.RemoveGlobalKey(SpawnCooldownGlobalKey);
                if (_loggedSpawnCooldownExpiry != -until)
                {
                    _loggedSpawnCooldownExpiry = -until;
                    DebugLog("Project Snake Eyes successful-spawn cooldown expired.");
                }
                _spawnCooldownUntil = 0d;
                return false;
            }
            if (_loggedSpawnCooldownExpiry != until)
            {
                _loggedSpawnCooldownExpiry = until;
                DebugLog("Project Snake Eyes successful-spawn cooldown restored; about " + ((until - now) / 60d).ToString("0.0", CultureInfo.InvariantCulture) + " minutes remain.");
            }
            return true;
        }
        /// <summary>
        /// Checks tracked ZDOs in a fixed order of precedence. Defeated ones are only untracked.
        /// Wrong-prefab and old-schema ones are destroyed. After the first valid one, later valid
        /// ones are destroyed as duplicates. The survivor is then destroyed too if its expiry has
        /// passed, and an expiry of 0 means no limit. The result is the single live encounter, or
        /// null.
        /// </summary>
        private static ZDO GetSingleActiveZdo(double now)
        {
            _tracker.ResolveTracked(TrackedEncounterZdos);
            ZDO current = null;
            for (int i = 0; i < TrackedEncounterZdos.Count; i++)
            {
                ZDO zdo = TrackedEncounterZdos[i];
                if (zdo.GetBool(DeathHandledKey, false))
                {
                    _tracker.Untrack(zdo);
                    DebugLog("Project Snake Eyes stopped tracking a defeated encounter; no respawn cooldown was applied.");
                }
                else if (!IsCurrentEncounterPrefab(zdo))
                {
                    DestroyMarkedZdo(zdo, "retiring obsolete non-Serpent Project Snake Eyes instance");
                }
                else if (zdo.GetInt(SchemaKey, 0) < VanillaAiSchemaVersion)
                {
                    DestroyMarkedZdo(zdo, "retiring pre-0.3.3 forced-AI encounter instance");
                }
                else if (current != null)
                {
                    DestroyMarkedZdo(zdo, "duplicate active Project Snake Eyes encounter");
                }
                else
                {
                    current = zdo;
                }
            }
            if (current == null)
            {
                return null;
            }
            long expiry = current.GetLong(ExpiryKey, 0L);
            if (expiry > 0L && now >= expiry)
            {
                DestroyMarkedZdo(current, "maximum vanilla-AI encounter duration reached");
                return null;
            }
            return current;
        }
        /// <summary>
        /// Returns true when the scene or prefab cannot be resolved, so an unresolvable instance is
        /// kept rather than destroyed.
        /// </summary>
        private static bool IsCurrentEncounterPrefab(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) { return true; }
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return prefab == null || string.Equals(prefab.name, EncounterPrefabName, StringComparison.Ordinal);
        }
        /// <summary>
        /// Applies the level and defeat-key rules only when the encounter's object is loaded on
        /// this machine.
        /// </summary>
        private static void MaintainEncounterBookkeeping(ZDO activeZdo)
        {
            Character character = FindLoadedCharacter(activeZdo);
            if (character == null) { return; }
            TryInitializeCharacter(character);
        }
        /// <summary>
        /// Every living player with a nonzero ID gets a meter. Players listed in SeaStates but
        /// absent from this pass, including dead players, are removed afterwards. The ship check
        /// comes before the swim check, so a player who counts as both gains the boat rate. Anyone
        /// not in deep Ocean water decays at the quiet rate.
        /// </summary>
        private static void UpdateSeaDisturbance(float elapsed, double now)
        {
            List<Player> players = Player.GetAllPlayers();
            MissingPlayers.Clear();
            foreach (long playerId in SeaStates.Keys)
            {
                MissingPlayers.Add(playerId);
            }
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || player.IsDead()) { continue; }
                long playerId = player.GetPlayerID();
                if (playerId == 0L) { continue; }
                MissingPlayers.Remove(playerId);
                SeaState state = GetSeaState(playerId);
                float delta;
                string activity;
                bool deepWater = IsDeepOpenWater(player.transform.position, out _, out _);
                if (deepWater && IsAboardShip(player))
                {
                    delta = _boatRate.Value;
                    activity = "aboard ship in deep Ocean water";
                }
                else if (deepWater && player.IsSwimming())
                {
                    delta = _swimRate.Value;
                    activity = "swimming/treading in deep Ocean water";
                }
                else
                {
                    delta = -_quietDecayRate.Value;
                    activity = "outside deep Ocean exposure";
                }
                AddDisturbance(state, delta * elapsed);
                state.LastActivity = activity;
                LogDisturbanceMilestone(player, state, now);
            }
            for (int i = 0; i < MissingPlayers.Count; i++)
            {
                SeaStates.Remove(MissingPlayers[i]);
            }
        }
        /// <summary>
        /// Logs when the meter moves into a new quarter of the threshold, at most once per 15 s.
        /// For example, threshold 100 and disturbance 57 give floor(2.28) = 2, so bucket 2. The
        /// clamp caps the bucket at 4, since the meter can reach twice the threshold.
        /// </summary>
        private static void LogDisturbanceMilestone(Player player, SeaState state, double now)
        {
            if (!_debugLogging.Value) { return; }
            float threshold = Mathf.Max(1f, _disturbanceThreshold.Value);
            int bucket = Mathf.FloorToInt((state.Disturbance / threshold) * 4f);
            bucket = Mathf.Clamp(bucket, 0, 4);
            if (bucket == state.LastLoggedBucket || now < state.NextLogTime) { return; }
            state.LastLoggedBucket = bucket;
            state.NextLogTime = now + 15d;
            DebugLog("Sea Disturbance " + player.GetPlayerName() + "=" + state.Disturbance.ToString("0.0") + "/" + threshold.ToString("0.0") + " (" + state.LastActivity + ").");
        }
        /// <summary>
        /// The starting bar equals the threshold, so only players at or above it qualify. The
        /// comparison skips only strictly lower values, so a later player with an equal meter
        /// replaces an earlier one. The highest meter wins.
        /// </summary>
        private static Player SelectEncounterCandidate()
        {
            List<Player> players = Player.GetAllPlayers();
            Player best = null;
            float bestDisturbance = _disturbanceThreshold.Value;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                SeaState state;
                if (player == null || player.IsDead() || !IsEncounterMaritime(player) || !SeaStates.TryGetValue(player.GetPlayerID(), out state) || state.Disturbance < bestDisturbance)
                {
                    continue;
                }
                best = player;
                bestDisturbance = state.Disturbance;
            }
            return best;
        }
        /// <summary>
        /// Min and max are reordered, so a misconfigured pair with min above max still gives a
        /// valid range. Every failure path sets the retry delay. Once a spawn is complete, the ZDO
        /// is marked and tracked, and its level is forced to 3 whether or not this machine owns it.
        /// The target's meter returns to zero, the retry delay is cleared and the 15-minute
        /// cooldown starts.
        /// </summary>
        private static void TryStartEncounter(Player target, double now)
        {
            Vector3 position;
            float depth;
            Heightmap.Biome biome;
            if (!TryFindWaterPosition(target.transform.position, Mathf.Min(_spawnDistanceMin.Value, _spawnDistanceMax.Value), Mathf.Max(_spawnDistanceMin.Value, _spawnDistanceMax.Value), _spawnCandidateAttempts.Value, out position, out depth, out biome))
            {
                _nextSpawnAttemptTime = now + _spawnRetrySeconds.Value;
                _logger.LogWarning("Project Snake Eyes water candidate not found: no unblocked Ocean water at least " + GetRequiredOpenWaterDepth().ToString("0.0", CultureInfo.InvariantCulture) + "m deep within " + _spawnDistanceMin.Value.ToString("0.0", CultureInfo.InvariantCulture) + "-" + _spawnDistanceMax.Value.ToString("0.0", CultureInfo.InvariantCulture) + "m after " + _spawnCandidateAttempts.Value + " bounded samples; retry delayed " + _spawnRetrySeconds.Value.ToString("0", CultureInfo.InvariantCulture) + "s.");
                return;
            }
            float horizontalDistance = HorizontalDistance(target.transform.position, position);
            DebugLog("Project Snake Eyes water candidate found: horizontalDistance=" + horizontalDistance.ToString("0.0", CultureInfo.InvariantCulture) + "m, depth=" + depth.ToString("0.0", CultureInfo.InvariantCulture) + "m, biome=" + biome + ", point=" + position + ".");
            GameObject prefab = ZNetScene.instance.GetPrefab(EncounterPrefabName);
            if (prefab == null)
            {
                _nextSpawnAttemptTime = now + _spawnRetrySeconds.Value;
                _logger.LogError("Project Snake Eyes cannot start: current ZNetScene has no prefab named 'Serpent'.");
                return;
            }
            GameObject serpent = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            Character character = serpent.GetComponent<Character>();
            MonsterAI monsterAI = serpent.GetComponent<MonsterAI>();
            ZNetView view = serpent.GetComponent<ZNetView>();
            if (character == null || monsterAI == null || view == null || !view.IsValid() || view.GetZDO() == null)
            {
                UnityEngine.Object.Destroy(serpent);
                _nextSpawnAttemptTime = now + _spawnRetrySeconds.Value;
                _logger.LogError("Project Snake Eyes aborted cleanly: instantiated Serpent lacked Character, MonsterAI, or a valid ZNetView/ZDO.");
                return;
            }
            ZDO zdo = view.GetZDO();
            // The marker is set before Track and before TryInitializeCharacter, because
            // IsWhiteWhale reads it.
            zdo.Set(MarkerKey, true);
            zdo.Set(ExpiryKey, (long)Math.Ceiling(now + _encounterDurationSeconds.Value));
            zdo.Set(SchemaKey, VanillaAiSchemaVersion, false);
            zdo.Set(DeathHandledKey, false);
            _tracker.Track(zdo);
            TryInitializeCharacter(character);
            character.SetLevel(TwoStarCharacterLevel);
            SeaState state = GetSeaState(target.GetPlayerID());
            state.Disturbance = 0f;
            state.LastLoggedBucket = 0;
            state.NextLogTime = 0d;
            state.LastActivity = "encounter spawned; disturbance reset";
            _nextSpawnAttemptTime = 0d;
            BeginSpawnCooldown(now);
            _logger.LogWarning("PROJECT SNAKE EYES: spawned regularly named Serpent for " + target.GetPlayerName() + " at " + position + "; Character level=" + character.GetLevel() + ", vanillaAIUntouched=true, huntPlayer=" + monsterAI.HuntPlayer() + ", alerted=" + monsterAI.IsAlerted() + ", avoidLand=" + monsterAI.m_avoidLand + ", attackPlayerObjects=" + monsterAI.m_attackPlayerObjects + ", distanceFromPlayer=" + Vector3.Distance(target.transform.position, position).ToString("0.0", CultureInfo.InvariantCulture) + "m, horizontalDistance=" + horizontalDistance.ToString("0.0", CultureInfo.InvariantCulture) + "m, depth=" + depth.ToString("0.0", CultureInfo.InvariantCulture) + "m, biome=" + biome + ", cooldown=15m.");
        }

        /// <summary>
        /// Tries random points in a ring around the player, up to the given number of attempts, and
        /// takes the first that passes. A point must have ground height, be Ocean at the required
        /// depth, sit below water level and not be blocked. Each candidate is placed 0.5 above the
        /// ground, so it rests on the seabed, under the surface. If every attempt fails, the
        /// outputs are zeroed and the result is false.
        /// </summary>
        private static bool TryFindWaterPosition(Vector3 center, float minDistance, float maxDistance, int attempts, out Vector3 point, out float depth, out Heightmap.Biome biome)
        {
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < attempts; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float distance = UnityEngine.Random.Range(minDistance, maxDistance);
                Vector3 candidate = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                float groundHeight;
                if (!ZoneSystem.instance.GetGroundHeight(candidate, out groundHeight)) { continue; }
                candidate.y = groundHeight + 0.5f;
                float candidateDepth;
                Heightmap.Biome candidateBiome;
                if (!IsDeepOpenWater(candidate, out candidateDepth, out candidateBiome)) { continue; }
                if (candidate.y >= waterLevel || ZoneSystem.instance.IsBlocked(candidate)) { continue; }
                point = candidate;
                depth = candidateDepth;
                biome = candidateBiome;
                return true;
            }
            point = Vector3.zero;
            depth = 0f;
            biome = 0;
            return false;
        }
        /// <summary>
        /// Distance in the x–z plane only, ignoring height. For example, dx = 3 and dz = 4 give 5.
        /// </summary>
        private static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            float dx = first.x - second.x;
            float dz = first.z - second.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Depth depends only on x and z, because it is measured from the ground height at that
        /// spot. When the heightmap reports no biome, the world generator's biome is used instead.
        /// </summary>
        private static bool IsDeepOpenWater(Vector3 position, out float depth, out Heightmap.Biome biome)
        {
            depth = GetWaterDepth(position);
            biome = Heightmap.FindBiome(position);
            if (biome == Heightmap.Biome.None && WorldGenerator.instance != null)
            {
                biome = WorldGenerator.instance.GetBiome(position);
            }
            return biome == Heightmap.Biome.Ocean && depth >= GetRequiredOpenWaterDepth();
        }
        /// <summary>
        /// The result is never below 5 m, whatever the configuration holds.
        /// </summary>
        private static float GetRequiredOpenWaterDepth()
        {
            return Mathf.Max(MinimumOpenWaterDepth, _minimumWaterDepth != null ? _minimumWaterDepth.Value : MinimumOpenWaterDepth);
        }
        /// <summary>
        /// Returns -1 when the ground height cannot be read. That is always below the required
        /// depth, so the spot never counts as deep water.
        /// </summary>
        private static float GetWaterDepth(Vector3 position)
        {
            float groundHeight;
            if (!ZoneSystem.instance.GetGroundHeight(position, out groundHeight))
            {
                return -1f;
            }
            return ZoneSystem.instance.m_waterLevel - groundHeight;
        }
        /// <summary>
        /// Steering a ship and standing on one both count as being aboard.
        /// </summary>
        private static bool IsAboardShip(Player player)
        {
            return player.GetControlledShip() != null
                || player.GetStandingOnShip() != null;
        }
        /// <summary>
        /// Uses the same test as the disturbance gain, being in deep Ocean while swimming or aboard
        /// a ship, so only players who could be gaining disturbance can be chosen.
        /// </summary>
        private static bool IsEncounterMaritime(Player player)
        {
            if (!player.IsSwimming() && !IsAboardShip(player)) { return false; }
            return IsDeepOpenWater(player.transform.position, out _, out _);
        }
        /// <summary>
        /// Creates a zeroed meter on first use, so callers always get an entry.
        /// </summary>
        private static SeaState GetSeaState(long playerId)
        {
            SeaState state;
            if (!SeaStates.TryGetValue(playerId, out state))
            {
                state = new SeaState();
                SeaStates.Add(playerId, state);
            }
            return state;
        }
        /// <summary>
        /// Keeps the meter between 0 and twice the threshold. For example, threshold 100 caps it at
        /// 200, and a -1.25 step from 0.5 stops at 0.
        /// </summary>
        private static void AddDisturbance(SeaState state, float amount)
        {
            float maxDisturbance = Mathf.Max(1f, _disturbanceThreshold.Value) * 2f;
            state.Disturbance = Mathf.Clamp(state.Disturbance + amount, 0f, maxDisturbance);
        }
        /// <summary>
        /// True only for characters whose ZDO carries the marker.
        /// </summary>
        private static bool IsWhiteWhale(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null && view.GetZDO().GetBool(MarkerKey, false);
        }
        /// <summary>
        /// Returns null when the encounter's ZDO has no loaded instance here.
        /// </summary>
        private static Character FindLoadedCharacter(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) { return null; }
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) { return null; }
            return view.GetComponent<Character>();
        }
        /// <summary>
        /// Walks the resolved list backwards, so removals during destruction do not skip entries.
        /// </summary>
        private static void DestroyAllMarkedWhiteWhales(string reason)
        {
            if (_tracker == null) { return; }
            _tracker.ResolveTracked(TrackedEncounterZdos);
            for (int i = TrackedEncounterZdos.Count - 1; i >= 0; i--)
            {
                DestroyMarkedZdo(TrackedEncounterZdos[i], reason);
            }
        }
        /// <summary>
        /// The tracker reports whether a loaded instance was destroyed or only an unloaded ZDO.
        /// This is used only to word the log message.
        /// </summary>
        private static void DestroyMarkedZdo(ZDO zdo, string reason)
        {
            bool destroyedLoaded = _tracker != null && _tracker.Destroy(zdo);
            DebugLog("Destroyed " + (destroyedLoaded ? "loaded Project Snake Eyes instance" : "unloaded Project Snake Eyes ZDO") + ": " + reason + ".");
        }

        private static void DebugLog(string message)
        {
            if (_debugLogging != null && _debugLogging.Value && _logger != null) { _logger.LogInfo(message); }
        }
        /// <summary>
        /// Logs when the reason key changes or at most every 30 s for the same reason, so a blocked
        /// encounter does not log on every tick.
        /// </summary>
        private static void LogAttemptBlocked(string reasonKey, string detail, double now)
        {
            if (!string.Equals(_lastAttemptBlockReason, reasonKey, StringComparison.Ordinal) || now >= _nextAttemptBlockLogTime)
            {
                DebugLog("Project Snake Eyes encounter attempt blocked: " + detail + ".");
                _lastAttemptBlockReason = reasonKey;
                _nextAttemptBlockLogTime = now + 30d;
            }
        }
        /// <summary>
        /// Disturbance meters keyed by player ID, pruned each update to living players who were
        /// seen.
        /// </summary>
        private static readonly Dictionary<long, SeaState> SeaStates = new Dictionary<long, SeaState>();
        /// <summary>
        /// Reused scratch list of player IDs not seen in the current update.
        /// </summary>
        private static readonly List<long> MissingPlayers = new List<long>();
        /// <summary>
        /// Reused buffer that the tracker fills with currently tracked encounter ZDOs.
        /// </summary>
        private static readonly List<ZDO> TrackedEncounterZdos = new List<ZDO>();
        private static string _lastAttemptBlockReason = string.Empty;
        /// <summary>
        /// Per-player meter state. LastLoggedBucket and NextLogTime throttle milestone logs, and
        /// LastActivity holds the text of the last exposure classification.
        /// </summary>
        private sealed class SeaState
        {
            internal float Disturbance;
            internal int LastLoggedBucket;
            internal double NextLogTime;
            internal string LastActivity = "quiet";
        }
    }
}
