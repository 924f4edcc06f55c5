// Stand-in for the game's Odin visitor: stays for m_ttl seconds of its owner's updates, then leaves.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Odin : MonoBehaviour
{
    public float m_ttl = 60f;
    private ZNetView m_nview;
    private float m_time;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        m_time += Time.deltaTime;
        if (m_time > m_ttl)
            ZNetScene.instance.Destroy(gameObject);
    }
}
