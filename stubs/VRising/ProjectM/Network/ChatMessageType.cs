// Stand-in for ProjectM.Network.ChatMessageType: the channel of a chat message a client sends.
namespace ProjectM.Network;

public enum ChatMessageType
{
    Global,
    Local,
    System
}
