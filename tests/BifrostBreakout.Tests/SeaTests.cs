/*
 * Tests of sea encounters under simulated time. One is a serpent that a player swimming in deep
 * ocean calls up, under the White Whale settings; the other is a Bonemaw for a player on a beach
 * next to deep water. SwimmingAtSea puts the player at height 28 over ocean with a chosen ground
 * height, and OnTheBeach splits land and sea at x = 0. Settings come from INI text, or from
 * Disable, which turns off a section on the running plugin. Tests clear the global cooldown keys
 * to force a new spawn check.
 */
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class SeaTests
    {
        private static Player SwimmingAtSea(TestHost host, float ground = 10f) =>
            host.LoadWorld(new Vector3(0f, 28f, 0f), (x, z) => Heightmap.Biome.Ocean, (x, z) => ground);

        /// <summary>Land west of x = 0, deep coastal water east of it, the player on the beach.</summary>
        private static Player OnTheBeach(TestHost host) =>
            host.LoadWorld(new Vector3(-5f, 40f, 0f), (x, z) => x < 0f ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean, (x, z) => x < 0f ? 40f : 10f);

        private static void Disable(string section)
        {
            var config = Chainloader.PluginInfos[TestHost.Guid].Instance.Config;
            // Bind gives the entry for the section's Enabled key, and setting its Value to false
            // changes the live setting.
            config.Bind(section, "Enabled", true).Value = false;
        }

        [Fact]
        public void SwimmingInDeepOceanCallsOneTwoStarSerpentThatLeavesAndWaitsOutTheCooldown()
        {
            using var host = new TestHost();
            Player player = SwimmingAtSea(host);
            EngineLoop.Run(16f, 0.1f);
            Character serpent = TestHost.All<Character>("Serpent").Single();
            // Level 3 is the two-star serpent named in the test.
            Assert.Equal(3, serpent.GetLevel());
            // The serpent appears 10 to 15 units from the player, measured horizontally.
            Assert.InRange(Vector3.Distance(new Vector3(serpent.transform.position.x, 0f, serpent.transform.position.z), Vector3.zero), 10f, 15f);

            // Traced in time: the serpent appears by 16 s, is still there at 266 s, is gone by 326
            // s, and stays absent through 826 s, and a new one comes by 946 s.
            EngineLoop.Run(250f, 0.1f);
            Assert.Single(TestHost.All<Character>("Serpent"));
            EngineLoop.Run(60f, 0.1f);
            Assert.Empty(TestHost.All<Character>("Serpent"));
            EngineLoop.Run(500f, 0.1f);
            Assert.Empty(TestHost.All<Character>("Serpent"));
            EngineLoop.Run(120f, 0.1f);
            Character second = TestHost.All<Character>("Serpent").Single();

            second.Damage(new HitData { m_damage = { m_damage = 1000f } });
            // Killing this serpent must not set the defeated_serpent key.
            Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_serpent"));
        }

        [Fact]
        public void DisturbanceDecaysOnLand()
        {
            using var host = new TestHost(TestHost.Settings("[White Whale]\nDisturbanceThreshold = 200\nQuietDecayPerSecond = 100\n"));
            Player player = host.LoadWorld(new Vector3(0f, 28f, 0f), (x, z) => x < 500f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows, (x, z) => x < 500f ? 10f : 40f);
            // The player swims for 15.5 s, then spends five seconds ashore at x = 900 where
            // disturbance decays by 100 per second, then swims again. No serpent after ten more
            // seconds shows that the earlier disturbance did not carry over in full.
            EngineLoop.Run(15.5f, 0.1f);
            player.transform.position = new Vector3(900f, 40f, 0f);
            EngineLoop.Run(5f, 0.1f);
            player.transform.position = new Vector3(0f, 28f, 0f);
            EngineLoop.Run(10f, 0.1f);
            Assert.Empty(TestHost.All<Character>("Serpent"));
            EngineLoop.Run(15f, 0.1f);
            Assert.Single(TestHost.All<Character>("Serpent"));
        }

        [Fact]
        public void NoSerpentInShallowWater()
        {
            using var host = new TestHost();
            // Ground at 27 under a player at 28 is shallow water, which calls no serpent.
            SwimmingAtSea(host, ground: 27f);
            EngineLoop.Run(120f, 0.1f);
            Assert.Empty(TestHost.All<Character>("Serpent"));
        }

        [Fact]
        public void CoastalPlayerGetsOneBonemawCappedByDistanceAndRemovedWhenLeftAlone()
        {
            using var host = new TestHost(TestHost.Settings("[Bifrost Shoreline Bonemaws]\nSpawnChancePercent = 100\nSpawnCheckIntervalSeconds = 15\n"));
            Player player = OnTheBeach(host);
            EngineLoop.Run(11f, 0.1f);
            Character bonemaw = TestHost.All<Character>("BonemawSerpent").Single();
            Assert.Equal(1, bonemaw.GetLevel());
            // The Bonemaw spawns on the water side, east of x = 0, and below the water level.
            Assert.True(bonemaw.transform.position.x > 0f && bonemaw.transform.position.y < ZoneSystem.instance.m_waterLevel);

            // Clearing the cooldown forces another check, yet one Bonemaw near the player keeps
            // the count at one.
            ZoneSystem.instance.RemoveGlobalKey("bifrost_bonemaw_next_spawn");
            EngineLoop.Run(20f, 0.1f);
            Assert.Single(TestHost.All<Character>("BonemawSerpent"));

            // Moving the player 1000 units away lets a second Bonemaw spawn there, and within 80 s
            // the one left alone is destroyed, which Unity's == null reports.
            player.transform.position = new Vector3(-5f, 40f, 1000f);
            ZoneSystem.instance.RemoveGlobalKey("bifrost_bonemaw_next_spawn");
            EngineLoop.Run(20f, 0.1f);
            Assert.Equal(2, TestHost.All<Character>("BonemawSerpent").Length);
            EngineLoop.Run(80f, 0.1f);
            Assert.True(bonemaw == null);
            Assert.Single(TestHost.All<Character>("BonemawSerpent"));
        }

        [Fact]
        public void DisabledSettingsRemoveTheMarkedCreatures()
        {
            using var host = new TestHost(TestHost.Settings("[Bifrost Shoreline Bonemaws]\nSpawnChancePercent = 100\n"));
            Player player = OnTheBeach(host);
            EngineLoop.Run(11f, 0.1f);
            // Wading out to x = 30 over ground at 10 puts the player in deep water, so a serpent
            // comes too.
            player.transform.position = new Vector3(30f, 28f, 0f);
            EngineLoop.Run(20f, 0.1f);
            Assert.Single(TestHost.All<Character>("BonemawSerpent"));
            Assert.Single(TestHost.All<Character>("Serpent"));

            // Within 11 s of both sections being turned off, the creatures the plugin spawned are
            // removed.
            Disable("White Whale");
            Disable("Bifrost Shoreline Bonemaws");
            EngineLoop.Run(11f, 0.1f);
            Assert.Empty(TestHost.All<Character>("BonemawSerpent"));
            Assert.Empty(TestHost.All<Character>("Serpent"));
        }
    }
}
