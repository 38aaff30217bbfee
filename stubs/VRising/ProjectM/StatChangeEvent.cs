// Stand-in for ProjectM.StatChangeEvent: one change of a unit's stat, with its source and cause.
using Unity.Entities;

namespace ProjectM;

public struct StatChangeEvent
{
    public Entity Source;
    public Entity Entity;
    public StatType StatType;
    public float Change;
    public StatChangeReason Reason;
    /// <summary>The entity that carries the change, e.g. a DealDamageEvent.</summary>
    public Entity StatChangeEntity;
}
