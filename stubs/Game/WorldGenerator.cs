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

    /// <summary>The height range of the terrain within the radius, and the direction of its slope.</summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float low = float.MaxValue, high = float.MinValue;
        Vector3 lowPoint = center, highPoint = center;
        for (int i = 0; i < 10; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 p = center + new Vector3(offset.x, 0f, offset.y);
            float h = GetHeight(p.x, p.z);
            if (h < low) { low = h; lowPoint = p; }
            if (h > high) { high = h; highPoint = p; }
        }

        delta = high - low;
        slopeDirection = (lowPoint - highPoint).normalized;
    }
}
