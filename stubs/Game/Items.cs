// Stand-in for the game's items and effects: ObjectDB, ItemDrop with its item data, Attack,
// SpawnAbility and EffectList, with the fields the mod reads.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        if (m_items.Count == 0)
            m_items.AddRange(GameContent.Items());
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares its SharedData with the original, as item instances do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public Attack m_attack = new Attack();
        public GameObject m_spawnOnHitTerrain;
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public GameObject m_aoePrefab;
    public EffectList m_preSpawnEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public float m_preSpawnDelay = 2f;
    public float m_spawnGroundOffset;
    public bool m_wakeUpAnimation;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>Instantiates every enabled effect prefab at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID attachTo = default)
    {
        var created = new List<GameObject>();
        // Only m_enabled and a non-null prefab decide what is created here, and the scale, variant
        // and attachTo arguments are ignored; the game's EffectList filters its effects by variant
        // and can scale them and attach them to a parent.
        foreach (EffectData data in m_effectPrefabs)
            if (data.m_enabled && data.m_prefab != null)
                created.Add(UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot, baseParent));
        return created.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class Demister : MonoBehaviour
{
    private static readonly List<Demister> s_demisters = new List<Demister>();
    public float m_disableForcefieldDelay = 1f;
    public ParticleSystemForceField m_forceField;

    private void Awake()
    {
        if (m_forceField == null)
            m_forceField = GetComponent<ParticleSystemForceField>();
    }

    private void OnEnable() => s_demisters.Add(this);
    private void OnDisable() => s_demisters.Remove(this);

    public static List<Demister> GetDemisters() => s_demisters;
}

/// <summary>The Mistlands mist: everywhere in that biome but inside an enabled demister's field.</summary>
public static class ParticleMist
{
    public static bool IsInMist(Vector3 p)
    {
        if (Heightmap.FindBiome(p) != Heightmap.Biome.Mistlands)
            return false;
        foreach (Demister demister in Demister.GetDemisters())
            if (demister.m_forceField != null && demister.m_forceField.enabled && Vector3.Distance(demister.transform.position, p) < demister.m_forceField.endRange)
                return false;
        return true;
    }
}
