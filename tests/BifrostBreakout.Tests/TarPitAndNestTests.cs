/*
 * Tests locations the plug-in adds to the world. The first set is tar pit clones per biome, with
 * their guardian. The second is Mistlands surface seeker nests, with an egg objective, defenders
 * and a landmark. Each test loads a world, reads placed instances from the zone system's location
 * list by name, and moves the player to one so it spawns before checking what it holds. Placed and
 * Nests filter that list. Objective finds the one SeekerEgg whose ZDO carries the nest objective
 * key, and Hit builds a plain damage hit with an optional attacker.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class TarPitTests
    {
        private static ZoneSystem.LocationInstance[] Placed(string prefix) =>
            ZoneSystem.instance.GetLocationList().Where(i => i.m_location.m_name.StartsWith(prefix)).ToArray();

        [Fact]
        public void TarPitClonesAreRegisteredPerBiomeOnceAndCountedByName()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(0f, 40f, 0f));
            ZoneSystem zs = ZoneSystem.instance;
            var clones = zs.m_locations.Where(l => l.m_name.StartsWith("Bifrost_TarPit_")).ToArray();
            // Twelve clones in all; Meadows clones have quantity 16, spacing 600 and the Meadows
            // biome, and Mistlands clones have quantity 18.
            Assert.Equal(12, clones.Length);
            Assert.All(clones.Where(l => l.m_name.StartsWith("Bifrost_TarPit_Meadows_")), l => Assert.Equal((16, 600f, Heightmap.Biome.Meadows), (l.m_quantity, l.m_minDistanceFromSimilar, l.m_biome)));
            Assert.All(clones.Where(l => l.m_name.StartsWith("Bifrost_TarPit_Mistlands_")), l => Assert.Equal((18, Heightmap.Biome.Mistlands), (l.m_quantity, l.m_biome)));
            // Running SetupLocations again must not add clones, so the count stays 12.
            zs.SetupLocations();
            Assert.Equal(12, zs.m_locations.Count(l => l.m_name.StartsWith("Bifrost_TarPit_")));

            ZoneSystem.ZoneLocation first = clones.First(l => l.m_name == "Bifrost_TarPit_Meadows_TarPit1");
            Assert.NotEmpty(Placed("Bifrost_TarPit_Meadows_TarPit2"));
            // CountNrOfLocation must count this clone by its own name, matching the instances
            // placed under that name.
            Assert.Equal(Placed(first.m_name).Length, zs.CountNrOfLocation(first));
        }

        [Fact]
        public void AnomalyPitGetsOneTwoStarGuardianPerZoneAndItsOriginIsRecorded()
        {
            using var host = new TestHost();
            Player player = host.LoadWorld(new Vector3(5000f, 40f, 5000f));
            ZoneSystem.LocationInstance pit = Placed("Bifrost_TarPit_Meadows_").First();
            // The pit's zone is stored in a global key as "x:y" entries joined by ';'.
            Vector2s zone = ZoneSystem.GetZone(pit.m_position);
            Assert.True(ZoneSystem.instance.GetGlobalKey("bifrost_tar_pit_origins", out string origins));
            Assert.Contains(zone.x + ":" + zone.y, origins.Split(';'));

            player.transform.position = pit.m_position;
            // Moving onto the pit spawns it: one level-3 Abomination within 1 of the pit's
            // position.
            EngineLoop.Run(1f);
            Character guardian = TestHost.All<Character>("Abomination").Single();
            Assert.Equal(3, guardian.GetLevel());
            Assert.True(Vector3.Distance(guardian.transform.position, pit.m_position) < 1f);

            // Spawning the same location again at that spot must not add a second guardian.
            ZoneSystem.instance.SpawnLocation(pit.m_location, 1, pit.m_position, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, false);
            EngineLoop.Run(1f);
            Assert.Single(TestHost.All<Character>("Abomination"));
        }

        [Fact]
        public void NoGuardianInClientModeOrForANativePitOutsideThePlains()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(5000f, 40f, 5000f));
            ZoneSystem zs = ZoneSystem.instance;
            ZoneSystem.LocationInstance pit = Placed("Bifrost_TarPit_Meadows_").First();
            // Client mode spawns the clone without a guardian, and a native TarPit1 placed at
            // (4000, 4000) gets none either.
            zs.SpawnLocation(pit.m_location, 1, pit.m_position, Quaternion.identity, ZoneSystem.SpawnMode.Client, null, false);
            zs.SpawnLocation(zs.GetLocation("TarPit1"), 1, new Vector3(4000f, 40f, 4000f), Quaternion.identity, ZoneSystem.SpawnMode.Full, null, false);
            EngineLoop.Run(1f);
            Assert.Empty(TestHost.All<Character>("Abomination"));
        }
    }

    public class SurfaceSeekerNestTests
    {
        private const string Nest = "Bifrost_SurfaceSeekerNest";

        private static ZoneSystem.LocationInstance[] Nests() => ZoneSystem.instance.GetLocationList().Where(i => i.m_location.m_name == Nest).ToArray();

        private static Destructible Objective() =>
            TestHost.All<Destructible>("SeekerEgg").Single(e => e.GetComponent<ZNetView>().GetZDO().GetString("Bifrost.SurfaceSeekerNestObjective") != "");

        /// <summary>A Mistlands world; the player walks to the first nest, which then spawns.</summary>
        private static ZoneSystem.LocationInstance AtANest(TestHost host)
        {
            // Every point is Mistlands; the player is placed 25 off the first nest and one second
            // is run so the nest spawns.
            Player player = host.LoadWorld(new Vector3(5000f, 40f, 5000f), (x, z) => Heightmap.Biome.Mistlands);
            ZoneSystem.LocationInstance nest = Nests().First();
            player.transform.position = nest.m_position + new Vector3(25f, 0f, 0f);
            EngineLoop.Run(1f);
            return nest;
        }

        private static HitData Hit(float damage, Character attacker = null)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void NestIsPlacedApartBuiltWithItsDefendersRefilledUntilTheEggBreaksAndFound()
        {
            using var host = new TestHost();
            ZoneSystem.LocationInstance nest = AtANest(host);
            ZoneSystem.LocationInstance[] nests = Nests();
            Assert.True(nests.Length > 1);
            // Every pair of nests stands at least 700 apart.
            Assert.All(nests, a => Assert.All(nests.Where(b => b.m_position != a.m_position), b => Assert.True(Vector3.Distance(a.m_position, b.m_position) >= 700f)));

            Destructible objective = Objective();
            // At spawn: a 500-health objective, 31 eggs, one level-3 SeekerBrute, four Seekers and
            // excavation rocks within 1 of the centre.
            Assert.Equal(500f, objective.m_health);
            Assert.Equal(31, TestHost.All<Destructible>("SeekerEgg").Length);
            Assert.Equal(3, TestHost.All<Character>("SeekerBrute").Single().GetLevel());
            Assert.Equal(4, TestHost.All<Character>("Seeker").Length);
            Assert.Contains(TestHost.Active("excavation_rocks"), rocks => Vector3.Distance(rocks.transform.position, nest.m_position) < 1f);

            Player.m_localPlayer.transform.position = nest.m_position;
            // After 60 seconds standing on the nest, eggs drop from 31 to 25 and six SeekerBrood
            // appear; the remaining eggs have no rigidbody or a sleeping one.
            EngineLoop.Run(60f, 0.1f);
            Assert.Equal(25, TestHost.All<Destructible>("SeekerEgg").Length);
            Assert.Equal(6, TestHost.All<Character>("SeekerBrood").Length);
            Assert.All(TestHost.All<Destructible>("SeekerEgg"), egg => Assert.True(egg.GetComponent<Rigidbody>() == null || egg.GetComponent<Rigidbody>().IsSleeping()));

            // Killing every Seeker while the egg stands is followed by refills within 25 seconds.
            foreach (Character seeker in TestHost.All<Character>("Seeker"))
                seeker.Damage(Hit(1000f));
            EngineLoop.Run(25f, 0.1f);
            Assert.NotEmpty(TestHost.All<Character>("Seeker"));

            // A hit with no attacker breaks the egg and a demister appears marked with the nest
            // key; after that, killed Seekers are not replaced.
            objective.Damage(Hit(1000f));
            EngineLoop.Run(1f);
            Assert.True(objective == null);
            Assert.Contains(TestHost.All<WearNTear>("dverger_demister_large"), d => d.GetComponent<ZNetView>().GetZDO().GetString("Bifrost.SurfaceSeekerNestDemister") != "");
            foreach (Character seeker in TestHost.All<Character>("Seeker"))
                seeker.Damage(Hit(1000f));
            EngineLoop.Run(60f, 0.1f);
            Assert.Empty(TestHost.All<Character>("Seeker"));

            Console.instance.TryRunCommand("find surfaceseeker");
            // The find command reports every nest counted at the start.
            Assert.Equal("Found " + nests.Length + ".", Console.instance.m_chatBuffer.Last());
        }

        [Fact]
        public void SeekerHitsSpareTheEggAndTheLandmarkTakesNoDamage()
        {
            using var host = new TestHost();
            AtANest(host);
            Destructible objective = Objective();
            // A 1000 hit from the SeekerBrute leaves the egg standing, while the same hit without
            // an attacker breaks it.
            objective.Damage(Hit(1000f, TestHost.All<Character>("SeekerBrute").Single()));
            Assert.True(objective != null);

            objective.Damage(Hit(1000f));
            EngineLoop.Run(1f);
            WearNTear landmark = TestHost.All<WearNTear>("dverger_demister_large").Single();
            // The landmark demister survives a 10000 hit with its health still at m_health.
            landmark.Damage(Hit(10000f));
            EngineLoop.Run(1f);
            Assert.True(landmark != null);
            Assert.Equal(landmark.m_health, landmark.GetHealth());
        }
    }
}
