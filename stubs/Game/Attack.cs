// Stand-in for the game's creature attacks: an Attack started by a Humanoid runs as a melee swing
// (its rays reach the ground at the swing's point and just beside it, each contact going through
// SpawnOnHitTerrain) or as an area attack (damage area only, no terrain contact).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public GameObject m_attackProjectile;
    public bool m_hitTerrain = true;
    public float m_attackHeight = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackOffset;
    public float m_attackRayWidth = 1f;
    public float m_attackHitNoise = 30f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackType == AttackType.Area)
            DoAreaAttack();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical)
            DoMeleeAttack();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Transform GetAttackOrigin() => m_character.transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        if (!m_hitTerrain || m_weapon.m_shared.m_spawnOnHitTerrain == null)
            return;
        Transform origin = GetAttackOrigin();
        Vector3 center = origin.position + m_character.transform.forward * m_attackRange;
        foreach (float side in new[] { 0f, 0.3f })
        {
            Vector3 p = center + m_character.transform.right * side;
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            SpawnOnHitTerrain(p, m_weapon.m_shared.m_spawnOnHitTerrain, m_character, m_attackHitNoise, m_weapon, null, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
    }

    /// <summary>Spawns the terrain-hit prefab unless a ward or a no-build location covers the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float hitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        TerrainOp op = prefab.GetComponentInChildren<TerrainOp>(true);
        if (op != null && (!PrivateArea.CheckAccess(hitPoint, op.GetRadius(), true, false) || Location.IsInsideNoBuildLocation(hitPoint)))
            return null;
        return UnityEngine.Object.Instantiate(prefab, hitPoint, randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : Quaternion.identity);
    }
}
