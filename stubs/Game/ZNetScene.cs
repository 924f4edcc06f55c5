// Stand-in for the game's network scene: the prefab table by name and hash, the live instance of
// each ZDO, CreateObject for saved objects and Destroy (invalidates the view at once, removes the ZDO
// only for its owner; a second Destroy is harmless).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        if (m_prefabs.Count == 0)
            m_prefabs.AddRange(GameContent.Prefabs());
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id))?.gameObject;

    /// <summary>Instantiates a saved object's prefab around its existing ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
            return null;
        ZNetView.s_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    public void Destroy(GameObject go)
    {
        if (go == null)
            return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance?.DestroyZDO(zdo);
        }

        Object.Destroy(go);
    }
}
