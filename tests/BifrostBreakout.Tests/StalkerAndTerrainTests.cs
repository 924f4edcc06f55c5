/*
 * Covers two plug-in features: the Mistlands stalker and terrain impact. The stalker is a watcher
 * staged at the side of the player's view that fades on its own or when looked at, approached or
 * left behind. In terrain impact, a heavy creature's attack dents the ground.
 * MistlandsWithWisplight builds a world that is Mistlands below x = 500 and puts a large demister
 * at the player, and Look turns the player level toward a point. Ground reads terrain height so
 * dents can be measured against the flat height of 40. One more test checks that an Odin carrying
 * a Bifrost template is removed at once.
 */
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    /// <summary>
    /// An empty plug-in with its own GUID; loading this assembly as an extra plug-in lets the main
    /// plug-in find it and stand its terrain feature down.
    /// </summary>
    [BepInPlugin("EvdeZo.TerrainImpact", "Standalone Terrain Impact", "1.0.0")]
    public sealed class StandaloneTerrainImpactPlugin : BaseUnityPlugin { }

    public class StalkerTests
    {
        /// <summary>
        /// Active compares this exactly against object names.
        /// </summary>
        private const string Watcher = "Bifrost_LocalShadowWatcher";

        private static Player MistlandsWithWisplight(TestHost host)
        {
            // Mistlands below x = 500 and Meadows beyond, so moving the player to x = 900 leaves
            // the biome.
            Player player = host.LoadWorld(new Vector3(0f, 40f, 0f), (x, z) => x < 500f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Meadows);
            Object.Instantiate(ZNetScene.instance.GetPrefab("dverger_demister_large"), player.transform.position, Quaternion.identity);
            return player;
        }

        private static void Look(Player player, Vector3 at)
        {
            Vector3 flat = at - player.transform.position;
            // Zeroing y keeps the turn level, so the player faces the point without pitching.
            flat.y = 0f;
            player.transform.rotation = Quaternion.LookRotation(flat);
        }

        [Fact]
        public void ShadowTestCommandStagesOneWatcherAtTheEdgeOfViewThatFadesAfterItsTime()
        {
            using var host = new TestHost();
            Player player = MistlandsWithWisplight(host);
            Console.instance.TryRunCommand("bifrost_shadow_test");
            Assert.Contains(Console.instance.m_chatBuffer, line => line.StartsWith("Stalker staged."));
            GameObject watcher = TestHost.Active(Watcher).Single();
            // Projects a point 1.6 above the watcher's base; x must fall in 0.12–0.4 or 0.6–0.88,
            // off centre but still on screen.
            Vector3 viewport = Camera.main.WorldToViewportPoint(watcher.transform.position + Vector3.up * 1.6f);
            Assert.True(viewport.x is > 0.12f and < 0.4f or > 0.6f and < 0.88f);
            // Includes inactive children, so the watcher has no collider at all.
            Assert.Empty(watcher.GetComponentsInChildren<Collider>(true));

            // Present after 5 seconds and gone after 6.5, which brackets its lifetime.
            EngineLoop.Run(5f);
            Assert.Single(TestHost.Active(Watcher));
            EngineLoop.Run(1.5f);
            Assert.Empty(TestHost.Active(Watcher));
        }

        [Fact]
        public void WatcherFadesWhenLookedAtApproachedOrTheBiomeIsLeft()
        {
            using var host = new TestHost();
            Player player = MistlandsWithWisplight(host);

            Console.instance.TryRunCommand("bifrost_shadow_test");
            // Looking straight at it makes it fade within 2.5 seconds.
            Look(player, TestHost.Active(Watcher).Single().transform.position);
            EngineLoop.Run(2.5f);
            Assert.Empty(TestHost.Active(Watcher));

            Console.instance.TryRunCommand("bifrost_shadow_test");
            // MoveTowards moves the player at most 10 toward the watcher; that approach makes it
            // fade within a second.
            player.transform.position = Vector3.MoveTowards(player.transform.position, TestHost.Active(Watcher).Single().transform.position, 10f);
            EngineLoop.Run(1f);
            Assert.Empty(TestHost.Active(Watcher));

            Console.instance.TryRunCommand("bifrost_shadow_test");
            // x = 900 is Meadows, so leaving the biome removes the watcher.
            player.transform.position = new Vector3(900f, 40f, 0f);
            EngineLoop.Run(1f);
            Assert.Empty(TestHost.Active(Watcher));
        }

        [Fact]
        public void StalkerAppearsOnItsOwnInTheMistlandsButNotWhenDisabled()
        {
            using (var host = new TestHost())
            {
                MistlandsWithWisplight(host);
                bool seen = false;
                // Polls once a second for up to 600 seconds for a watcher that appears without the
                // command.
                for (int i = 0; i < 600 && !seen; i++)
                {
                    EngineLoop.Run(1f);
                    seen = TestHost.Active(Watcher).Count == 1;
                }

                Assert.True(seen);
            }

            using (var host = new TestHost(TestHost.Settings("[Mistlands Stalker]\nEnabled = false\n")))
            {
                MistlandsWithWisplight(host);
                Console.instance.TryRunCommand("bifrost_shadow_test");
                Assert.Contains(Console.instance.m_chatBuffer, line => line.StartsWith("Stalker test requires an enabled feature"));
                // 300 seconds in 0.1-second steps with no watcher shows the disabled setting also
                // stops natural appearances.
                EngineLoop.Run(300f, 0.1f);
                Assert.Empty(TestHost.Active(Watcher));
            }
        }

        [Fact]
        public void TemplatedOdinLeavesAtOnceWhilePlainOdinStays()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            GameObject plain = TestHost.Spawn("odin", new Vector3(5f, 40f, 0f));
            GameObject templated = TestHost.Spawn("odin", new Vector3(-5f, 40f, 0f));
            // Only the Odin with a template id in its ZDO goes; Unity's overloaded == reports a
            // destroyed object as null.
            templated.GetComponent<ZNetView>().GetZDO().Set("spawn_template_id", "Bifrost_Mistlands_Odin");
            EngineLoop.Run(1f);
            Assert.True(templated == null);
            Assert.True(plain != null);
        }
    }

    public class TerrainImpactTests
    {
        /// <summary>
        /// Untouched ground in these worlds reads 40, so any lower value is a dent.
        /// </summary>
        private static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

        private static Humanoid Creature(string prefab)
        {
            var creature = TestHost.Spawn(prefab, new Vector3(0f, 40f, 0f)).GetComponent<Humanoid>();
            EngineLoop.Step();
            return creature;
        }

        [Fact]
        public void TrollGroundSlamDentsOncePerSwingAndWaitsForTheCooldown()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(50f, 40f, 0f));
            Humanoid troll = Creature("Troll");

            // The first swing lowers z = 1.5 by 1.5 to 38.5; the immediate second swing changes
            // nothing while the cooldown runs.
            troll.StartAttack(null, false);
            Assert.Equal(38.5f, Ground(0f, 1.5f), 3);
            troll.StartAttack(null, false);
            Assert.Equal(38.5f, Ground(0f, 1.5f), 3);
            // After 10.5 seconds a third swing deepens the spot to 37, while z = 4.5 stays at 40,
            // so the default dent does not reach that far.
            EngineLoop.Run(10.5f);
            troll.StartAttack(null, false);
            Assert.Equal(37f, Ground(0f, 1.5f), 3);
            Assert.Equal(40f, Ground(0f, 4.5f), 3);
        }

        [Fact]
        public void ConfiguredStrengthWidensAndDeepensTheDentThroughItsSerialization()
        {
            // Strength 20 gives a dent 10 deep that reaches z = 4.5 but leaves z = -2.5 at 40.
            using var host = new TestHost(TestHost.Settings("[Terrain Impact]\nStrength = 20\n"));
            host.LoadWorld(new Vector3(50f, 40f, 0f));
            Humanoid lox = Creature("Lox");
            lox.StartAttack(null, false);
            Assert.Equal(30f, Ground(0f, 1.5f), 3);
            Assert.Equal(30f, Ground(0f, 4.5f), 3);
            Assert.Equal(40f, Ground(0f, -2.5f), 3);
        }

        [Fact]
        public void NoDentInsideAWardOrANoBuildLocation()
        {
            using var host = new TestHost();
            host.LoadWorld(new Vector3(50f, 40f, 0f));
            // A ward 10 from the origin must keep the dent spot at 40.
            GameObject ward = new GameObject("ward", typeof(PrivateArea));
            ward.transform.position = new Vector3(0f, 40f, 10f);
            Humanoid troll = Creature("Troll");
            troll.StartAttack(null, false);
            Assert.Equal(40f, Ground(0f, 1.5f), 3);

            Object.DestroyImmediate(ward);
            // With the ward gone, a Location at the same spot blocks the dent the same way.
            new GameObject("location", typeof(Location)).transform.position = new Vector3(0f, 40f, 10f);
            troll.StartAttack(null, false);
            Assert.Equal(40f, Ground(0f, 1.5f), 3);
        }

        [Fact]
        public void DisabledSettingOrAStandalonePluginLeavesTheGroundAlone()
        {
            using (var host = new TestHost(TestHost.Settings("[Terrain Impact]\nEnabled = false\n")))
            {
                host.LoadWorld(new Vector3(50f, 40f, 0f));
                Creature("Troll").StartAttack(null, false);
                Assert.Equal(40f, Ground(0f, 1.5f), 3);
            }

            // Loading this assembly adds StandaloneTerrainImpactPlugin; the main plug-in logs the
            // detection and makes no dent.
            using (var host = new TestHost(null, typeof(StalkerTests).Assembly.Location))
            {
                host.LoadWorld(new Vector3(50f, 40f, 0f));
                Creature("Troll").StartAttack(null, false);
                Assert.Equal(40f, Ground(0f, 1.5f), 3);
                Assert.Contains("Standalone Terrain Impact detected", host.Log);
            }
        }
    }
}
