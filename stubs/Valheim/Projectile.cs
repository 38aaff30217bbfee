// Stand-in for Valheim's Projectile: a missile from its owner that hits valid targets only.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    private Character m_owner;
    public HitData.DamageTypes m_damage;

    public void Setup(Character owner, HitData.DamageTypes damage) { m_owner = owner; m_damage = damage; }
    public void OnHit(Character target)
    {
        if (IsValidTarget(target)) target.Damage(new HitData { m_damage = m_damage, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None });
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(Character target) => target && target != m_owner && !target.IsDodgeInvincible();
}
