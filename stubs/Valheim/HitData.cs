// Stand-in for Valheim's HitData: one blow's damage by type, its attacker and how blocking reduces it.
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_chop + m_pickaxe + m_nonPlayer + GetTotalBlockableDamage();
        public void Modify(float factor)
        {
            m_damage *= factor; m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_chop *= factor; m_pickaxe *= factor;
            m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor; m_nonPlayer *= factor;
        }
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    /// <summary>Takes up to <paramref name="blockPower"/> off the blockable damage, every blockable type in proportion.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void BlockDamage(float blockPower)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float factor = Mathf.Max(0f, total - blockPower) / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor; m_damage.m_fire *= factor;
        m_damage.m_frost *= factor; m_damage.m_lightning *= factor; m_damage.m_poison *= factor; m_damage.m_spirit *= factor;
    }

    public Character GetAttacker()
    {
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}
