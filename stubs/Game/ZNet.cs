// Stand-in for the game's network session: always a listen host whose local peer is the server.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => true;
    public double GetTimeSeconds() => Time.time;
}
