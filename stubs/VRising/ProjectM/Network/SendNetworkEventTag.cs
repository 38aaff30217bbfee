// Stand-in for ProjectM.Network.SendNetworkEventTag: marks an event entity for the network layer to send.
namespace ProjectM.Network;

public struct SendNetworkEventTag
{
}
