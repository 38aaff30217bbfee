// Stand-in for Valheim's Character: health, the owner-side damage path, dodge invulnerability, death and faction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters, PlayerSpawned }

    public string m_name = "";
    public Faction m_faction = Faction.Monsters;
    public float m_health = 100f;
    public bool m_tamed;
    public bool m_dodgeInvincible;
    public bool m_teleporting;
    public bool m_inCutscene;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private HitData m_lastHit;
    private bool m_dead;

    public virtual void Awake() { }
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public Faction GetFaction() => m_faction;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDodgeInvincible() => m_dodgeInvincible;

    /// <summary>Delivers a hit to this character's owner, as the game's damage RPC does.</summary>
    public void Damage(HitData hit)
    {
        var view = GetComponent<ZNetView>();
        // Runs RPC_Damage at once, with the owner's peer id as the sender; the game sends the hit
        // as a network RPC to the owning peer.
        if (view && view.IsValid()) RPC_Damage(view.GetZDO().GetOwner(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        var view = GetComponent<ZNetView>();
        if (!view || !view.IsOwner() || IsDead() || IsDodgeInvincible()) return;
        var attacker = hit.GetAttacker();
        if (this is Humanoid humanoid && humanoid.BlockAttack(hit, attacker) && hit.GetTotalDamage() <= 0f) return;
        foreach (var effect in m_statusEffects.ToArray()) effect.OnDamaged(hit, attacker);
        // The modifier is always Normal here, so damage is never scaled; the game works out the
        // modifier from the character's resistances.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float factor = mod == HitData.DamageModifier.Immune ? 0f : mod == HitData.DamageModifier.Resistant ? .5f : mod == HitData.DamageModifier.Weak ? 1.5f : 1f;
        hit.m_damage.Modify(factor);
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_lastHit = hit;
        m_health = Mathf.Max(0f, m_health - total);
    }

    /// <summary>The owner notices an emptied health bar on its next physics frame.</summary>
    public void FixedUpdate()
    {
        var view = GetComponent<ZNetView>();
        if (!m_dead && m_health <= 0f && view && view.IsOwner()) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath() => m_dead = true;
}
