// Stand-in for the duel component: marks a contest that is a duel.
namespace ProjectM.Contest;

public struct DuelInstance
{
}
