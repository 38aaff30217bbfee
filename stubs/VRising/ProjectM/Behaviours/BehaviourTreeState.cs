// Stand-in for the AI behaviour state component: the state a creature's behaviour is in.
namespace ProjectM.Behaviours;

public struct BehaviourTreeState
{
    public GenericEnemyState Value;
}
