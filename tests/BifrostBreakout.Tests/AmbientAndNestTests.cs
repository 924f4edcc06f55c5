/*
 * Xunit tests that start the plugin in a TestHost world and advance simulated time with EngineLoop
 * to check two features: ambient encounters and Black Forest nests ringed by TentaRoot_wild
 * creatures. The ambient encounters are a Karve ghost ship with Wraiths over deep ocean, and a
 * meteor that lands a summoned troll once the dragon key is set. Each test creates its own host in
 * a using statement, so the world is disposed when the test ends. Cooldowns live in ZoneSystem
 * global keys, which the tests read back or preset.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class AmbientEncounterTests
    {
        [Fact]
        public void DeepSeaPlayerMeetsAGhostShipWithThreeWraithsAndCargoThenTheCooldownHolds()
        {
            using var host = new TestHost();
            // The player is at height 31 over a world that is ocean everywhere with ground height
            // 0.
            host.LoadWorld(new Vector3(0f, 31f, 0f), (x, z) => Heightmap.Biome.Ocean, (x, z) => 0f);
            // RunUntil polls for up to four simulated hours (14400 seconds) with 0.5 second steps
            // and reports whether the ship appeared.
            Assert.True(TestHost.RunUntil(() => TestHost.All<Ship>("Karve").Length > 0, 4 * 3600f));
            Ship ship = TestHost.All<Ship>("Karve").Single();
            Assert.Equal(3, TestHost.All<Character>("Wraith").Count(w => Vector3.Distance(w.transform.position, ship.transform.position) < 5f));
            Assert.InRange(ship.GetComponentInChildren<Container>().GetInventory().NrOfItems(), 2, 4);
            Assert.True(ZoneSystem.instance.GetGlobalKey("bifrost_ghost_ship_next_spawn", out string until));
            // The cooldown key holds an absolute time in seconds that double.Parse can read, and
            // it must lie about an hour ahead of now (3500 to 3601 seconds).
            Assert.InRange(double.Parse(until) - ZNet.instance.GetTimeSeconds(), 3500d, 3601d);

            // Another 3300 seconds is shorter than the smallest allowed remaining cooldown of
            // 3500, so no second ship may appear.
            EngineLoop.Run(3300f, 0.5f);
            Assert.Single(TestHost.All<Ship>("Karve"));
        }

        [Fact]
        public void UnparseableCooldownBlocksTheGhostShip()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 31f, 0f), (x, z) => Heightmap.Biome.Ocean, (x, z) => 0f);
            // The key is set with the text "soon" as its value, and four hours with no ship show
            // that an unreadable cooldown blocks spawning rather than being ignored.
            ZoneSystem.instance.SetGlobalKey("bifrost_ghost_ship_next_spawn soon");
            EngineLoop.Run(4 * 3600f, 0.5f);
            Assert.Empty(TestHost.All<Ship>("Karve"));
        }

        [Fact]
        public void AfterTheDragonAMeteorTrollLandsWithItsBlastOutsideABase()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 40f, 0f));
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            bool blast = false;
            // The flag latches true if any Aoe exists at the end of any frame, because the blast
            // may be gone by the time the troll is found.
            EngineLoop.FrameEnded += () => blast |= Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None).Length > 0;
            Assert.True(TestHost.RunUntil(() => TestHost.All<Character>("Troll_Summoned").Length > 0, 4 * 3600f));
            Character troll = TestHost.All<Character>("Troll_Summoned").Single();
            Assert.True(blast);
            Assert.True(troll.GetComponent<ZSyncAnimation>().GetBool("wakeup"));
            // Scaling by (1,0,1) drops the height, so this is the horizontal distance from the
            // player at the origin, which must be 30 to 70.
            Assert.InRange(Vector3.Distance(Vector3.Scale(troll.transform.position, new Vector3(1f, 0f, 1f)), Vector3.zero), 30f, 70f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("bifrost_meteor_next_spawn"));
        }

        [Fact]
        public void NoMeteorInsideABaseOrBeforeTheDragon()
        {
            using (var host = new TestHost())
            {
                // With no defeated_dragon key, four hours pass without a troll.
                host.LoadWorld(new Vector3(0f, 40f, 0f));
                EngineLoop.Run(4 * 3600f, 0.5f);
                Assert.Empty(TestHost.All<Character>("Troll_Summoned"));
            }

            using (var host = new TestHost())
            {
                host.LoadWorld(new Vector3(0f, 40f, 0f));
                ZoneSystem.instance.SetGlobalKey("defeated_dragon");
                // A workbench with an EffectArea at the player's position makes the spot a base,
                // which blocks the meteor even after the dragon.
                new GameObject("workbench", typeof(EffectArea)).transform.position = new Vector3(0f, 40f, 0f);
                EngineLoop.Run(4 * 3600f, 0.5f);
                Assert.Empty(TestHost.All<Character>("Troll_Summoned"));
            }
        }
    }

    public class InfestedNestTests
    {
        /// <summary>
        /// Positions are sorted by x and then z so that two runs can be compared element by
        /// element.
        /// </summary>
        private static Vector3[] Roots() =>
            Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => ZNetView.GetPrefabName(c.gameObject) == "TentaRoot_wild")
                .Select(c => c.transform.position).OrderBy(p => p.x).ThenBy(p => p.z).ToArray();

        /// <summary>
        /// The host is disposed on return, so the returned positions are read before that, and the
        /// nest handed out belongs to a world that is already gone.
        /// </summary>
        private static Vector3[] NestRing(out GameObject nest, Heightmap.Biome biome = Heightmap.Biome.BlackForest)
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 40f, 0f), (x, z) => biome);
            nest = TestHost.Spawn("Spawner_GreydwarfNest", new Vector3(30f, 40f, 0f));
            EngineLoop.Run(6f);
            return Roots();
        }

        [Fact]
        public void BlackForestNestGetsTheSameRingOfRootsOnceInEveryRunAndLosesThemWhenItDies()
        {
            Vector3[] first = NestRing(out _);
            Assert.Equal(6, first.Length);
            // Each root must be 7 to 11 units from the nest, measured on the plane y = 40.
            Assert.All(first, p => Assert.InRange(Vector3.Distance(new Vector3(p.x, 40f, p.z), new Vector3(30f, 40f, 0f)), 7f, 11f));

            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 40f, 0f), (x, z) => Heightmap.Biome.BlackForest);
            GameObject nest = TestHost.Spawn("Spawner_GreydwarfNest", new Vector3(30f, 40f, 0f));
            EngineLoop.Run(6f);
            // A fresh world with the nest at the same spot must produce exactly the same sorted
            // positions as the first run.
            Assert.Equal(first, Roots());
            EngineLoop.Run(30f);
            // Thirty more seconds add no roots and replace none.
            Assert.Equal(6, Roots().Length);

            var hit = new HitData();
            hit.m_damage.m_damage = 1000f;
            // A hit of 1000 damage destroys the nest, and within six seconds all its roots are
            // gone.
            nest.GetComponent<Destructible>().Damage(hit);
            EngineLoop.Run(6f);
            Assert.Empty(Roots());
        }

        [Fact]
        public void ConsoleCommandAugmentsTheNearestNestOnTheHost()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 40f, 0f), (x, z) => Heightmap.Biome.BlackForest);
            TestHost.Spawn("Spawner_GreydwarfNest", new Vector3(30f, 40f, 0f));
            // The command acts at once with no simulated time passing, and a second run only
            // prints a message to the chat buffer.
            Console.instance.TryRunCommand("bifrost_infested_nest_test");
            Assert.Equal(6, Roots().Length);
            Console.instance.TryRunCommand("bifrost_infested_nest_test");
            Assert.Equal("Nest already augmented; no duplicate or replacement roots.", Console.instance.m_chatBuffer.Last());
            Assert.Equal(6, Roots().Length);
        }

        [Fact]
        public void NestOutsideTheBlackForestGetsNothing()
        {
            Assert.Empty(NestRing(out _, Heightmap.Biome.Meadows));
        }
    }
}
