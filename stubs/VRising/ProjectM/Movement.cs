// Stand-in for ProjectM's Movement component: marks an entity that can move.
namespace ProjectM;

public struct Movement
{
}
