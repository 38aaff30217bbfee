// Stand-in for ProjectM.Network.ChatMessageServerEvent: a chat message the server sends to a client.
using Unity.Collections;

namespace ProjectM.Network;

public struct ChatMessageServerEvent
{
    public ServerChatMessageType MessageType;
    public FixedString512Bytes MessageText;
}
