// Stand-in for the game's effect and area components: effect areas (player bases and the like),
// area-of-effect blasts, liquid levels, synced animation flags, containers and the prefab-name
// helper. Plain state and the few rules the mod reads.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.PlayerBase;
    public float m_radius = 20f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if (area != null && area.isActiveAndEnabled && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.m_radius + radius)
                return area;
        return null;
    }
}

/// <summary>A blast: once set up it hits every other character within its radius once, then fades.</summary>
public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_damage = 50f;
    public float m_ttl = 1f;
    private Character m_owner;
    private bool m_hitDone;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;

    private void Update()
    {
        if (!m_hitDone)
        {
            m_hitDone = true;
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && character != m_owner && Vector3.Distance(character.transform.position, transform.position) <= m_radius)
                {
                    var hit = new HitData { m_point = character.transform.position, m_dir = (character.transform.position - transform.position).normalized };
                    hit.m_damage.m_blunt = m_damage;
                    hit.SetAttacker(m_owner);
                    character.Damage(hit);
                }
        }

        m_age += Time.deltaTime;
        if (m_age > m_ttl)
            Destroy(gameObject);
    }
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    /// <summary>The liquid surface over the point (a tar pool's, else the sea's), or a very low value where there is none.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type != LiquidType.Water)
            foreach (LiquidVolume volume in UnityEngine.Object.FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None))
                if (volume.m_liquidType == LiquidType.Tar && volume.Covers(p))
                    return volume.GetSurface(p);
        ZoneSystem zs = ZoneSystem.instance;
        if (type != LiquidType.Tar && zs != null && zs.GetGroundHeight(p) < zs.m_waterLevel)
            return zs.m_waterLevel;
        return -10000f;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public void SetBool(string name, bool value) => m_bools[name] = value;
    public void SetTrigger(string name) => m_bools[name] = true;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
            return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        m_inventory.Add(item);
        return true;
    }

    public int NrOfItems() => m_inventory.Count;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => ZNetView.GetPrefabName(gameObject);
}

/// <summary>A creature spawner such as a Greydwarf nest; its health lives in its ZDO.</summary>
public class SpawnArea : MonoBehaviour
{
    public GameObject[] m_prefabs = new GameObject[0];

    private void Awake()
    {
    }
}

/// <summary>A mist volume: its extent, and the particle emitters that draw it.</summary>
public class Mister : MonoBehaviour
{
    public float m_radius = 10f;
    public float m_height = 10f;
}

public class MistEmitter : MonoBehaviour
{
    public float m_totalRadius = 10f;
    public ParticleSystem m_psystem;
    private bool m_emit = true;

    public void SetEmit(bool emit)
    {
        m_emit = emit;
        if (m_psystem != null)
        {
            if (emit)
                m_psystem.Play();
            else
                m_psystem.Stop();
        }
    }
}
