// Stand-in for the game's terrain: biome flags and the biome lookup that WorldGenerator answers.
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    /// <summary>The one terrain object of the world (its collider stands for the ground in physics queries).</summary>
    internal static Heightmap s_terrain;

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
