// Stand-in for ProjectM's DealDamageEvent component: the spell entity that deals a damage event.
using Unity.Entities;

namespace ProjectM;

public struct DealDamageEvent
{
    public Entity SpellSource;
}
