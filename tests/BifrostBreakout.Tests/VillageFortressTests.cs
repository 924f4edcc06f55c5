/*
 * Tests two features the plug-in builds onto existing locations: the Draugr village ritual and the
 * Charred fortress. Each feature has a helper that loads a world and lets the test alter things
 * first. The helper then moves the player close and runs the loop so the location spawns and the
 * plug-in acts. Village tests find the plug-in's objects by ZDO string keys. Fortress tests use
 * integer ZDO keys and detect a sortie by whether defenders have a target. Several checks revisit,
 * wait or reload to prove each piece appears once.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class DraugrVillageTests
    {
        /// <summary>
        /// IsValid drops views without a ZDO before the key is read.
        /// </summary>
        private static ZNetView[] Marked(string key) =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && v.GetZDO().GetString(key) != "").ToArray();

        private static HitData Hit(float damage, Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>A world where <paramref name="first"/> runs before the player walks to a village and waits by it.</summary>
        private static ZoneSystem.LocationInstance AtAVillage(TestHost host, out Player player, System.Action<ZoneSystem.LocationInstance, Player> first = null)
        {
            player = host.LoadWorld(new Vector3(5000f, 40f, 5000f));
            ZoneSystem.LocationInstance village = ZoneSystem.instance.GetLocationList().First(i => i.m_location.m_prefabName == "WoodVillage1");
            // first runs before the approach, so a test can change the location template or visit
            // another spot first.
            first?.Invoke(village, player);
            player.transform.position = village.m_position + new Vector3(20f, 0f, 0f);
            // Twelve seconds in 0.1-second steps let the village spawn and the ritual rise.
            EngineLoop.Run(12f, 0.1f);
            return village;
        }

        [Fact]
        public void VillageRitualRisesOnceHoldsThePlayerAndCompletesWhenWardAndBossFall()
        {
            using var host = new TestHost();
            AtAVillage(host, out Player player);
            foreach (string key in new[] { "Ward", "Demister", "MistAnchor", "Abomination" })
                Assert.Single(Marked("Bifrost.DraugrVillage" + key));
            Assert.Equal(5, Marked("Bifrost.DraugrVillageDecoration").Length);
            // After 30 more seconds there is still one ward and one boss, so the ritual does not
            // rise twice.
            EngineLoop.Run(30f, 0.1f);
            Assert.Single(Marked("Bifrost.DraugrVillageWard"));
            Assert.Single(Marked("Bifrost.DraugrVillageAbomination"));

            GameObject ward = Marked("Bifrost.DraugrVillageWard").Single().gameObject;
            player.transform.position = ward.transform.position;
            EngineLoop.Run(0.5f);
            // The player is moved 37 from the ward; half a second later they are back within 35,
            // so the ritual holds them.
            player.transform.position = ward.transform.position + new Vector3(37f, 0f, 0f);
            EngineLoop.Run(0.5f);
            Assert.InRange(Vector3.Distance(player.transform.position, ward.transform.position), 0f, 35f);

            // Breaking the ward and killing the boss sets a completion global key and removes
            // decorations and the demister.
            ward.GetComponent<WearNTear>().Damage(Hit(1000f, player));
            Marked("Bifrost.DraugrVillageAbomination").Single().GetComponent<Character>().Damage(Hit(100000f, player));
            EngineLoop.Run(6f, 0.1f);
            Assert.Contains(ZoneSystem.instance.GetGlobalKeys(), key => key.StartsWith("bifrost_draugr_village_completed_"));
            Assert.Empty(Marked("Bifrost.DraugrVillageDecoration"));
            Assert.Empty(Marked("Bifrost.DraugrVillageDemister"));
        }

        [Fact]
        public void AVillageWhoseHallStandsInAnotherZoneRisesOnceWhetherThePlayerComesByTheHallOrTheCentre()
        {
            using var host = new TestHost();
            AtAVillage(host, out _, (village, player) =>
            {
                // Fixed rotation and a Room moved 70 along z put the hall away from the centre;
                // the player visits an offset spot first, then the centre, and only one ward and
                // boss result.
                village.m_location.m_randomRotation = false;
                village.m_location.m_prefab.Asset.GetComponentInChildren<Room>().transform.localPosition = new Vector3(0f, 0f, 70f);
                player.transform.position = village.m_position + new Vector3(100f, 0f, 140f);
                EngineLoop.Run(12f, 0.1f);
            });
            Assert.Single(Marked("Bifrost.DraugrVillageWard"));
            Assert.Single(Marked("Bifrost.DraugrVillageAbomination"));
        }

        [Fact]
        public void UndeadCannotHurtTheMarkedWardOrSpawnerWhileOthersCan()
        {
            using var host = new TestHost();
            AtAVillage(host, out Player player);
            Character draugr = TestHost.Spawn("Draugr", player.transform.position).GetComponent<Character>();
            WearNTear ward = Marked("Bifrost.DraugrVillageWard").Single().GetComponent<WearNTear>();
            Destructible spawner = Marked("Bifrost.DraugrVillageProtectedSpawner").Single().GetComponent<Destructible>();

            // Draugr hits leave the ward at 100 and the spawner at full; the same player hits take
            // 10 and 5.
            ward.Damage(Hit(10f, draugr));
            spawner.Damage(Hit(5f, draugr));
            Assert.Equal(100f, ward.GetHealth());
            Assert.Equal(spawner.m_health, spawner.GetHealth());

            ward.Damage(Hit(10f, player));
            spawner.Damage(Hit(5f, player));
            Assert.Equal(90f, ward.GetHealth());
            Assert.Equal(spawner.m_health - 5f, spawner.GetHealth());
        }
    }

    public class FortressTests
    {
        /// <summary>
        /// Integer ZDO keys for the commander, the ward and the two gate states; GateCloseTimeKey
        /// holds a long time value.
        /// </summary>
        private const int CommanderMarkerKey = 694315693, WardMarkerKey = 1888340365, GateOpenMarkerKey = 2050492924, GateCloseTimeKey = -55907439;

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>An Ashlands world; the fortress loads as the player comes near, then <paramref name="prepare"/> runs and the player waits by it.</summary>
        private static Player NearAFortress(TestHost host, System.Action<Vector3> prepare = null)
        {
            Player player = host.LoadWorld(new Vector3(5000f, 40f, 5000f), (x, z) => Heightmap.Biome.AshLands);
            ZoneSystem.LocationInstance fortress = ZoneSystem.instance.GetLocationList().First(i => i.m_location.m_prefabName == "CharredFortress");
            // At 120 away, half a second loads the fortress so prepare can change gates or
            // defenders before the player comes within 40.
            player.transform.position = fortress.m_position + new Vector3(120f, 0f, 0f);
            EngineLoop.Run(0.5f);
            prepare?.Invoke(fortress.m_position);
            player.transform.position = fortress.m_position + new Vector3(40f, 0f, 0f);
            EngineLoop.Run(5.5f, 0.1f);
            return player;
        }

        /// <summary>
        /// A sortie counts as any Charred_Melee having a target.
        /// </summary>
        private static bool Sortie() => TestHost.All<Character>("Charred_Melee").Any(d => d.GetComponent<MonsterAI>().m_targetCreature != null);

        [Fact]
        public void FortressGetsItsWardAndCommanderOnceAndASortieOpensBothGatesForThirtySeconds()
        {
            using var host = new TestHost();
            Player player = NearAFortress(host);
            PrivateArea ward = TestHost.All<PrivateArea>("dverger_guardstone").Single(w => Zdo(w).GetString(WardMarkerKey) != "");
            // The marked ward has radius 65 and the Demon faction; the commander is one level-3
            // Charred_Mage with a marker and a global key.
            Assert.Equal((65f, Character.Faction.Demon), (ward.m_radius, ward.m_ownerFaction));
            Character commander = TestHost.All<Character>("Charred_Mage").Single();
            Assert.Equal(3, commander.GetLevel());
            Assert.NotEqual("", Zdo(commander).GetString(CommanderMarkerKey));
            Assert.Contains(ZoneSystem.instance.GetGlobalKeys(), key => key.StartsWith("bifrost_fortress_commander_assigned_"));

            Door[] gates = TestHost.All<Door>("Ashlands_Fortress_Gate_Door");
            Assert.Equal(2, gates.Length);
            // Both gates report state 1 and every melee defender targets the player.
            Assert.All(gates, g => Assert.Equal(1, g.GetState()));
            Assert.All(TestHost.All<Character>("Charred_Melee"), d => Assert.Equal(player, d.GetComponent<MonsterAI>().m_targetCreature));
            // Open times run 5.5 + 22 = 27.5 seconds; after 10 more (37.5 s), the gate left
            // standing is back at 0, fitting a 30-second opening.
            EngineLoop.Run(22f, 0.1f);
            Assert.All(gates, g => Assert.Equal(1, g.GetState()));
            gates[0].GetComponent<WearNTear>().Destroy();
            EngineLoop.Run(10f, 0.1f);
            Assert.Equal(0, gates[1].GetState());
            Assert.Single(TestHost.All<PrivateArea>("dverger_guardstone"), w => Zdo(w).GetString(WardMarkerKey) != "");

            ZDO wardZdo = Zdo(ward);
            // Rebuilding the ward from its ZDO keeps radius 65 and the Demon faction.
            Object.DestroyImmediate(ward.gameObject);
            PrivateArea reloaded = ZNetScene.instance.CreateObject(wardZdo).GetComponent<PrivateArea>();
            Assert.Equal((65f, Character.Faction.Demon), (reloaded.m_radius, reloaded.m_ownerFaction));
        }

        [Fact]
        public void NoSortieWithAGateOpenTooFewDefendersOrADestroyedGate()
        {
            using (var host = new TestHost())
            {
                NearAFortress(host, center =>
                {
                    ZDO gate = Zdo(TestHost.All<Door>("Ashlands_Fortress_Gate_Door")[0]);
                    // A gate already marked open with a close time far ahead blocks the sortie.
                    gate.Set(GateOpenMarkerKey, true);
                    gate.Set(GateCloseTimeKey, long.MaxValue / 2);
                });
                Assert.False(Sortie());
            }

            using (var host = new TestHost())
            {
                NearAFortress(host, center =>
                {
                    // Removing two melee defenders leaves too few for a sortie.
                    foreach (Character d in TestHost.All<Character>("Charred_Melee").Take(2))
                        Object.DestroyImmediate(d.gameObject);
                });
                Assert.False(Sortie());
            }

            using (var host = new TestHost())
            {
                // A destroyed gate also blocks the sortie.
                NearAFortress(host, center => TestHost.All<WearNTear>("Ashlands_Fortress_Gate_Door")[0].Destroy());
                Assert.False(Sortie());
            }
        }
    }
}
