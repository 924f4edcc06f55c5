// Stand-in for the game's network view: Awake gives the object a valid ZDO at once (owned by the
// server, which is the local peer), also during ghost init; a saved object gets its ZDO back
// through ZNetScene.CreateObject.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;

    public bool m_persistent = true;
    private ZDO m_zdo;

    public static void StartGhostInit() { }
    public static void FinishGhostInit() { }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    private void Awake()
    {
        if (ZDOMan.instance == null)
            return;
        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        m_zdo.Persistent = m_persistent;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
            ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() => m_zdo = null;
}
