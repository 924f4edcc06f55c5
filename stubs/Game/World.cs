// Stand-in for the game's start of a world: what the game does when it loads a world on a listen
// server with a local player. Not a type of the game; the host and the tests call it.
using System;
using UnityEngine;

public static class GameWorld
{
    /// <summary>
    /// Loads a small new world as a listen host (scene, items, terrain, console, zone system with its
    /// location setup and generation) and spawns the local player at <paramref name="playerPosition"/>
    /// with the main camera at its eyes.
    /// </summary>
    public static Player Load(Vector3 playerPosition, Func<float, float, Heightmap.Biome> biomes = null, Func<float, float, float> heights = null)
    {
        WorldGenerator.instance = new WorldGenerator();
        if (biomes != null)
            WorldGenerator.instance.m_biomeMap = biomes;
        if (heights != null)
            WorldGenerator.instance.m_heightMap = heights;
        ZDOMan.instance = new ZDOMan();
        var root = new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Console));
        var terrain = new GameObject("Terrain", typeof(Heightmap), typeof(MeshCollider)) { layer = LayerMask.NameToLayer("terrain") };
        Heightmap.s_terrain = terrain.GetComponent<Heightmap>();
        Physics.SetGround(terrain.GetComponent<Collider>(), (x, z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)));
        root.AddComponent<ZoneSystem>().GenerateLocations();
        var spawner = new GameObject("_SpawnSystem", typeof(SpawnSystem)).GetComponent<SpawnSystem>();
        var vanilla = new GameObject("_VanillaSpawnList", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
        vanilla.transform.SetParent(spawner.transform, false);
        vanilla.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greydwarfs", m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_biome = Heightmap.Biome.Meadows, m_maxSpawned = 2, m_spawnInterval = 60f, m_spawnChance = 50f });
        spawner.m_spawnLists.Add(vanilla);
        var player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.transform.position = playerPosition;
        Player.m_localPlayer = player;
        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.8f, 0f);
        return player;
    }
}
