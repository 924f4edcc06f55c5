/*
 * Runs a server-side coroutine that, once every five minutes of game time, may start a ghost-ship
 * or meteor encounter near a randomly chosen eligible player. Initialize binds the two enable
 * toggles and starts the loop on the host behaviour, and Shutdown stops it. Cooldowns live in
 * world global keys of the form "key value", where the value is an absolute game-time second:
 * CooldownReady reads them and BeginCooldown writes them. DeepOcean and DeepNorth classify a
 * position by biome, and DeepOcean also checks water depth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EvdeZo.BifrostBreakout {
    internal static class AmbientEncounterSystem {
        internal const string GhostCooldownKey = "bifrost_ghost_ship_next_spawn";
        internal const string MeteorCooldownKey = "bifrost_meteor_next_spawn";
        internal const double GhostCooldownSeconds = 60d * 60d;
        internal const double MeteorCooldownSeconds = 30d * 60d;
        private const double AttemptIntervalSeconds = 5d * 60d;
        /// <summary>
        /// Percent chances compared against Random.Range(0, 100), so 20 passes roughly one eligible
        /// attempt in five.
        /// </summary>
        private const float GhostChance = 20f;
        private const float MeteorChance = 25f;
        private static MonoBehaviour _host;
        private static Coroutine _loop;
        private static ConfigEntry<bool> _ghostEnabled;
        private static ConfigEntry<bool> _meteorEnabled;
        internal static ManualLogSource Log;

        internal static void Initialize(MonoBehaviour host, ManualLogSource log, ConfigFile config) {
            _host = host; Log = log;
            _ghostEnabled = config.Bind("Ghost Ships", "Enabled", true, "Rare deep-Ocean Karves with three Wraiths and randomized cargo.");
            _meteorEnabled = config.Bind("Meteor Trolls", "Enabled", true, "Rare wilderness Trollstav impacts after Moder, outside PlayerBase coverage.");
            // The coroutine handle is kept so Shutdown can stop this exact loop.
            _loop = host.StartCoroutine(Run());
        }
        internal static void Shutdown() {
            if (_host != null && _loop != null) _host.StopCoroutine(_loop);
            _loop = null; _host = null;
        }
        internal static bool ServerReady => ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && ZNetScene.instance != null && ObjectDB.instance != null;

        private static IEnumerator Run() {
            ZoneSystem world = null; double nextAttempt = 0d;
            while (true) {
                // Polls every 10 real seconds, so the five-minute schedule is checked against game
                // time with up to 10 seconds of lag.
                yield return new WaitForSeconds(10f);
                if (!ServerReady) continue;
                double now = ZNet.instance.GetTimeSeconds();
                // A new ZoneSystem instance means a different world was loaded. The first attempt
                // is pushed a full interval out, because otherwise nextAttempt starting at 0 would
                // fire at once.
                if (world != ZoneSystem.instance) { world = ZoneSystem.instance; nextAttempt = now + AttemptIntervalSeconds; }
                if (now < nextAttempt) continue;
                // Rescheduling happens before the try block, so an attempt that throws still waits
                // the full interval.
                nextAttempt = now + AttemptIntervalSeconds;
                try {
                    List<Player> ocean = new List<Player>();
                    List<Player> surface = new List<Player>();
                    foreach (Player player in Player.GetAllPlayers()) {
                        if (player == null || player.IsDead() || player.InInterior() || player.IsTeleporting()) continue;
                        float water;
                        // A player can land in both lists. The water level from DeepOcean is not
                        // used here.
                        if (DeepOcean(player.transform.position, out water)) ocean.Add(player);
                        if (!DeepNorth(player.transform.position) && !MeteorEncounter.Protected(player.transform.position, 0.25f)) surface.Add(player);
                    }
                    if (_ghostEnabled.Value && ocean.Count > 0 && CooldownReady(GhostCooldownKey, now) && UnityEngine.Random.Range(0f, 100f) < GhostChance) GhostShipEncounter.TrySpawn(ocean[UnityEngine.Random.Range(0, ocean.Count)]);
                    // Meteors also need the defeated_dragon world key. Each list is sampled
                    // uniformly, so with three ocean players each has a one-in-three pick.
                    if (_meteorEnabled.Value && surface.Count > 0 && world.GetGlobalKey("defeated_dragon") && CooldownReady(MeteorCooldownKey, now) && UnityEngine.Random.Range(0f, 100f) < MeteorChance) MeteorEncounter.TryStart(_host, surface[UnityEngine.Random.Range(0, surface.Count)]);
                } catch (Exception exception) { Log.LogError("Ambient encounter attempt failed safely: " + exception); }
            }
        }
        internal static bool CooldownReady(string key, double now) {
            string raw;
            // An absent key means no cooldown is active.
            if (!ZoneSystem.instance.GetGlobalKey(key, out raw)) return true;
            double until;
            // With a stored value of 5400, now=5000 gives false and now=5400 gives true. A value
            // that does not parse also gives false.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out until) && now >= until;
        }
        internal static void BeginCooldown(string key, double seconds) {
            // Ceiling rounds the end time up to a whole second: now 1234.2 plus 1800 stores 3035,
            // never a moment before the true end.
            long until = (long)Math.Ceiling(ZNet.instance.GetTimeSeconds() + seconds);
            ZoneSystem.instance.SetGlobalKey(key + " " + until.ToString(CultureInfo.InvariantCulture));
        }
        internal static bool DeepOcean(Vector3 point, out float surface) {
            surface = 0f;
            ZoneSystem zones = ZoneSystem.instance;
            // The zone must be loaded before any ground height is queried.
            if (!zones.IsZoneLoaded(point) || WorldGenerator.instance.GetBiome(point) != Heightmap.Biome.Ocean) return false;
            float ground;
            // The nominal sea level must sit at least 5 units above the ground.
            if (!zones.GetGroundHeight(point, out ground) || zones.m_waterLevel - ground < 5f) return false;
            point.y = zones.m_waterLevel;
            // The liquid level is sampled at sea level. A result of -1000 or less means no water
            // was found. Otherwise depth is checked again against this surface instead of the
            // nominal level.
            surface = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
            return surface > -1000f && surface - ground >= 5f;
        }
        internal static bool DeepNorth(Vector3 point) => WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.DeepNorth;
        internal static bool AwayFromPlayers(Vector3 point, float minimumDistance) {
            // Fails if any player, dead or alive, is within the distance. With no players it
            // returns true.
            foreach (Player player in Player.GetAllPlayers()) if (player != null && Vector3.Distance(player.transform.position, point) < minimumDistance) return false;
            return true;
        }
    }
}
