// Stand-in for the game's zone system: the location list and its setup, world generation that
// places each enabled location up to its quantity (by biome, altitude, CountNrOfLocation and
// HaveLocationInRange), the placed-location list, zone loading that spawns placed locations through
// SpawnLocation, ground heights and the global keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_centerFirst;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistanceFromSimilar;
        public string m_groupMax = "";
        public float m_maxDistanceFromSimilar;
        public bool m_inForest;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 20f;
        public float m_interiorRadius;
        public bool m_clearArea = true;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_snapToWater;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_foldout;
        public bool m_surroundCheckVegetation;
        public float m_surroundCheckDistance = 20f;
        public int m_surroundCheckLayers = 2;
        public float m_surroundBetterThanAverage;
        public float m_minimumVegetation;
        public float m_maximumVegetation = 1f;

        public int Hash
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_prefabName.GetStableHashCode();
        }

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    [Serializable]
    public class ZoneVegetation
    {
        public GameObject m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_locationProxyPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public float m_waterLevel = 30f;
    public event Action GenerateLocationsCompleted;

    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_locations.Count == 0)
            m_locations.AddRange(GameContent.Locations());
        if (m_locationProxyPrefab == null)
            m_locationProxyPrefab = ZNetScene.instance.GetPrefab("LocationProxy");
        SetupLocations();
    }

    /// <summary>Loads zones around the players: placed-but-unspawned locations in them spawn in full.</summary>
    private void Update()
    {
        foreach (KeyValuePair<Vector2s, LocationInstance> pair in m_locationInstances.ToList())
        {
            LocationInstance location = pair.Value;
            if (location.m_placed || !IsZoneLoaded(location.m_position))
                continue;
            int seed = pair.Key.x * 7919 ^ pair.Key.y * 104729;
            Quaternion rotation = location.m_location.m_randomRotation ? Quaternion.Euler(0f, Mathf.Abs(seed % 360), 0f) : Quaternion.identity;
            location.m_placed = true;
            m_locationInstances[pair.Key] = location;
            SpawnLocation(location.m_location, seed, location.m_position, rotation, SpawnMode.Full, null, false);
        }
    }

    /// <summary>
    /// Spawns a location: each network part of its prefab as an object of its own, and the rest through
    /// a LocationProxy that carries the location's name and seed. Ghost mode collects what it made.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool cheated)
    {
        location.m_prefab.Load();
        GameObject asset = location.m_prefab.Asset;
        if (asset == null)
            return null;
        bool ghost = mode == SpawnMode.Ghost;
        if (ghost)
            ZNetView.StartGhostInit();
        try
        {
            if (mode != SpawnMode.Client)
                foreach (ZNetView part in asset.GetComponentsInChildren<ZNetView>(true))
                {
                    Vector3 local = asset.transform.InverseTransformPoint(part.transform.position);
                    GameObject go = Instantiate(part.gameObject, pos + rot * local, rot * part.transform.rotation);
                    if (ghost)
                        spawnedGhostObjects?.Add(go);
                }

            GameObject proxy = Instantiate(m_locationProxyPrefab, pos, rot);
            proxy.GetComponent<LocationProxy>().SetLocation(location.m_prefabName, seed, true);
            if (ghost)
                spawnedGhostObjects?.Add(proxy);
            return proxy;
        }
        finally
        {
            if (ghost)
                ZNetView.FinishGhostInit();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZoneLocation GetLocation(string name) => GetLocation(name.GetStableHashCode());

    public ZoneLocation GetLocation(int hash) => m_locationsByHash.TryGetValue(hash, out ZoneLocation location) ? location : null;

    /// <summary>A saved world's zone data is loaded (the stand-in keeps it in memory).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locationsByHash.Clear();
        foreach (ZoneLocation location in m_locations)
            if (location.m_enable)
                m_locationsByHash[location.Hash] = location;
    }

    /// <summary>Places every enabled location up to its quantity, then raises GenerateLocationsCompleted.</summary>
    public void GenerateLocations()
    {
        float radius = WorldGenerator.instance.m_worldRadius;
        // Generation runs to the end in this one call.
        foreach (ZoneLocation location in m_locations.Where(l => l.m_enable && l.m_quantity > 0).OrderByDescending(l => l.m_prioritized).ToList())
        {
            int attempts = Math.Min(location.m_quantity * 50, 20000);
            for (int i = 0; i < attempts && CountNrOfLocation(location) < location.m_quantity; i++)
            {
                Vector2 p = UnityEngine.Random.insideUnitCircle * radius;
                var point = new Vector3(p.x, 0f, p.y);
                Vector2s zone = GetZone(point);
                if (m_locationInstances.ContainsKey(zone))
                    continue;
                point = GetZonePos(zone) + new Vector3(UnityEngine.Random.Range(-16f, 16f), 0f, UnityEngine.Random.Range(-16f, 16f));
                // Only the biome, the altitude, the distance from the world centre and the minimum
                // distance from similar locations are checked here; the biome area, terrain delta,
                // forest, vegetation and maximum-distance-from-similar fields are never read,
                // while the game's placement checks them.
                if ((WorldGenerator.instance.GetBiome(point) & location.m_biome) == Heightmap.Biome.None)
                    continue;
                float altitude = GetGroundHeight(point) - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)
                    continue;
                float fromCenter = new Vector2(point.x, point.z).magnitude;
                if (fromCenter < location.m_minDistance || (location.m_maxDistance > 0f && fromCenter > location.m_maxDistance))
                    continue;
                if (location.m_minDistanceFromSimilar > 0f && HaveLocationInRange(location.m_prefabName, location.m_group, point, location.m_minDistanceFromSimilar, false))
                    continue;
                point.y = GetGroundHeight(point);
                RegisterLocation(location, point, false);
            }
        }

        GenerateLocationsCompleted?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountNrOfLocation(ZoneLocation location) =>
        m_locationInstances.Values.Count(i => i.m_location.m_prefabName == location.m_prefabName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocationInRange(string prefabName, string group, Vector3 p, float radius, bool maxGroup)
    {
        foreach (LocationInstance i in m_locationInstances.Values)
        {
            bool similar = i.m_location.m_prefabName == prefabName || (!string.IsNullOrEmpty(group) && i.m_location.m_group == group);
            if (similar && new Vector2(i.m_position.x - p.x, i.m_position.z - p.z).magnitude < radius)
                return true;
        }

        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        var instance = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        m_locationInstances[GetZone(pos)] = instance;
        if (!string.IsNullOrEmpty(location.m_group))
        {
            if (!m_locationGroupCache.TryGetValue(location.m_group, out List<LocationInstance> group))
                m_locationGroupCache[location.m_group] = group = new List<LocationInstance>();
            group.Add(instance);
        }
    }

    /// <summary>The position of a placed location that always shows its map icon.</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance i in m_locationInstances.Values)
            if (i.m_location.m_prefabName == name && i.m_location.m_iconAlways)
            {
                pos = i.m_position;
                return true;
            }

        pos = Vector3.zero;
        return false;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance i in m_locationInstances.Values)
            if (i.m_location.m_prefabName == name && Vector3.Distance(i.m_position, point) < best)
            {
                best = Vector3.Distance(i.m_position, point);
                closest = i;
            }

        return best < float.MaxValue;
    }

    public List<LocationInstance> GetLocationList() => m_locationInstances.Values.ToList();

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>A zone is loaded while a player is within two zones of it.</summary>
    public bool IsZoneLoaded(Vector3 point)
    {
        Vector2s zone = GetZone(point);
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector2s near = GetZone(player.transform.position);
            if (Math.Abs(near.x - zone.x) <= 2 && Math.Abs(near.y - zone.y) <= 2)
                return true;
        }

        return false;
    }

    /// <summary>
    /// In this stub the height comes from the height map plus the terrain edits, with no raycast;
    /// the game reads it by raycasting against the terrain collider.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z) + TerrainComp.GetHeightDelta(p.x, p.z);

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GetGroundHeight(p);
        normal = Physics.GroundNormal(p.x, p.z);
        biome = WorldGenerator.instance.GetBiome(p);
        // This stub always reports Median, while the game reads the biome area from the heightmap
        // under the point.
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = Heightmap.s_terrain;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }

    /// <summary>The highest solid surface under <paramref name="p"/>: the ground or a solid object on it.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "vehicle");
        RaycastHit best = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 1000f, Vector3.down, 2000f, mask))
            if (!found || hit.distance < best.distance)
            {
                best = hit;
                found = true;
            }

        height = found ? best.point.y : GetGroundHeight(p);
        normal = found ? best.normal : Vector3.up;
        go = found && !ReferenceEquals(best.collider.gameObject, Heightmap.s_terrain?.gameObject) ? best.collider.gameObject : null;
        return IsZoneLoaded(p);
    }

    /// <summary>Blocked where a solid object (not the ground) stands over the point.</summary>
    public bool IsBlocked(Vector3 p)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 1000f, Vector3.down, 2000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece")))
            if (hit.collider != null)
                return true;
        return false;
    }

    public void SetGlobalKey(string name)
    {
        string text = name.ToLowerInvariant();
        int split = text.IndexOf(' ');
        string key = split < 0 ? text : text.Substring(0, split);
        m_globalKeys[key] = split < 0 ? "" : text.Substring(split + 1);
    }

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name.ToLowerInvariant());
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name.ToLowerInvariant(), out value);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.Keys.ToList();
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}
