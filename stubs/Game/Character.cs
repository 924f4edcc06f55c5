// Stand-in for the game's creatures and the player: Character, Humanoid and Player with the state
// the mod reads (alive or dead, interior, teleporting) and the lists of living characters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public string m_defeatSetGlobalKey = "";
    protected bool m_dead;
    private float m_currentHealth;
    protected ZNetView m_nview;
    private int m_level = 1;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        m_currentHealth = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
        s_characters.Add(this);
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead)
            OnDeath();
    }

    public void Damage(HitData hit)
    {
        // Damage here subtracts the hit's total damage on the calling side at once. The game's
        // Character.Damage instead sends the hit by RPC to the object's owner, which applies
        // resistances, blocking and the rest before lowering health.
        if (!m_dead)
            SetHealth(m_currentHealth - hit.GetTotalDamage());
    }

    /// <summary>Dies: sets the defeat global key, if any, and leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        // Death here spawns no death effects, ragdoll or drops, unlike the game's OnDeath. It only
        // marks the creature dead, sets the defeat key and removes the object.
        m_dead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (ZNetScene.instance != null && m_nview != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            Destroy(gameObject);
    }

    /// <summary>In deep water: more than a metre under the surface where the ground lies deeper still.</summary>
    public bool IsSwimming()
    {
        ZoneSystem zs = ZoneSystem.instance;
        // The game's IsSwimming reads a swim timer kept by its physics update. This stub derives
        // the answer from the position, the water level and the ground height alone.
        return zs != null && transform.position.y < zs.m_waterLevel - 1f && zs.GetGroundHeight(transform.position) < transform.position.y - 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
    }

    public Faction GetFaction() => m_faction;
    public void SetFaction(Faction faction) => m_faction = faction;
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public bool IsDead() => m_dead;
    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
    }

    [Serializable]
    public class RandomItem
    {
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop.ItemData m_rightItem;

    protected override void Start()
    {
        base.Start();
        GiveDefaultItems();
    }

    /// <summary>
    /// Arms the creature as it comes into the world (creature inventories are not saved): the first
    /// default item, else a random one of its random weapons.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        // The game's GiveDefaultItems puts every default item, random set and random item into the
        // inventory and equips them. This stub keeps a single weapon in the right hand and ignores
        // the shield, sets and random items.
        GameObject weapon = null;
        foreach (GameObject prefab in m_defaultItems)
            if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
            {
                weapon = prefab;
                break;
            }

        if (weapon == null && m_randomWeapon.Length > 0)
            weapon = m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)];
        if (weapon == null)
            return;
        m_rightItem = weapon.GetComponent<ItemDrop>().m_itemData.Clone();
        m_rightItem.m_dropPrefab = weapon;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.Clone().Start(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1000L;

    public bool m_teleporting;
    public string m_playerName = "Player";
    public Ship m_controlledShip;
    public Vector3 m_velocity;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextPlayerID++;
        s_players.Add(this);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Ship GetControlledShip() => m_controlledShip;
    public Vector3 GetVelocity() => m_velocity;
    public void SetVelocity(Vector3 velocity) => m_velocity = velocity;

    /// <summary>The ship whose deck is under the player's feet.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 1.5f, LayerMask.GetMask("vehicle")))
            if (hit.collider.GetComponentInParent<Ship>() is Ship ship)
                return ship;
        return null;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => new List<Player>(s_players);

    /// <summary>Interiors (crypts, caves) lie far above the terrain.</summary>
    public bool InInterior() => transform.position.y > 3000f;
    public bool IsTeleporting() => m_teleporting;
}
