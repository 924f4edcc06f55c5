// Stand-in for the game's terrain editing: a TerrainOp placed in the world hands its settings
// (serialized through a ZPackage, as over the network) to the terrain compiler of its zone, which
// lowers or raises the ground inside the settings' radius; ZoneSystem's ground heights include it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;

    [Serializable]
    public class Settings
    {
        public bool m_raise = true;
        public float m_raiseRadius = 1.5f;
        public float m_raiseDelta = -0.5f;
        public float m_paintRadius = 2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg, GameObject source)
        {
            pkg.Write(m_raise);
            pkg.Write(m_raiseRadius);
            pkg.Write(m_raiseDelta);
            pkg.Write(m_paintRadius);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg) => new Settings
        {
            m_raise = pkg.ReadBool(),
            m_raiseRadius = pkg.ReadSingle(),
            m_raiseDelta = pkg.ReadSingle(),
            m_paintRadius = pkg.ReadSingle()
        };
    }

    public float GetRadius() => Mathf.Max(m_settings.m_raiseRadius, m_settings.m_paintRadius);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_spawnOnPlaced != null)
            Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        TerrainComp.FindTerrainCompiler(transform.position)?.ApplyOperation(this);
        Destroy(gameObject);
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly Dictionary<Vector2s, TerrainComp> s_compilers = new Dictionary<Vector2s, TerrainComp>();
    private readonly List<(Vector3 center, float radius, float delta)> m_edits = new List<(Vector3, float, float)>();

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (s_compilers.TryGetValue(zone, out TerrainComp comp) && comp != null)
            return comp;
        comp = new GameObject("_TerrainCompiler", typeof(TerrainComp)).GetComponent<TerrainComp>();
        comp.transform.position = ZoneSystem.GetZonePos(zone);
        return s_compilers[zone] = comp;
    }

    private void OnDestroy() => s_compilers.Remove(ZoneSystem.GetZone(transform.position));

    /// <summary>The change of ground height at (x, z) from every compiler's edits.</summary>
    public static float GetHeightDelta(float x, float z)
    {
        float delta = 0f;
        foreach (TerrainComp comp in s_compilers.Values)
            if (comp != null)
                foreach ((Vector3 center, float radius, float d) in comp.m_edits)
                    if (new Vector2(x - center.x, z - center.z).magnitude <= radius)
                        delta += d;
        return delta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        pkg.SetPos(0);
        TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(pkg);
        // Only the raise part of an operation takes effect in this stub, and the paint radius is
        // never applied, unlike the game's compiler, which also paints the ground.
        if (settings.m_raise)
            m_edits.Add((modifier.transform.position, settings.m_raiseRadius, settings.m_raiseDelta));
    }
}

/// <summary>A ward: while enabled it refuses building and digging within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public CircleProjector m_areaMarker;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => m_enabledByDefault && isActiveAndEnabled;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // In this stub any enabled ward in range refuses access to everyone, and flash and
        // wardCheck are ignored; in the game a ward lets its owner and permitted players through.
        foreach (PrivateArea area in s_allAreas)
            if (area != null && area.IsEnabled() && Vector3.Distance(area.transform.position, point) < area.m_radius + radius)
                return false;
        return true;
    }
}

/// <summary>The ring drawn on the ground around a ward.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 32f;
}
