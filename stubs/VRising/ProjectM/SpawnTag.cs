// Stand-in for ProjectM's SpawnTag component: marks an entity during the frame it spawns.
namespace ProjectM;

public struct SpawnTag
{
}
