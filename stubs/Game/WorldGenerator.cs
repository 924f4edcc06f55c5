// Stand-in for the game's world generator: a plain biome map and ground-height map that the world
// (the example, a test) sets, instead of the game's noise-based terrain.
using System;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Biome at (x, z); Meadows everywhere unless the world sets a map.</summary>
    public Func<float, float, Heightmap.Biome> m_biomeMap = (x, z) => Heightmap.Biome.Meadows;

    /// <summary>Ground height at (x, z); 10 m above the water level unless the world sets a map.</summary>
    public Func<float, float, float> m_heightMap = (x, z) => 40f;

    public float m_worldRadius = 2000f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy) => m_biomeMap(wx, wy);
    public float GetHeight(float wx, float wy) => m_heightMap(wx, wy);
}
