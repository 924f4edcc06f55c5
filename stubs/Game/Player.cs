// Stand-in for the game's player character.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}
