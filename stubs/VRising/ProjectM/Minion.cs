// Stand-in for ProjectM's Minion component: the entity whose spawn event created this minion.
using Unity.Entities;

namespace ProjectM;

public struct Minion
{
    public Entity SpawnEventTarget;
}
