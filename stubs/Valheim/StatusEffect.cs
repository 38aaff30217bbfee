// Stand-in for Valheim's StatusEffect: an effect asset applied to a character.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    protected Character m_character;
    public void Setup(Character character) { m_character = character; character.m_statusEffects.Add(this); }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual bool IsDone() => false;
}
