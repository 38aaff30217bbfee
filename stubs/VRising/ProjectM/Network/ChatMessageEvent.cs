// Stand-in for ProjectM.Network.ChatMessageEvent: a chat message a client sends to the server.
using Unity.Collections;

namespace ProjectM.Network;

public struct ChatMessageEvent
{
    public ChatMessageType MessageType;
    public NetworkId ReceiverEntity;
    public FixedString512Bytes MessageText;
}
