// Stand-in for the game's start of a world: what the game does when it loads a world on a listen
// server with a local player. Not a type of the game; the host and the tests call it.
using System;
using UnityEngine;

public static class GameWorld
{
    /// <summary>
    /// Loads a small new world as a listen host (scene, items, zone system with its location setup and
    /// generation) and spawns the local player at <paramref name="playerPosition"/>.
    /// </summary>
    public static Player Load(Vector3 playerPosition, Func<float, float, Heightmap.Biome> biomes = null, Func<float, float, float> heights = null)
    {
        WorldGenerator.instance = new WorldGenerator();
        if (biomes != null)
            WorldGenerator.instance.m_biomeMap = biomes;
        if (heights != null)
            WorldGenerator.instance.m_heightMap = heights;
        var root = new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB));
        root.AddComponent<ZoneSystem>().GenerateLocations();
        var player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.transform.position = playerPosition;
        Player.m_localPlayer = player;
        return player;
    }
}
