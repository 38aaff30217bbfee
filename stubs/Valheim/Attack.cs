// Stand-in for Valheim's Attack: one swing of a humanoid, melee against the targets in reach or an area blow
// that checks each of them through its local function.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Attack
{
    private Humanoid m_character;
    public bool m_area;
    public HitData.DamageTypes m_damage;
    public List<Character> m_targets = new List<Character>();
    // Placeholders that put DoAreaAttack at member ordinal 27, so its local function compiles to the
    // name the dodge patch looks up: <DoAreaAttack>g__checkHits|27_0.
    private byte m_o1, m_o2, m_o3, m_o4, m_o5, m_o6, m_o7, m_o8, m_o9, m_o10, m_o11, m_o12, m_o13, m_o14, m_o15, m_o16, m_o17, m_o18, m_o19, m_o20;

    public void Start(Humanoid character)
    {
        m_character = character;
        if (m_area) DoAreaAttack(); else DoMeleeAttack();
    }

    private HitData Hit() => new HitData { m_damage = m_damage, m_attacker = m_character.GetZDOID(), m_hitType = HitData.HitType.PlayerHit };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        foreach (var target in m_targets.ToArray())
        {
            if (!target || target == m_character || target.IsDodgeInvincible()) continue;
            target.Damage(Hit());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        foreach (var target in m_targets.ToArray()) checkHits(target);

        [MethodImpl(MethodImplOptions.NoInlining)]
        void checkHits(Character target)
        {
            if (!target || target == m_character || target.IsDodgeInvincible()) return;
            target.Damage(Hit());
        }
    }
}
