// Stand-in for Valheim's SE_Shield: a barrier that absorbs damage up to its capacity and ends once it is exceeded.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    private float m_totalAbsorbDamage;
    private float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int itemLevel, float skillLevel) => m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;

    /// <summary>Takes the whole hit into the barrier; the part beyond its capacity passes through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float left = Mathf.Max(0f, m_totalAbsorbDamage - m_damage);
        m_damage += total;
        hit.m_damage.Modify(total <= 0f ? 0f : Mathf.Max(0f, total - left) / total);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDone() => m_damage > m_totalAbsorbDamage;
}
