// Stand-in for the game's hit description: damage by type, where and from whom it came.
using System;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}
