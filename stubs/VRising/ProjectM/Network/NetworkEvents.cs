// Stand-in for ProjectM.Network.NetworkEvents: the ids of the network events.
namespace ProjectM.Network;

public static class NetworkEvents
{
    public const int EventId_ChatMessageEvent = 1;
}
