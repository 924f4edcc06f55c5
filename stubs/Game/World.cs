// Stand-in for the game's start of a world: what the game does when it loads a world on a listen
// server with a local player. Not a type of the game; the host and the tests call it.
using UnityEngine;

public static class GameWorld
{
    /// <summary>Loads a small world as a listen host and spawns the local player at <paramref name="playerPosition"/>.</summary>
    public static Player Load(Vector3 playerPosition)
    {
        new GameObject("_NetScene", typeof(ZNet));
        var player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.transform.position = playerPosition;
        Player.m_localPlayer = player;
        return player;
    }
}
