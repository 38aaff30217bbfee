// Stand-in for the game's LocalUser tag component: marks the user entity of this client.
namespace ProjectM.Network;

public struct LocalUser
{
}
