// Stand-in for ProjectM's BuffEffectType: a beneficial buff or a harmful debuff.
namespace ProjectM;

public enum BuffEffectType
{
    Buff,
    Debuff
}
