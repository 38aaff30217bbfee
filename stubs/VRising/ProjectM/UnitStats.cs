// Stand-in for ProjectM's UnitStats component: marks an entity with combat stats.
namespace ProjectM;

public struct UnitStats
{
}
