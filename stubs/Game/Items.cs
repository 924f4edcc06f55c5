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
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public Attack m_attack = new Attack();
    }
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
}

public class SpawnAbility : MonoBehaviour
{
    public EffectList m_preSpawnEffects = new EffectList();
    public float m_preSpawnDelay = 2f;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay = 1f;
}
