/*
 * Runs on the server only. A coroutine occasionally spawns one ordinary Bonemaw in deep water
 * close to the shore near a living player, marks it through its ZDO, and removes marked Bonemaws
 * when they expire, when players stay away or when the feature is disabled. Initialize binds the
 * settings and starts Run, which calls Tick every TickSeconds. Tick first finishes recovery of
 * marked creatures through AquaticZdoTracker, then maintains the tracked ones, and only then
 * considers a spawn. A spawn must pass the check interval, a 15-minute cooldown kept as a world
 * global key, a one-per-radius local cap and a percentage roll. All state is static; Shutdown
 * clears it, and Initialize calls Shutdown first.
 */
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class ShorelineBonemawSystem
    {
        /// <summary>
        /// Used to look up the prefab, to filter the tracker, and to check that marked ZDOs really
        /// are this prefab.
        /// </summary>
        private const string PrefabName = "BonemawSerpent";
        /// <summary>
        /// ZDO key for the bool that marks a Bonemaw as spawned by this system; IsOwnedBonemaw and
        /// the tracker rely on it.
        /// </summary>
        private const int OwnershipMarkerKey = -1387948661;
        /// <summary>
        /// ZDO key holding the despawn time in whole world seconds; 0 means none recorded yet.
        /// </summary>
        private const int ExpiryKey = 296218120;
        /// <summary>
        /// ZDO key holding the world second when no player was last in range; 0 means a player is
        /// near or absence has not started.
        /// </summary>
        private const int AwaySinceKey = -554499585;
        /// <summary>
        /// The global key is stored as this name, a space and the expiry world second, and read
        /// back through GetGlobalKey's value output. Because it lives in world state, the cooldown
        /// outlasts restarts.
        /// </summary>
        private const string SpawnCooldownGlobalKey = "bifrost_bonemaw_next_spawn";
        /// <summary>
        /// Level forced on every owned Bonemaw, both when spawned and again by
        /// TryInitializeCharacter on the owning peer.
        /// </summary>
        private const int UnstarredCharacterLevel = 1;
        private const double SuccessfulSpawnCooldownSeconds = 900d;

        /// <summary>
        /// Scratch buffer that ResolveTracked refills on each call; its contents are only valid
        /// until the next resolve.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> TrackedZdos = new System.Collections.Generic.List<ZDO>();
        private static BepInEx.BaseUnityPlugin _host;
        private static BepInEx.Logging.ManualLogSource _logger;
        private static UnityEngine.Coroutine _coroutine;
        /// <summary>
        /// Compared by reference with ZoneSystem.instance to detect that a different world has been
        /// loaded.
        /// </summary>
        private static ZoneSystem _observedZoneSystem;
        private static AquaticZdoTracker _tracker;
        private static bool _initialized;
        private static double _nextSpawnCheckTime;
        private static double _nextCapLogTime;
        private static double _nextCooldownLogTime;
        private static double _spawnCooldownUntil;
        /// <summary>
        /// Holds the cooldown expiry already reported as started or restored, or its negation once
        /// expiry has been reported, so each message is logged only once per cooldown.
        /// </summary>
        private static long _loggedSpawnCooldownExpiry;

        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        private static BepInEx.Configuration.ConfigEntry<float> _tickSeconds;
        private static BepInEx.Configuration.ConfigEntry<float> _spawnCheckIntervalSeconds;
        private static BepInEx.Configuration.ConfigEntry<float> _spawnChancePercent;
        private static BepInEx.Configuration.ConfigEntry<float> _spawnDistanceMin;
        private static BepInEx.Configuration.ConfigEntry<float> _spawnDistanceMax;
        private static BepInEx.Configuration.ConfigEntry<float> _minimumWaterDepth;
        private static BepInEx.Configuration.ConfigEntry<int> _spawnCandidateAttempts;
        private static BepInEx.Configuration.ConfigEntry<float> _shoreInteractionRadius;
        private static BepInEx.Configuration.ConfigEntry<float> _localCapRadius;
        private static BepInEx.Configuration.ConfigEntry<float> _lifetimeSeconds;
        private static BepInEx.Configuration.ConfigEntry<float> _playerRetentionDistance;
        private static BepInEx.Configuration.ConfigEntry<float> _awayCleanupDelaySeconds;

        /// <summary>
        /// Shutdown runs first so that calling this again stops the earlier coroutine and clears
        /// tracking before the new settings are bound.
        /// </summary>
        internal static void Initialize(BepInEx.BaseUnityPlugin host, BepInEx.Logging.ManualLogSource logger, BepInEx.Configuration.ConfigFile config)
        {
            Shutdown();
            _host = host;
            _logger = logger;
            _tracker = new AquaticZdoTracker(OwnershipMarkerKey, new[] { PrefabName });
            _enabled = config.Bind("Bifrost Shoreline Bonemaws", "Enabled", true, "Spawn conservative, mod-owned vanilla Bonemaws in coastal water without changing their AI or faction.");
            _tickSeconds = config.Bind("Bifrost Shoreline Bonemaws", "TickSeconds", 10f, new BepInEx.Configuration.ConfigDescription("Seconds between lightweight tracking and cleanup checks.", new BepInEx.Configuration.AcceptableValueRange<float>(2f, 60f)));
            _spawnCheckIntervalSeconds = config.Bind("Bifrost Shoreline Bonemaws", "SpawnCheckIntervalSeconds", 60f, new BepInEx.Configuration.ConfigDescription("Seconds between bounded coastal spawn checks.", new BepInEx.Configuration.AcceptableValueRange<float>(15f, 1800f)));
            _spawnChancePercent = config.Bind("Bifrost Shoreline Bonemaws", "SpawnChancePercent", 20f, new BepInEx.Configuration.ConfigDescription("Chance that an eligible coastal check spawns one Bonemaw. At the defaults this averages one opportunity per five minutes.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            _spawnDistanceMin = config.Bind("Bifrost Shoreline Bonemaws", "SpawnDistanceMin", 15f, new BepInEx.Configuration.ConfigDescription("Minimum horizontal spawn distance from the selected active coastal player.", new BepInEx.Configuration.AcceptableValueRange<float>(8f, 100f)));
            _spawnDistanceMax = config.Bind("Bifrost Shoreline Bonemaws", "SpawnDistanceMax", 30f, new BepInEx.Configuration.ConfigDescription("Maximum horizontal spawn distance from the selected active coastal player.", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 150f)));
            _minimumWaterDepth = config.Bind("Bifrost Shoreline Bonemaws", "MinimumWaterDepth", 5f, new BepInEx.Configuration.ConfigDescription("Minimum water depth for a Bonemaw spawn, matching its native world-spawner altitude requirement.", new BepInEx.Configuration.AcceptableValueRange<float>(2f, 30f)));
            _spawnCandidateAttempts = config.Bind("Bifrost Shoreline Bonemaws", "SpawnCandidateAttempts", 32, new BepInEx.Configuration.ConfigDescription("Maximum bounded water samples per eligible coastal player.", new BepInEx.Configuration.AcceptableValueRange<int>(4, 64)));
            _shoreInteractionRadius = config.Bind("Bifrost Shoreline Bonemaws", "ShoreInteractionRadius", 30f, new BepInEx.Configuration.ConfigDescription("Maximum sampled distance from a valid spawn point to land or very shallow water.", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 60f)));
            _localCapRadius = config.Bind("Bifrost Shoreline Bonemaws", "LocalCapRadius", 150f, new BepInEx.Configuration.ConfigDescription("Radius around a coastal player in which only one mod-owned Bonemaw may exist.", new BepInEx.Configuration.AcceptableValueRange<float>(50f, 500f)));
            _lifetimeSeconds = config.Bind("Bifrost Shoreline Bonemaws", "LifetimeSeconds", 600f, new BepInEx.Configuration.ConfigDescription("Maximum lifetime of a mod-owned shoreline Bonemaw.", new BepInEx.Configuration.AcceptableValueRange<float>(60f, 3600f)));
            _playerRetentionDistance = config.Bind("Bifrost Shoreline Bonemaws", "PlayerRetentionDistance", 200f, new BepInEx.Configuration.ConfigDescription("A Bonemaw begins its early-cleanup timer when no living player remains within this distance.", new BepInEx.Configuration.AcceptableValueRange<float>(50f, 1000f)));
            _awayCleanupDelaySeconds = config.Bind("Bifrost Shoreline Bonemaws", "AwayCleanupDelaySeconds", 60f, new BepInEx.Configuration.ConfigDescription("Continuous player-absence time required before early cleanup.", new BepInEx.Configuration.AcceptableValueRange<float>(15f, 600f)));
            _initialized = true;
            _coroutine = _host.StartCoroutine(Run());
        }

        internal static void Shutdown()
        {
            // Clearing the flag also ends Run's loop at its next wake-up if the coroutine could
            // not be stopped here.
            _initialized = false;
            if (_host != null && _coroutine != null) _host.StopCoroutine(_coroutine);
            _coroutine = null;
            _host = null;
            _logger = null;
            _observedZoneSystem = null;
            _nextSpawnCheckTime = 0d;
            _nextCapLogTime = 0d;
            _nextCooldownLogTime = 0d;
            _spawnCooldownUntil = 0d;
            _loggedSpawnCooldownExpiry = 0L;
            if (_tracker != null) _tracker.Reset();
            _tracker = null;
            TrackedZdos.Clear();
        }

        /// <summary>
        /// Only the ZDO owner writes the level, so peers do not fight over it. Unmarked characters
        /// and owned Bonemaws already at level 1 are left alone.
        /// </summary>
        internal static void TryInitializeCharacter(Character character)
        {
            if (character == null || !IsOwnedBonemaw(character)) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && character.GetLevel() != UnstarredCharacterLevel)
                character.SetLevel(UnstarredCharacterLevel);
        }

        /// <summary>
        /// The wait comes before each Tick, so the first tick happens one interval after start. The
        /// interval is read again on each pass, so a changed setting applies from the next wait. An
        /// exception in Tick is logged and the loop keeps running.
        /// </summary>
        private static System.Collections.IEnumerator Run()
        {
            while (_initialized)
            {
                float interval = _tickSeconds != null ? UnityEngine.Mathf.Max(2f, _tickSeconds.Value) : 10f;
                yield return new UnityEngine.WaitForSeconds(interval);
                try { Tick(); }
                catch (System.Exception ex) { _logger.LogError("Bifrost shoreline Bonemaw tick failed cleanly: " + ex); }
            }
        }

        private static void Tick()
        {
            if (!IsServerReady()) return;
            double now=ZNet.instance.GetTimeSeconds();
            // Must run before the tracker is used so that a new world starts with empty tracking
            // and fresh timers.
            ResetForNewWorld();

            int recovered = 0;
            bool persistentScanComplete = false;
            // At most four recovery steps run per tick. Until the persistent scan is complete,
            // maintenance and spawning are skipped, because the local cap counts only tracked ZDOs
            // and would miss marked Bonemaws not yet recovered.
            for (int step = 0; step < 4 && !persistentScanComplete; step++)
            {
                int recoveredThisStep;
                persistentScanComplete = _tracker.RecoverStep(out recoveredThisStep);
                recovered += recoveredThisStep;
            }
            if (recovered > 0) _logger.LogInfo("Bifrost shoreline Bonemaw tracking recovered " + recovered + " marked creature(s) from world ZDO state.");
            if (!persistentScanComplete) return;

            MaintainTrackedBonemaws(now);
            // While disabled, every tick removes all tracked Bonemaws and skips spawning.
            if (!_enabled.Value) { DestroyAllOwned("feature disabled"); return; }
            // Read on every tick, not just at spawn checks, so an expired key is removed and its
            // expiry logged on the tick schedule.
            bool cooldownActive=IsSpawnCooldownActive(now);
            if (now < _nextSpawnCheckTime) return;
            // The next check is scheduled before the outcome is known, so a cooldown block, a
            // failed search or a failed roll still waits a full interval. For example, with a 60 s
            // interval and 10 s ticks, checks fall on the first tick at or after each 60 s mark.
            _nextSpawnCheckTime = now + UnityEngine.Mathf.Max(15f, _spawnCheckIntervalSeconds.Value);
            if (cooldownActive)
            {
                LogCooldownBlock(now);
                return;
            }
            TrySpawnCoastalBonemaw(now);
        }

        private static bool IsServerReady() => ZNet.instance!=null && ZNet.instance.IsServer() && ZoneSystem.instance!=null && ZNetScene.instance!=null && ZDOMan.instance!=null;

        /// <summary>
        /// Global keys are not cleared here, so an earlier cooldown is picked up again by
        /// IsSpawnCooldownActive, which then logs it as restored.
        /// </summary>
        private static void ResetForNewWorld()
        {
            if (ReferenceEquals(_observedZoneSystem,ZoneSystem.instance)) return;
            _observedZoneSystem=ZoneSystem.instance;
            _nextSpawnCheckTime=0d;_nextCapLogTime=0d;_nextCooldownLogTime=0d;_spawnCooldownUntil=0d;_loggedSpawnCooldownExpiry=0L;
            _tracker.Reset();
        }

        private static void BeginSpawnCooldown(double now)
        {
            // The expiry is rounded up to a whole second so it can be stored as an integer key
            // value. For example, now 1234.2 gives 2134.2, stored as 2135.
            long cooldownUntil=(long)System.Math.Ceiling(now+SuccessfulSpawnCooldownSeconds);
            _spawnCooldownUntil=cooldownUntil;
            // Setting the logged value to the new expiry suppresses the later "restored" message,
            // since the start has just been logged.
            _loggedSpawnCooldownExpiry=cooldownUntil;
            ZoneSystem.instance.SetGlobalKey(SpawnCooldownGlobalKey + " " + cooldownUntil.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _logger.LogInfo("Bifrost shoreline Bonemaw successful-spawn cooldown started for 15 minutes; next eligibility at world time " + cooldownUntil + ".");
        }

        /// <summary>
        /// A missing key means no cooldown. An unparsable value is removed and treated as no
        /// cooldown. An expired value is removed and logged once. A live value is logged once as
        /// restored and returns true. For example, a stored 2135 at now 2015 reports 2.0 minutes
        /// remaining.
        /// </summary>
        private static bool IsSpawnCooldownActive(double now)
        {
            if (ZoneSystem.instance==null || !ZoneSystem.instance.GetGlobalKey(SpawnCooldownGlobalKey, out string value))
            {
                _spawnCooldownUntil=0d;
                return false;
            }
            long cooldownUntil;
            if (!long.TryParse(value,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out cooldownUntil))
            {
                ZoneSystem.instance.RemoveGlobalKey(SpawnCooldownGlobalKey);
                _spawnCooldownUntil=0d;
                _logger.LogWarning("Bifrost shoreline Bonemaw removed an invalid successful-spawn cooldown value.");
                return false;
            }
            _spawnCooldownUntil=cooldownUntil;
            if (now>=cooldownUntil)
            {
                ZoneSystem.instance.RemoveGlobalKey(SpawnCooldownGlobalKey);
                // The negated expiry records that this particular expiry has been logged, keeping
                // it distinct from the positive value used for "restored".
                if (_loggedSpawnCooldownExpiry!=-cooldownUntil)
                {
                    _loggedSpawnCooldownExpiry=-cooldownUntil;
                    _logger.LogInfo("Bifrost shoreline Bonemaw successful-spawn cooldown expired.");
                }
                _spawnCooldownUntil=0d;
                return false;
            }
            if (_loggedSpawnCooldownExpiry!=cooldownUntil)
            {
                _loggedSpawnCooldownExpiry=cooldownUntil;
                _logger.LogInfo("Bifrost shoreline Bonemaw successful-spawn cooldown restored; about "+((cooldownUntil-now)/60d).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" minutes remain.");
            }
            return true;
        }

        private static void MaintainTrackedBonemaws(double now)
        {
            // Each tracked ZDO is checked in turn: wrong prefab, lifetime expiry, then player
            // proximity and the absence timer.
            _tracker.ResolveTracked(TrackedZdos);
            for (int index = TrackedZdos.Count - 1; index >= 0; index--)
            {
                ZDO zdo = TrackedZdos[index];
                // IsPrefab counts an unresolvable prefab as a match, so only a known different
                // prefab is removed here.
                if (!IsPrefab(zdo,PrefabName)) { DestroyOwned(zdo,"marker was attached to a non-Bonemaw prefab"); continue; }
                long expiry=zdo.GetLong(ExpiryKey,0L);
                // A marked ZDO with no expiry, for example one recovered without the key, gets a
                // full lifetime counted from now, never less than 60 s.
                if (expiry<=0L) { expiry=(long)System.Math.Ceiling(now+UnityEngine.Mathf.Max(60f,_lifetimeSeconds.Value)); zdo.Set(ExpiryKey,expiry); }
                if (now>=expiry) { DestroyOwned(zdo,"10-minute lifetime expired"); continue; }
                // Any living player in range resets the absence timer, so absence must be
                // continuous before cleanup.
                if (HasLivingPlayerWithin(zdo.GetPosition(),_playerRetentionDistance.Value)) { if(zdo.GetLong(AwaySinceKey,0L)!=0L) zdo.Set(AwaySinceKey,0L); continue; }
                long awaySince=zdo.GetLong(AwaySinceKey,0L);
                // The first tick without a player only records the time. Cleanup can happen at the
                // earliest on a later tick.
                if (awaySince<=0L) { zdo.Set(AwaySinceKey,(long)System.Math.Floor(now)); continue; }
                // The delay is measured from the stored second. For example, with the default 60
                // s, absence recorded at 1000 leads to removal on the first tick at or after 1060.
                // The delay is never less than 15 s.
                if (now-awaySince>=UnityEngine.Mathf.Max(15f,_awayCleanupDelaySeconds.Value))
                    DestroyOwned(zdo,"no living player remained within "+_playerRetentionDistance.Value.ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"m for "+_awayCleanupDelaySeconds.Value.ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"s");
            }
        }

        /// <summary>
        /// Players are tried in a rotating order from a random start, so no single player is always
        /// considered first. Dead players, capped areas and failed water searches pass the chance
        /// to the next player. The first player with a valid point gets the only roll, so a check
        /// spawns at most one Bonemaw.
        /// </summary>
        private static void TrySpawnCoastalBonemaw(double now)
        {
            System.Collections.Generic.List<Player> players=Player.GetAllPlayers();
            if (players==null || players.Count==0) return;
            int offset=UnityEngine.Random.Range(0,players.Count);
            for (int step=0; step<players.Count; step++)
            {
                Player player=players[(offset+step)%players.Count];
                if (player==null || player.IsDead()) continue;
                // Skip a crowded area quickly before the internal water scan. A second lookup after
                // the scan intentionally prevents two simultaneously eligible players from bypassing the cap.
                if (CountOwnedWithin(player.transform.position,_localCapRadius.Value)>=1) { LogCapBlock(player,now); continue; }
                Vector3 point;
                float depth;
                if (!TryFindCoastalWaterPosition(player.transform.position,out point,out depth)) continue;
                if (CountOwnedWithin(point,_localCapRadius.Value)>=1) { LogCapBlock(player,now); continue; }
                // Per-player eligibility avoids one remote player blocking another far-away player.
                // Roll once per eligible opportunity so each spawn check keeps the configured average.
                float chance=UnityEngine.Mathf.Clamp(_spawnChancePercent.Value,0f,100f);
                // A chance of 0 never spawns and 100 skips the roll. With the default 20, a roll
                // below 20 out of [0, 100] spawns. A failed roll ends the check without trying
                // other players.
                if (chance<=0f || (chance<100f && UnityEngine.Random.Range(0f,100f)>=chance)) return;
                SpawnBonemaw(player,point,depth,now);
                return;
            }
        }

        /// <summary>
        /// Refreshes the tracked list before counting. Distance is measured in 3D, including
        /// height, and the radius is at least 1; for example, 150 becomes a squared limit of 22500.
        /// </summary>
        private static int CountOwnedWithin(Vector3 center,float radius)
        {
            _tracker.ResolveTracked(TrackedZdos);
            float radiusSqr=UnityEngine.Mathf.Max(1f,radius)*UnityEngine.Mathf.Max(1f,radius);
            int owned=0;
            for (int index=0;index<TrackedZdos.Count;index++)
                if ((TrackedZdos[index].GetPosition()-center).sqrMagnitude<=radiusSqr) owned++;
            return owned;
        }

        /// <summary>
        /// Samples up to SpawnCandidateAttempts random points on a horizontal ring between the
        /// minimum and maximum distances, swapping them if they were set the wrong way round.
        /// Points in the DeepNorth biome or without a ground height are skipped. A point is
        /// accepted when the water is deep enough, the spot is not blocked and land is near. For
        /// example, with water level 30 and ground at 22 the depth is 8 and the point sits at y
        /// 22.5, which passes the default minimum of 5.
        /// </summary>
        private static bool TryFindCoastalWaterPosition(Vector3 center,out Vector3 point,out float depth)
        {
            float min=UnityEngine.Mathf.Min(_spawnDistanceMin.Value,_spawnDistanceMax.Value);
            float max=UnityEngine.Mathf.Max(_spawnDistanceMin.Value,_spawnDistanceMax.Value);
            float waterLevel=ZoneSystem.instance.m_waterLevel;
            // The clamp repeats the config range, so this stays bounded even if the stored value
            // falls outside it.
            int attempts=UnityEngine.Mathf.Clamp(_spawnCandidateAttempts.Value,4,64);
            for (int i=0;i<attempts;i++)
            {
                float angle=UnityEngine.Random.Range(0f,360f)*UnityEngine.Mathf.Deg2Rad;
                float dist=UnityEngine.Random.Range(min,max);
                Vector3 candidate=center+new Vector3(UnityEngine.Mathf.Sin(angle),0f,UnityEngine.Mathf.Cos(angle))*dist;
                if (WorldGenerator.instance!=null && WorldGenerator.instance.GetBiome(candidate)==Heightmap.Biome.DeepNorth) continue;
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(candidate,out ground)) continue;
                float d=waterLevel-ground;
                candidate.y=ground+0.5f;
                if (d<_minimumWaterDepth.Value || candidate.y>=waterLevel || ZoneSystem.instance.IsBlocked(candidate) || !IsNearLand(candidate,_shoreInteractionRadius.Value)) continue;
                point=candidate; depth=d; return true;
            }
            // On failure the out values are set to zero and must not be used.
            point=Vector3.zero; depth=0f; return false;
        }


        /// <summary>
        /// Checks 12 points, 30 degrees apart, on each of two rings at half and full radius; with
        /// the default 30 the rings are at 15 and 30. A point counts as land when its ground is at
        /// most 0.5 below the water level. Returns at the first such point, so it makes at most 24
        /// ground lookups.
        /// </summary>
        private static bool IsNearLand(Vector3 center,float radius)
        {
            float waterLevel=ZoneSystem.instance.m_waterLevel;
            for (int ring=1;ring<=2;ring++)
            {
                float ringRadius=radius*(ring/2f);
                for (int sample=0;sample<12;sample++)
                {
                    float angle=UnityEngine.Mathf.PI*2f*sample/12f;
                    Vector3 point=center+new Vector3(UnityEngine.Mathf.Sin(angle),0f,UnityEngine.Mathf.Cos(angle))*ringRadius;
                    float ground;
                    if (ZoneSystem.instance.GetGroundHeight(point,out ground) && waterLevel-ground<=0.5f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The prefab is instantiated on the server. If the result lacks Character, MonsterAI or a
        /// valid ZNetView with a ZDO, it is destroyed before anything is marked or tracked. On
        /// success the marker, expiry, cleared absence and level 1 are set, the ZDO is tracked and
        /// the cooldown begins.
        /// </summary>
        private static void SpawnBonemaw(Player player,Vector3 spawnPoint,float depth,double now)
        {
            GameObject prefab=ZNetScene.instance.GetPrefab(PrefabName);
            if (prefab==null) { _logger.LogError("Bifrost shoreline ecology cannot spawn: current ZNetScene has no prefab named '"+PrefabName+"'."); return; }
            GameObject instance=UnityEngine.Object.Instantiate(prefab,spawnPoint,Quaternion.identity);
            Character character=instance.GetComponent<Character>();
            MonsterAI ai=instance.GetComponent<MonsterAI>();
            ZNetView view=instance.GetComponent<ZNetView>();
            if (character==null || ai==null || view==null || !view.IsValid() || view.GetZDO()==null)
            {
                UnityEngine.Object.Destroy(instance);
                _logger.LogError("Bifrost shoreline Bonemaw aborted cleanly: instantiated prefab lacked Character, MonsterAI, or a valid ZNetView/ZDO.");
                return;
            }
            ZDO zdo=view.GetZDO();
            zdo.Set(OwnershipMarkerKey,true);
            zdo.Set(ExpiryKey,(long)System.Math.Ceiling(now+UnityEngine.Mathf.Max(60f,_lifetimeSeconds.Value)));
            zdo.Set(AwaySinceKey,0L);
            character.SetLevel(UnstarredCharacterLevel);
            _tracker.Track(zdo);
            BeginSpawnCooldown(now);
            _logger.LogInfo("BIFROST BONEMAW: spawned ordinary BonemawSerpent for coastal player "+player.GetPlayerName()+"; level="+character.GetLevel()+", faction="+character.GetFaction()+", huntPlayer="+ai.HuntPlayer()+", vanillaAIUntouched=true, horizontalDistance="+HorizontalDistance(player.transform.position,spawnPoint).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+"m, depth="+depth.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+"m, lifetime="+_lifetimeSeconds.Value.ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"s, cooldown=15m.");
        }

        /// <summary>
        /// Logs at most once every 60 s of world time, while every tick at a spawn check can be
        /// blocked.
        /// </summary>
        private static void LogCooldownBlock(double now)
        {
            if (now<_nextCooldownLogTime) return;
            _nextCooldownLogTime=now+60d;
            _logger.LogInfo("Bifrost shoreline Bonemaw spawn blocked by successful-spawn cooldown (about "+System.Math.Max(0d,_spawnCooldownUntil-now).ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"s remaining).");
        }

        /// <summary>
        /// Shares one 60 s limit across all players, so blocks for several players in one check
        /// produce a single message.
        /// </summary>
        private static void LogCapBlock(Player player,double now)
        {
            if (now<_nextCapLogTime) return;
            _nextCapLogTime=now+60d;
            _logger.LogInfo("Bifrost shoreline Bonemaw spawn blocked by local mod-owned cap near "+player.GetPlayerName()+" (1 within "+_localCapRadius.Value.ToString("0",System.Globalization.CultureInfo.InvariantCulture)+"m).");
        }

        /// <summary>
        /// Counts only living players, measures distance in 3D and uses a radius of at least 1.
        /// </summary>
        private static bool HasLivingPlayerWithin(Vector3 center,float radius)
        {
            float radiusSqr=UnityEngine.Mathf.Max(1f,radius)*UnityEngine.Mathf.Max(1f,radius);
            System.Collections.Generic.List<Player> players=Player.GetAllPlayers();
            for (int i=0;i<players.Count;i++)
                if (players[i]!=null && !players[i].IsDead() && (players[i].transform.position-center).sqrMagnitude<=radiusSqr) return true;
            return false;
        }

        /// <summary>
        /// Reads only the ownership marker, not the prefab; MaintainTrackedBonemaws checks the
        /// prefab separately.
        /// </summary>
        private static bool IsOwnedBonemaw(Character character)
        {
            ZNetView view=character.GetComponent<ZNetView>();
            return view!=null && view.IsValid() && view.GetZDO()!=null && view.GetZDO().GetBool(OwnershipMarkerKey,false);
        }

        /// <summary>
        /// Returns true when the scene is missing or the ZDO's prefab hash is unknown, so
        /// unresolved prefabs are not removed as mismatches.
        /// </summary>
        private static bool IsPrefab(ZDO zdo,string prefabName)
        {
            GameObject expected=ZNetScene.instance!=null?ZNetScene.instance.GetPrefab(zdo.GetPrefab()):null;
            return expected==null || string.Equals(expected.name,prefabName,System.StringComparison.Ordinal);
        }

        private static float HorizontalDistance(Vector3 first,Vector3 second)
        {
            float dx=first.x-second.x;
            float dz=first.z-second.z;
            return UnityEngine.Mathf.Sqrt(dx*dx+dz*dz);
        }

        /// <summary>
        /// Resolves the tracked list once, then hands every entry to DestroyOwned.
        /// </summary>
        private static void DestroyAllOwned(string reason)
        {
            _tracker.ResolveTracked(TrackedZdos);
            for (int index=TrackedZdos.Count-1;index>=0;index--) DestroyOwned(TrackedZdos[index],reason);
        }

        private static void DestroyOwned(ZDO zdo,string reason)
        {
            // The tracker's result is used only to word the log line as loaded or unloaded.
            bool materialized=_tracker.Destroy(zdo);
            _logger.LogInfo("Bifrost shoreline Bonemaw cleanup ("+(materialized?"loaded":"unloaded")+"): "+reason+".");
        }
    }
}
