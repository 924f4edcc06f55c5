/*
 * Tests of the Skygrave location. There a Leviathan hangs 55 units above the ground with a support
 * structure, and a marked Abomination stands above it. Its egg sacs, which are MineRock pieces,
 * spawn BlobElite, and breaking all twelve collapses it into copper rocks and elder bark.
 * AtASkygrave regenerates locations after the world has run, moves the player 20 units from the
 * first Skygrave and runs twelve seconds so the site is built. Progress is kept in one global key
 * per collapse stage, named by State from the grave's zone token.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class SkygraveTests
    {
        /// <summary>
        /// The token is the zone's x and y joined by a colon, as in "3:-2".
        /// </summary>
        private static string Token(Vector3 p) => ZoneSystem.GetZone(p).x + ":" + ZoneSystem.GetZone(p).y;

        /// <summary>A Meadows world whose locations are generated again once the systems watch it; the player walks to a Skygrave.</summary>
        private static ZoneSystem.LocationInstance AtASkygrave(TestHost host)
        {
            Player player = host.LoadWorld(new Vector3(5000f, 40f, 5000f));
            EngineLoop.Run(6f);
            ZoneSystem.instance.GenerateLocations();
            ZoneSystem.LocationInstance grave = ZoneSystem.instance.GetLocationList().First(i => i.m_location.m_name == "Bifrost_Skygrave");
            player.transform.position = grave.m_position + new Vector3(20f, 0f, 0f);
            EngineLoop.Run(12f, 0.1f);
            return grave;
        }

        private static void BreakSac(Leviathan leviathan, int index)
        {
            MineRock rock = leviathan.GetComponentInChildren<MineRock>();
            var hit = new HitData { m_hitCollider = rock.transform.GetChild(index).GetComponent<Collider>() };
            hit.m_damage.m_pickaxe = 100f;
            rock.Damage(hit);
        }

        /// <summary>
        /// For the token "3:-2" and the stage "copper_created", this gives
        /// "bifrost_skygrave_3_-2_copper_created".
        /// </summary>
        private static string State(string token, string stage) => "bifrost_skygrave_" + token.Replace(':', '_') + "_" + stage;

        [Fact]
        public void SkygraveOriginGetsOneFrozenSkyLeviathanSupportAndSummitGuardian()
        {
            using var host = new TestHost();
            ZoneSystem.LocationInstance grave = AtASkygrave(host);
            Assert.True(ZoneSystem.instance.GetGlobalKey("bifrost_skygrave_origins", out string origins));
            Assert.Contains(Token(grave.m_position) + "=", origins);

            Leviathan leviathan = TestHost.All<Leviathan>("Leviathan").Single();
            Vector3 sky = leviathan.transform.position;
            // The Leviathan's height must equal ground height plus 55, to one decimal place.
            Assert.Equal(ZoneSystem.instance.GetGroundHeight(grave.m_position) + 55f, sky.y, 1);
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "InfestedTree01(Clone)" && t.localScale == Vector3.one * 3f);
            Assert.Single(TestHost.All<Character>("Abomination"), a => a.GetComponent<ZNetView>().GetZDO().GetBool("Bifrost.SkygraveAbomination") && a.transform.position.y > sky.y);

            // A hit followed by 30 seconds must neither move the Leviathan nor add a second
            // Leviathan or Abomination.
            leviathan.OnHit();
            EngineLoop.Run(30f, 0.1f);
            Assert.Equal(sky, leviathan.transform.position);
            Assert.Single(TestHost.All<Leviathan>("Leviathan"));
            Assert.Single(TestHost.All<Character>("Abomination"), a => a.GetComponent<ZNetView>().GetZDO().GetBool("Bifrost.SkygraveAbomination"));

            // A support of an older layout is rebuilt; an old tree part by it that a nearby client owns goes too.
            ZNetView support = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(v => v.IsValid() && v.GetZDO().GetString("Bifrost.SkyLeviathanPrototypeRole") == "root_ramp");
            ZNetView oldPart = new GameObject("GuckSack", typeof(ZNetView)).GetComponent<ZNetView>();
            oldPart.transform.position = support.transform.position + new Vector3(2f, 8f, 0f);
            oldPart.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            ZDOID oldId = oldPart.GetZDO().m_uid;
            support.GetZDO().Set("Bifrost.SkyLeviathanPrototypeLayout", 0);
            EngineLoop.Run(12f, 0.1f);
            Assert.Null(ZDOMan.instance.GetZDO(oldId));
        }

        [Fact]
        public void EggSacsSpawnOozersAndTwelveBrokenSacsCollapseTheLeviathanIntoCopperAndBark()
        {
            using var host = new TestHost();
            ZoneSystem.LocationInstance grave = AtASkygrave(host);
            string token = Token(grave.m_position);
            Leviathan leviathan = TestHost.All<Leviathan>("Leviathan").Single();
            Assert.Equal("Egg Sac", leviathan.GetComponentInChildren<MineRock>().m_name);
            Assert.NotEqual(Color.white, leviathan.GetComponentInChildren<MineRock>().transform.GetChild(0).GetComponent<Renderer>().materials[0].color);

            // A BlobElite appears within 200 s, and after 600 s more there are still only one to
            // three.
            Assert.True(TestHost.RunUntil(() => TestHost.All<Character>("BlobElite").Length > 0, 200f, 0.1f));
            EngineLoop.Run(600f, 0.1f);
            Assert.InRange(TestHost.All<Character>("BlobElite").Length, 1, 3);

            // This Greydwarf stands by the grave and must be destroyed by the collapse.
            Character bystander = TestHost.Spawn("Greydwarf", grave.m_position + new Vector3(0f, 0.5f, 5f)).GetComponent<Character>();
            for (int i = 0; i < 11; i++)
                BreakSac(leviathan, i);
            // Sac 3 is broken a second time, so twelve breaks that hit only eleven distinct sacs
            // must not start the collapse.
            BreakSac(leviathan, 3);
            EngineLoop.Run(1f);
            Assert.False(ZoneSystem.instance.GetGlobalKey(State(token, "collapse_started")));
            BreakSac(leviathan, 11);
            EngineLoop.Run(60f, 0.1f);

            Assert.True(leviathan == null);
            Assert.True(bystander == null);
            // The collapse leaves five copper rocks and four pieces of elder bark, and each stage
            // key is checked with its stage name as the failure message.
            Assert.Equal(5, TestHost.All<MineRock5>("MineRock_Copper").Length);
            Assert.Equal(4, TestHost.All<ItemDrop>("ElderBark").Length);
            foreach (string stage in new[] { "collapse_started", "copper_created", "support_removed", "bark_created", "collapse_completed" })
                Assert.True(ZoneSystem.instance.GetGlobalKey(State(token, stage)), stage);

            // Thirty more seconds must bring back no Leviathan and add no copper.
            EngineLoop.Run(30f, 0.1f);
            Assert.Empty(TestHost.All<Leviathan>("Leviathan"));
            Assert.Equal(5, TestHost.All<MineRock5>("MineRock_Copper").Length);
        }
    }
}
