// Stand-in for the AI behaviour state metadata component: when the behaviour state last changed.
namespace ProjectM.Behaviours;

public struct BehaviourTreeStateMetadata
{
    public double LastChangeTime;
}
