// Stand-in for ProjectM.Network.NetworkEventType: which network event an event entity is.
namespace ProjectM.Network;

public struct NetworkEventType
{
    public int EventId;
}
