// Stand-in for ProjectM.Network.ServerChatMessageType: the kind of a chat message the server sends to a client.
namespace ProjectM.Network;

public enum ServerChatMessageType
{
    Global,
    Local,
    System
}
