/*
 * Tests of the world locations the plugin adds to ZoneSystem.m_locations. These are three Dvergr
 * outpost variants made for mountains from source locations under the Mountain Strongholds
 * settings, extra villages kept in their own group, and a local mist vortex around a player in the
 * Mistlands. Settings arrive as INI text through TestHost.Settings. Some tests call SetupLocations
 * a second time to check that registering again neither duplicates entries nor fails when a source
 * is missing.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class LocationTests
    {
        private const string OutpostPrefix = "Calmenix_Mountain_DvergrOutpost_";

        private static ZoneSystem.ZoneLocation[] Outposts(ZoneSystem zs) => zs.m_locations.Where(l => l.m_name.StartsWith(OutpostPrefix)).ToArray();

        [Fact]
        public void MountainOutpostsAreRegisteredOnceAndPlacedApartInTheMountain()
        {
            using var host = new TestHost(TestHost.Settings("[Mountain Strongholds]\nQuantityPerVariant = 7\nMinimumSeparation = 400\n"));
            host.LoadWorld(Vector3.zero, (x, z) => Heightmap.Biome.Mountain, (x, z) => 80f);
            ZoneSystem zs = ZoneSystem.instance;

            ZoneSystem.ZoneLocation[] outposts = Outposts(zs);
            // Exactly three variants, numbered 1 to 3 and in that order.
            Assert.Equal(new[] { OutpostPrefix + "1", OutpostPrefix + "2", OutpostPrefix + "3" }, outposts.Select(l => l.m_name));
            // Quantity 7 and separation 400 come straight from the settings text, and every
            // variant is limited to the Mountain biome.
            Assert.All(outposts, l => Assert.Equal((7, 400f, Heightmap.Biome.Mountain), (l.m_quantity, l.m_minDistanceFromSimilar, l.m_biome)));
            // Running setup again must replace the entries rather than add three more.
            zs.SetupLocations();
            Assert.Equal(3, Outposts(zs).Length);

            var placed = zs.GetLocationList().Where(i => i.m_location.m_name.StartsWith(OutpostPrefix)).ToList();
            Assert.NotEmpty(placed);
            foreach (var a in placed)
                foreach (var b in placed.Where(b => !ReferenceEquals(a.m_location, b.m_location) || a.m_position != b.m_position))
                    Assert.True(Vector3.Distance(a.m_position, b.m_position) >= 400f);
        }

        [Fact]
        public void OutpostQuantityAndSeparationAreClamped()
        {
            using var host = new TestHost(TestHost.Settings("[Mountain Strongholds]\nQuantityPerVariant = 0\nMinimumSeparation = 50\n"));
            host.LoadWorld(Vector3.zero);
            // A quantity of 0 is raised to 1 and a separation of 50 is raised to 128.
            Assert.All(Outposts(ZoneSystem.instance), l => Assert.Equal((1, 128f), (l.m_quantity, l.m_minDistanceFromSimilar)));
        }

        [Fact]
        public void DisabledStrongholdsRegisterNothing()
        {
            using var host = new TestHost(TestHost.Settings("[Mountain Strongholds]\nEnabled = false\n"));
            host.LoadWorld(Vector3.zero);
            Assert.Empty(Outposts(ZoneSystem.instance));
        }

        [Fact]
        public void MissingSourceLocationIsSkippedWithAWarning()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            ZoneSystem zs = ZoneSystem.instance;
            // The outposts are removed together with the source prefab of variant 2, so the rerun
            // warns and rebuilds only variants 1 and 3.
            zs.m_locations.RemoveAll(l => l.m_name.StartsWith(OutpostPrefix) || l.m_prefabName == "Mistlands_GuardTower2_new");
            zs.SetupLocations();
            Assert.Contains("[Warning:Bifrost Breakout] Mountain Dvergr outpost source location was not found: Mistlands_GuardTower2_new", host.Log);
            Assert.Equal(new[] { OutpostPrefix + "1", OutpostPrefix + "3" }, Outposts(zs).Select(l => l.m_name));
        }

        [Fact]
        public void SupplementalVillagesArePlacedAndCountedApartFromVanilla()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            ZoneSystem zs = ZoneSystem.instance;
            ZoneSystem.ZoneLocation vanilla = zs.m_locations.Single(l => l.m_name == "WoodVillage1");
            ZoneSystem.ZoneLocation extra = zs.m_locations.Single(l => l.m_name == "Bifrost_Village_WoodVillage1");
            // The vanilla village stays in "Villages", while the extra copy sits in
            // "Bifrost_Villages" with a separation of 600.
            Assert.Equal(("Villages", "Bifrost_Villages", 600f), (vanilla.m_group, extra.m_group, extra.m_minDistanceFromSimilar));

            // Both entries share the WoodVillage1 prefab, so each placed instance is counted
            // against its own entry, and the extra quantity does not use up the vanilla quota.
            var placed = zs.GetLocationList().Where(i => i.m_location.m_prefabName == "WoodVillage1").ToList();
            Assert.Equal(vanilla.m_quantity, placed.Count(i => i.m_location == vanilla));
            Assert.Equal(extra.m_quantity, placed.Count(i => i.m_location == extra));
            Assert.Equal(extra.m_quantity, zs.CountNrOfLocation(extra));
        }

        [Fact]
        public void BreathingMistShowsOneVortexNearThePlayerAndLeavesWithTheBiome()
        {
            using var host = new TestHost();
            // Mistlands west of x = 500 and Meadows beyond it.
            Player player = host.LoadWorld(Vector3.zero, (x, z) => x < 500f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Meadows);
            int most = 0;
            // The count of active vortices is sampled once per simulated second for 30 seconds,
            // and its highest value must be exactly 1.
            for (int second = 0; second < 30; second++)
            {
                EngineLoop.Run(1f);
                most = Mathf.Max(most, TestHost.Active("Bifrost_MistTornadoLocal").Count);
            }

            Assert.Equal(1, most);
            GameObject vortex = TestHost.Active("Bifrost_MistTornadoLocal").Single();
            // This is the horizontal distance from the player at the origin, and it must fall
            // between 22 and 40.
            float distance = new Vector2(vortex.transform.position.x, vortex.transform.position.z).magnitude;
            Assert.InRange(distance, 22f, 40f);
            Assert.Equal(0f, vortex.GetComponentInChildren<Demister>().m_disableForcefieldDelay);
            Assert.Equal(14f, vortex.GetComponentInChildren<Demister>().GetComponent<ParticleSystemForceField>().endRange);

            // Moving the player to x = 900 puts them in Meadows, and within three seconds the
            // vortex must be gone.
            player.transform.position = new Vector3(900f, 40f, 0f);
            EngineLoop.Run(3f);
            Assert.Empty(TestHost.Active("Bifrost_MistTornadoLocal"));
        }
    }
}
