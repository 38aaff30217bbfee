// Stand-in for Valheim's Aoe: an area effect from its owner that hits each valid character inside it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    private Character m_owner;
    public HitData.DamageTypes m_damage;

    public void Setup(Character owner, HitData.DamageTypes damage) { m_owner = owner; m_damage = damage; }
    public void Hit(IEnumerable<Character> inside)
    {
        foreach (var target in inside)
            if (ShouldHit(target)) target.Damage(new HitData { m_damage = m_damage, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None });
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHit(Character target) => target && target != m_owner && !target.IsDodgeInvincible();
}
