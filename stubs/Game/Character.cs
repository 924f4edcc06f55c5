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

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public bool IsDead() => m_dead;
    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);
}

public class Humanoid : Character
{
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
