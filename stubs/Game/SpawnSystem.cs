// Stand-in for the game's world spawner: every few seconds UpdateSpawning walks its spawn lists and,
// for each enabled entry whose interval has passed, whose chance rolls, whose global key, time of day
// and cap allow it, picks a point 40-80 m from a player in the entry's biome and altitude and spawns a
// group there through Spawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public float m_groundOffset = 0.5f;
        public bool m_huntPlayer;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
        public float m_levelUpMinCenterDistance;
    }

    public const float c_DayLength = 1800f;
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_updateInterval = 4f;
    private readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();
    private readonly Dictionary<SpawnData, List<GameObject>> m_spawned = new Dictionary<SpawnData, List<GameObject>>();

    /// <summary>Day for the first two thirds of each day-night cycle.</summary>
    public static bool IsDay() => Time.time % c_DayLength < c_DayLength * 2f / 3f;

    private void Start() => StartCoroutine(Run());

    private IEnumerator Run()
    {
        while (true)
        {
            yield return new WaitForSeconds(m_updateInterval);
            UpdateSpawning();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawning()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Player.GetAllPlayers().Count == 0)
            return;
        foreach (SpawnSystemList list in m_spawnLists.ToArray())
            foreach (SpawnData data in list.m_spawners)
                UpdateEntry(data);
    }

    private void UpdateEntry(SpawnData data)
    {
        if (!data.m_enabled || data.m_prefab == null)
            return;
        if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey))
            return;
        // Day and night come from IsDay's cycle on Time.time here, rather than from the game's
        // environment manager.
        if ((IsDay() && !data.m_spawnAtDay) || (!IsDay() && !data.m_spawnAtNight))
            return;
        if (m_lastSpawn.TryGetValue(data, out float last) && Time.time - last < data.m_spawnInterval)
            return;
        m_lastSpawn[data] = Time.time;
        if (!m_spawned.TryGetValue(data, out List<GameObject> alive))
            m_spawned[data] = alive = new List<GameObject>();
        alive.RemoveAll(go => go == null);
        if (alive.Count >= data.m_maxSpawned || UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance)
            return;
        List<Player> players = Player.GetAllPlayers();
        Player player = players[UnityEngine.Random.Range(0, players.Count)];
        // Unlike the game's spawner, this search never checks m_requiredEnvironments, m_biomeArea,
        // tilt, forest, the distance from the world centre or m_spawnRadiusMin/Max. It also picks
        // one random player instead of spawning around each player.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 point = player.transform.position + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(40f, 80f);
            if ((WorldGenerator.instance.GetBiome(point) & data.m_biome) == Heightmap.Biome.None)
                continue;
            float ground = ZoneSystem.instance.GetGroundHeight(point);
            float altitude = ground - ZoneSystem.instance.m_waterLevel;
            if (altitude < data.m_minAltitude || altitude > data.m_maxAltitude)
                continue;
            int count = UnityEngine.Random.Range(data.m_groupSizeMin, data.m_groupSizeMax + 1);
            for (int i = 0; i < count; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * data.m_groupRadius;
                Vector3 p = new Vector3(point.x + offset.x, 0f, point.z + offset.y);
                p.y = ZoneSystem.instance.GetGroundHeight(p) + data.m_groundOffset;
                alive.Add(Spawn(data, p, false));
            }

            return;
        }
    }

    /// <summary>Instantiates the entry's prefab (the first local holds the new object) and rolls its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject gameObject = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = gameObject.GetComponent<Character>();
        // m_huntPlayer and eventSpawner are unused here, whereas the game's Spawn tells the new
        // creature's AI to hunt players when m_huntPlayer is set. m_levelUpMinCenterDistance is
        // not consulted either, so levels roll at any distance from the world centre.
        if (character != null && critter.m_maxLevel > 1)
        {
            float chance = critter.m_overrideLevelupChance >= 0f ? critter.m_overrideLevelupChance : 10f;
            int level = critter.m_minLevel;
            while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance)
                level++;
            character.SetLevel(level);
        }

        return gameObject;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
