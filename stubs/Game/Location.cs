// Stand-in for the game's placed locations: the Location component of a location's root, the
// LocationProxy that carries a location's name and seed in its ZDO and spawns the location's
// non-network part, and the Room and Door pieces that villages and fortresses are built from.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A placed location; a no-build one refuses building and digging inside its exterior radius.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location != null && location.m_noBuild && Vector3.Distance(location.transform.position, point) < location.m_exteriorRadius)
                return true;
        return false;
    }
}

public class LocationProxy : MonoBehaviour
{
    private static readonly int s_locationHash = "location".GetStableHashCode();
    private static readonly int s_seedHash = "seed".GetStableHashCode();
    private ZNetView m_nview;
    private GameObject m_instance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(s_locationHash) != 0)
            SpawnLocation();
    }

    public void SetLocation(string location, int seed, bool spawnNow)
    {
        m_nview.GetZDO().Set(s_locationHash, location.GetStableHashCode());
        m_nview.GetZDO().Set(s_seedHash, seed);
        if (spawnNow)
            SpawnLocation();
    }

    /// <summary>Spawns the location's non-network part under the proxy (its network parts stay inactive).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        if (m_instance != null || m_nview == null || !m_nview.IsValid())
            return m_instance != null;
        ZoneSystem.ZoneLocation location = ZoneSystem.instance != null ? ZoneSystem.instance.GetLocation(m_nview.GetZDO().GetInt(s_locationHash)) : null;
        if (location == null)
            return false;
        location.m_prefab.Load();
        GameObject asset = location.m_prefab.Asset;
        if (asset == null)
            return false;
        var holder = new GameObject("_LocationHolder");
        holder.SetActive(false);
        m_instance = Instantiate(asset, transform.position, transform.rotation, holder.transform);
        foreach (ZNetView part in m_instance.GetComponentsInChildren<ZNetView>(true))
            part.gameObject.SetActive(false);
        m_instance.transform.SetParent(transform, true);
        Destroy(holder);
        return true;
    }
}

/// <summary>A room of a built location (a hall, a fortress keep); its size gives its bounds.</summary>
public class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(16f, 8f, 16f);
}

public class Door : MonoBehaviour
{
    private static readonly int s_state = "state".GetStableHashCode();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();

    /// <summary>0 closed, 1 or -1 open.</summary>
    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_state) : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetState(int state)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(s_state, state);
    }
}
