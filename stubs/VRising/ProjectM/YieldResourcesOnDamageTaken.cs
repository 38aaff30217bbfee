// Stand-in for ProjectM's YieldResourcesOnDamageTaken component: marks a resource node that yields when hit.
namespace ProjectM;

public struct YieldResourcesOnDamageTaken
{
}
