// Stand-in for ProjectM's EntityOwner component: the entity that spawned or owns this one.
using Unity.Entities;

namespace ProjectM;

public struct EntityOwner
{
    public Entity Owner;
}
