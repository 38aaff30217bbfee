// Stand-in for the game's addressing of a server event: the connection slot (User.Index) the network layer sends it to.
namespace ProjectM.Network;

public struct SendEventToUser
{
    public int UserIndex;
}
