/*
 * Checks that the plug-in adds one Bifrost list to the world's spawner, and checks what that
 * list's spawns carry. Each test starts a TestHost and loads a world. Several tests then narrow
 * spawning with Only before running the engine loop. Spawner and BifrostList look the spawner up
 * again on every use, so they see lists added after the world loaded. Reload destroys an object
 * and rebuilds it from its ZDO, which shows whether data written at first spawn (template, level,
 * weapons) is read back rather than rolled again.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class SpawnerTests
    {
        /// <summary>
        /// ZDO key the escort test sets to true on a Troll; a Troll carrying it gets no Greydwarf
        /// escort.
        /// </summary>
        private const int ProcessedMarkerKey = -841210880;

        private static SpawnSystem Spawner => Object.FindObjectOfType<SpawnSystem>();
        /// <summary>
        /// Single throws unless exactly one list has an entry named BIFROST BREAKOUT…, so every use
        /// also asserts that the list was registered once.
        /// </summary>
        private static SpawnSystemList BifrostList => Spawner.m_spawnLists.Single(l => l.m_spawners.Any(d => d.m_name.StartsWith("BIFROST BREAKOUT")));

        /// <summary>Leaves only the named Bifrost entry on, certain to spawn at every update.</summary>
        private static SpawnSystem.SpawnData Only(string entryName)
        {
            // Runs 4.5 seconds first so the Bifrost list exists before entries are switched and
            // BifrostList is read.
            EngineLoop.Run(4.5f);
            foreach (SpawnSystemList list in Spawner.m_spawnLists)
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                    data.m_enabled = data.m_name == entryName;
            // Clears every non-player character already spawned, so later lookups by prefab see
            // only what the chosen entry produces.
            foreach (Character c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => !(c is Player)))
                Object.DestroyImmediate(c.gameObject);
            SpawnSystem.SpawnData entry = BifrostList.m_spawners.Single(d => d.m_name == entryName);
            // Chance 100 and interval 1 second make the entry fire at the next spawn update, which
            // is why callers run only 5 seconds.
            entry.m_spawnChance = 100f;
            entry.m_spawnInterval = 1f;
            return entry;
        }

        private static string Template(GameObject go) => go.GetComponent<ZNetView>().GetZDO().GetString("spawn_template_id");

        private static GameObject Reload(GameObject go)
        {
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            Object.DestroyImmediate(go);
            // Rebuilds the object from the same ZDO, so values the plug-in stored are read back;
            // the Step lets the new object finish starting.
            GameObject again = ZNetScene.instance.CreateObject(zdo);
            EngineLoop.Step();
            return again;
        }

        [Fact]
        public void SpawnerGetsOneBifrostListWithEveryDefinitionAndKeepsIt()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            EngineLoop.Run(13f);
            // The game's own list plus the Bifrost one; 94 is the count of Bifrost entries and
            // must track the definitions.
            Assert.Equal(2, Spawner.m_spawnLists.Count);
            Assert.Equal(94, BifrostList.m_spawners.Count);
            // Also counts the components, so a second registration that added another
            // SpawnSystemList fails here.
            Assert.Single(Spawner.GetComponents<SpawnSystemList>());
        }

        [Fact]
        public void BifrostSpawnCarriesItsTemplateAndRollsItsLevelOnce()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            Only("BIFROST BREAKOUT Common - Greydwarf");
            EngineLoop.Run(5f);
            GameObject greydwarf = TestHost.All<Character>("Greydwarf").First().gameObject;
            Assert.Equal("CalmeNix_Common_Greydwarf", Template(greydwarf));
            Assert.InRange(greydwarf.GetComponent<Character>().GetLevel(), 2, 3);

            // Forcing level 1 and reloading proves the level is not rolled again on rebuild.
            greydwarf.GetComponent<Character>().SetLevel(1);
            Assert.Equal(1, Reload(greydwarf).GetComponent<Character>().GetLevel());
        }

        [Fact]
        public void QualifyingLeaderGetsItsEscortOnceAndFollowersKeepTheirWeapons()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            // The warband entry spawns a GoblinBrute leader, which should get one GoblinShaman and
            // four Goblins.
            Only("BIFROST BREAKOUT Apex - Fuling Berserker Warband").m_enabled = true;
            EngineLoop.Run(5f);
            GameObject leader = TestHost.All<Character>("GoblinBrute").Single().gameObject;
            Assert.Single(TestHost.All<Character>("GoblinShaman"));
            GameObject[] goblins = TestHost.All<Character>("Goblin").Select(g => g.gameObject).ToArray();
            // Sorting the weapon names makes the check independent of spawn order; each Goblin
            // holds a different weapon.
            Assert.Equal(new[] { "GoblinClub", "GoblinSpear", "GoblinSword", "GoblinTorch" },
                goblins.Select(g => g.GetComponent<Humanoid>().GetCurrentWeapon().m_dropPrefab.name).OrderBy(n => n));

            // Reloading the leader must not add a second escort, so the count stays at four.
            Reload(leader);
            Assert.Equal(4, TestHost.All<Character>("Goblin").Length);
            // A reloaded Goblin keeps a Goblin weapon and does not fall back to
            // Goblin_default_weapon.
            GameObject reloaded = Reload(goblins[0]);
            Assert.StartsWith("Goblin", reloaded.GetComponent<Humanoid>().GetCurrentWeapon().m_dropPrefab.name);
            Assert.NotEqual("Goblin_default_weapon", reloaded.GetComponent<Humanoid>().GetCurrentWeapon().m_dropPrefab.name);
        }

        [Fact]
        public void MissingPrefabLeavesTheSpawnerAloneAndRetriesLater()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero);
            // Removing BlobTar from the prefab table leaves one definition unresolvable; the
            // spawner keeps only its own list and a retry is logged.
            int hash = "BlobTar".GetStableHashCode();
            GameObject blobTar = ZNetScene.instance.m_namedPrefabs[hash];
            ZNetScene.instance.m_namedPrefabs.Remove(hash);
            EngineLoop.Run(9f);
            Assert.Single(Spawner.m_spawnLists);
            Assert.Contains("is missing prefab BlobTar. Registration will retry.", host.Log);

            // Restoring the prefab and running 4 more seconds lets the retry register the list,
            // giving two.
            ZNetScene.instance.m_namedPrefabs[hash] = blobTar;
            EngineLoop.Run(4f);
            Assert.Equal(2, Spawner.m_spawnLists.Count);
        }

        [Fact]
        public void OceanGrowthIsLiftedToTheWater()
        {
            using var host = new TestHost();
            host.LoadWorld(Vector3.zero, (x, z) => Heightmap.Biome.Ocean, (x, z) => 10f);
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Only("BIFROST BREAKOUT Ocean - Growth");
            EngineLoop.Run(5f);
            // Every point is ocean at height 10; the growth must end at water level plus 0.5, to
            // three decimals.
            Assert.Equal(ZoneSystem.instance.m_waterLevel + 0.5f, TestHost.All<Character>("BlobTar").Single().transform.position.y, 3);
        }

        [Fact]
        public void NoEscortWhenWarbandsAreOffTheLeaderIsMarkedOrTheGroundIsSteep()
        {
            // Case one: with warbands off in config, a fresh Troll gets no Greydwarfs.
            using (var host = new TestHost(TestHost.Settings("[Warbands]\nEnabled = false\n")))
            {
                host.LoadWorld(Vector3.zero);
                TestHost.Spawn("Troll", new Vector3(10f, 40f, 0f));
                EngineLoop.Step();
                Assert.Empty(TestHost.All<Character>("Greydwarf"));
            }

            using (var host = new TestHost())
            {
                host.LoadWorld(Vector3.zero);
                // Case two: a Troll already carrying the marker gets none, while an unmarked Troll
                // at the mirrored spot gets two.
                TestHost.Spawn("Troll", new Vector3(10f, 40f, 0f)).GetComponent<ZNetView>().GetZDO().Set(ProcessedMarkerKey, true);
                EngineLoop.Step();
                Assert.Empty(TestHost.All<Character>("Greydwarf"));
                TestHost.Spawn("Troll", new Vector3(-10f, 40f, 0f));
                EngineLoop.Step();
                Assert.Equal(2, TestHost.All<Character>("Greydwarf").Length);
            }

            using (var host = new TestHost())
            {
                // Case three: ground rises 1.5 per unit of x, so at x = 10 it is 40 + 15 = 55,
                // where the Troll is placed; that slope blocks the escort.
                host.LoadWorld(Vector3.zero, null, (x, z) => 40f + 1.5f * x);
                TestHost.Spawn("Troll", new Vector3(10f, 55f, 0f));
                EngineLoop.Step();
                Assert.Empty(TestHost.All<Character>("Greydwarf"));
            }
        }
    }
}
