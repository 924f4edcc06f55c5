// Stand-in for the game's creatures and the player: Character, Humanoid and Player with the state
// the mod reads (alive or dead, interior, teleporting) and the lists of living characters.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    protected bool m_dead;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public bool IsDead() => m_dead;
    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;

    protected virtual void Start() => GiveDefaultItems();

    /// <summary>Equips the first default item as the creature's weapon.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
                continue;
            m_rightItem = item.m_itemData.Clone();
            m_rightItem.m_dropPrefab = prefab;
            return;
        }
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

    public bool m_teleporting;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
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
