// Stand-in for a contest's participant buffer element: a character and its team.
using Unity.Entities;

namespace ProjectM.Contest;

public struct ContestParticipant
{
    public Entity Character;
    public int ContestTeam;
}
