// Stand-in for the game's creature AI: the state the mod reads and sets (asleep or awake, alerted,
// target, despawn at day). No movement or combat decisions.
using UnityEngine;

public class MonsterAI : MonoBehaviour
{
    public bool m_sleeping;
    public bool m_despawnInDay;
    public Character m_targetCreature;
    public bool m_huntPlayer;
    public bool m_avoidLand;
    public bool m_attackPlayerObjects = true;
    private bool m_alerted;

    public bool DespawnInDay() => m_despawnInDay;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public bool IsSleeping() => m_sleeping;
    private void Wakeup() => m_sleeping = false;
    public void SetTarget(Character attacker) => m_targetCreature = attacker;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;
    public bool HuntPlayer() => m_huntPlayer;
}
