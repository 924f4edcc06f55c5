// Stand-in for the game's destructible world objects: build pieces (WearNTear), destructibles
// (eggs, nests), eggs that hatch, ore rocks (MineRock, MineRock5) and the sea Leviathan, with the
// health, damage and destruction the mod reads. Damage arrives through RPC_Damage, as over the network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_triggerPrivateArea = true;
    public EffectList m_destroyedEffect = new EffectList();
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        ApplyDamage(hit.GetTotalDamage());
    }

    /// <summary>Lowers the piece's health; at zero the piece is destroyed. False when nothing was applied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || damage <= 0f)
            return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
            Destroy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public bool m_triggerPrivateArea = true;
    public GameObject m_spawnWhenDestroyed;
    public System.Action m_onDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    protected ZNetView m_nview;
    private bool m_destroyed;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // Neither ownership, resistances nor the hit's tool tier are checked here. The game's
        // Destructible ignores hits whose m_toolTier is below its minimum tool tier and applies
        // its damage modifiers.
        if (m_destroyed || m_nview == null || !m_nview.IsValid())
            return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
            Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed)
            return;
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed != null)
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>An egg: once started it hatches its creature after a while if a player is near enough.</summary>
public class EggHatch : MonoBehaviour
{
    public float m_triggerDistance = 10f;
    public GameObject m_spawnPrefab;
    public float m_hatchSeconds = 10f;
    private bool m_started;
    private float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_started = true;

    private void Update()
    {
        if (!m_started || m_spawnPrefab == null)
            return;
        Player near = Player.GetAllPlayers().Find(p => p != null && Vector3.Distance(p.transform.position, transform.position) < m_triggerDistance);
        if (near == null)
            return;
        m_age += Time.deltaTime;
        if (m_age < m_hatchSeconds)
            return;
        m_started = false;
        Instantiate(m_spawnPrefab, transform.position, transform.rotation);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            Destroy(gameObject);
    }
}

/// <summary>An ore rock of hit areas (child colliders); a destroyed area is hidden and stays hidden in the ZDO.</summary>
public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 30f;
    public EffectList m_destroyedEffect = new EffectList();
    private Collider[] m_hitAreas;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>(true);
        if (m_nview != null && m_nview.IsValid())
            for (int i = 0; i < m_hitAreas.Length; i++)
                if (m_nview.GetZDO().GetFloat("Health" + i, m_health) <= 0f)
                    m_hitAreas[i].gameObject.SetActive(false);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_hitCollider == null)
            return;
        int index = System.Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index < 0 || !m_hitAreas[index].gameObject.activeSelf)
            return;
        float health = m_nview.GetZDO().GetFloat("Health" + index, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("Health" + index, health);
        if (health <= 0f)
            RPC_Hide(0L, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hide(long sender, int index)
    {
        if (index < 0 || index >= m_hitAreas.Length || !m_hitAreas[index].gameObject.activeSelf)
            return;
        m_destroyedEffect.Create(m_hitAreas[index].bounds.center, Quaternion.identity);
        m_hitAreas[index].gameObject.SetActive(false);
    }
}

/// <summary>A large ore rock whose health is kept per piece in its ZDO.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public string m_name = "";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        // This stub keeps one health value for the whole rock and removes it in one piece. The
        // game's MineRock5 keeps a health value for each hit area and hides areas one by one.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
            ZNetScene.instance.Destroy(gameObject);
    }
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>The sea Leviathan: a rock-backed giant that drifts, reacts to hits by diving, and leaves after a while.</summary>
public class Leviathan : MonoBehaviour
{
    public bool m_alignToWaterLevel = true;
    public float m_maxSpeed = 2f;
    public float m_hitReactionChance = 0.25f;
    public float m_leaveDelay = 600f;
    public EffectList m_reactionEffects = new EffectList();
    public EffectList m_leaveEffects = new EffectList();
    public MineRock m_mineRock;
    private ZNetView m_nview;
    private bool m_left;
    private float m_age;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_mineRock == null)
            m_mineRock = GetComponentInChildren<MineRock>(true);
    }

    /// <summary>Floats with the water, drifts and, after its delay, dives away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        Vector3 p = transform.position;
        if (m_alignToWaterLevel && ZoneSystem.instance != null)
            p.y = ZoneSystem.instance.m_waterLevel;
        p += transform.forward * m_maxSpeed * Time.fixedDeltaTime;
        transform.position = p;
        m_age += Time.fixedDeltaTime;
        if (m_age > m_leaveDelay)
            Leave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit()
    {
        if (UnityEngine.Random.value <= m_hitReactionChance)
        {
            m_reactionEffects.Create(transform.position, transform.rotation);
            Leave();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Leave()
    {
        if (m_left || m_nview == null || !m_nview.IsValid())
            return;
        m_left = true;
        m_leaveEffects.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A pool of liquid (tar) whose surface depth is kept per grid cell.</summary>
public class LiquidVolume : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;
    public int m_width = 4;
    public float m_scale = 2f;
    private float[] m_depths;

    private void Awake()
    {
        m_depths = new float[(m_width + 1) * (m_width + 1)];
        for (int i = 0; i < m_depths.Length; i++)
            m_depths[i] = 1f;
    }

    /// <summary>
    /// The point is ignored, and the depth of the first grid cell stands for the whole pool. The
    /// game's LiquidVolume reads the depth at the given point from its grid.
    /// </summary>
    public float GetSurface(Vector3 p) => transform.position.y + (m_depths != null && m_depths.Length > 0 ? m_depths[0] : 0f);

    /// <summary>The pool covers a square of its width times its scale around its centre.</summary>
    public bool Covers(Vector3 p) => Mathf.Abs(p.x - transform.position.x) <= m_width * m_scale / 2f && Mathf.Abs(p.z - transform.position.z) <= m_width * m_scale / 2f;
}

/// <summary>Keeps a physics object's position and rotation in its ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    public bool m_syncScale;
    public bool m_characterParentSync = true;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate() => SyncNow();

    public void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        // Only position and rotation are written, and only by the owner; m_syncBodyVelocity,
        // m_syncScale and m_characterParentSync are ignored. Non-owners never read the ZDO back
        // here, whereas the game's ZSyncTransform moves them to the synced values.
        if (m_syncPosition)
            m_nview.GetZDO().SetPosition(transform.position);
        if (m_syncRotation)
            m_nview.GetZDO().SetRotation(transform.rotation);
    }
}

/// <summary>Spawns its creature and, when that one is gone, another after the respawn time.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_respawnTimeMinuts = 20f;
    private ZNetView m_nview;
    private GameObject m_spawned;
    private float m_nextSpawn;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_creaturePrefab == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_spawned != null || Time.time < m_nextSpawn)
            return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_spawned.GetComponent<Character>()?.SetLevel(UnityEngine.Random.Range(m_minLevel, m_maxLevel + 1));
        m_nextSpawn = Time.time + m_respawnTimeMinuts * 60f;
    }
}
