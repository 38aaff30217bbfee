// Stand-in for ProjectM.ServerChatUtils: queues a System chat message for the network layer to send to one user.
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM;

public static class ServerChatUtils
{
    public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes messageText)
    {
        var message = entityManager.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>(), ComponentType.ReadWrite<SendNetworkEventTag>(), ComponentType.ReadWrite<SendEventToUser>());
        entityManager.SetComponentData(message, new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = messageText });
        entityManager.SetComponentData(message, new SendEventToUser { UserIndex = user.Index });
    }
}
