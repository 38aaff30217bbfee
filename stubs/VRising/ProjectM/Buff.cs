// Stand-in for ProjectM's Buff component: the entity a buff is applied to and whether it helps or harms.
using Unity.Entities;

namespace ProjectM;

public struct Buff
{
    public Entity Target;
    public BuffEffectType BuffEffectType;
}
