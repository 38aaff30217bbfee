// Stand-in for ProjectM.Network.FromCharacter: on a received network event, the sending User and its character.
using Unity.Entities;

namespace ProjectM.Network;

public struct FromCharacter
{
    public Entity User;
    public Entity Character;
}
