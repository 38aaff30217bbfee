/*
 * Carries protocol frames over the game's chat events in both directions. Harmony prefixes on the
 * server and client chat systems call Receive before the game handles that update's chat entities.
 * Frames starting with "~CM4|" are removed and raised as ServerReceived or ClientReceived, while
 * other chat is left for the game. SendClient creates a ChatMessageEvent of the kind the server
 * side reads, and SendServer sends a system message of the kind the client side accepts.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using ProjectM.Network;

namespace CombatMeter.Runtime;

/// <summary>Fixed-buffer native V Rising chat transport; it owns no protocol semantics or reflection boundary.</summary>
[HarmonyLib.HarmonyPatch(typeof(ProjectM.ChatMessageSystem), nameof(ProjectM.ChatMessageSystem.OnUpdate))]
static class ServerMessagePatch
{
    static void Prefix(ProjectM.ChatMessageSystem __instance) => MessageBridge.ReceiveSafely(__instance.EntityManager, true);
}

[HarmonyLib.HarmonyPatch(typeof(ProjectM.UI.ClientChatSystem), nameof(ProjectM.UI.ClientChatSystem.OnUpdate))]
static class ClientMessagePatch
{
    static void Prefix(ProjectM.UI.ClientChatSystem __instance) => MessageBridge.ReceiveSafely(__instance.EntityManager, false);
}

public static class MessageBridge
{
    public static event Action<EntityManager, Entity, string>? ServerReceived;
    public static event Action<string>? ClientReceived;

    internal static unsafe string Read(FixedString512Bytes text)
    {
        var length = text.utf8LengthInBytes;
        // FixedString512Bytes stores a two-byte length before its UTF-8 bytes, hence the +2. A
        // length above 509 yields an empty string, which never carries the frame prefix and is
        // skipped.
        return length > 509 ? "" : System.Text.Encoding.UTF8.GetString((byte*)&text + 2, length);
    }

    internal static void Receive(EntityManager manager, bool server)
    {
        var query = manager.CreateEntityQuery(server ? ComponentType.ReadOnly<ChatMessageEvent>() : ComponentType.ReadOnly<ChatMessageServerEvent>());
        // The array is a copy of the entity ids, so destroying entities inside the loop does not
        // disturb iteration.
        var events = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            for (var i = 0; i < events.Length; i++)
            {
                var e = events[i];
                var frame = server ? Read(manager.GetComponentData<ChatMessageEvent>(e).MessageText) : Read(manager.GetComponentData<ChatMessageServerEvent>(e).MessageText);
                if (!frame.StartsWith("~CM4|", StringComparison.Ordinal)) continue;
                if (server)
                {
                    // Server-side events without FromCharacter are neither consumed nor raised,
                    // even when they carry the frame prefix.
                    if (manager.HasComponent<FromCharacter>(e))
                    {
                        var user = manager.GetComponentData<FromCharacter>(e).User;
                        // The entity is destroyed before the user check, so a frame from a
                        // disconnected or missing user is dropped without reaching the game's
                        // chat.
                        manager.DestroyEntity(e);
                        if (manager.Exists(user) && manager.HasComponent<User>(user) && manager.GetComponentData<User>(user).IsConnected) ServerReceived?.Invoke(manager, user, frame);
                    }
                }
                else
                {
                    var origin = manager.GetComponentData<ChatMessageServerEvent>(e);
                    manager.DestroyEntity(e);
                    // Every client frame is consumed, but only System-type messages are raised.
                    if (origin.MessageType == ServerChatMessageType.System) ClientReceived?.Invoke(frame);
                }
            }
        }
        finally { events.Dispose(); query.Dispose(); }
    }

    internal static void ReceiveSafely(EntityManager manager, bool server)
    {
        try { Receive(manager, server); }
        catch (Exception exception) { RuntimeHost.Instance.Log.LogWarning($"CombatMeter native message delivery failed: {exception.Message}"); }
    }

    public static void SendClient(World world, Entity user, string frame)
    {
        var manager = world.EntityManager;
        var chatEvent = manager.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>(), ComponentType.ReadWrite<SendNetworkEventTag>(), ComponentType.ReadWrite<NetworkEventType>());
        manager.SetComponentData(chatEvent, new ChatMessageEvent
        {
            MessageType = ChatMessageType.System,
            ReceiverEntity = manager.GetComponentData<NetworkId>(user),
            MessageText = new FixedString512Bytes(frame)
        });
        // This is a chat event, not an incoming admin/debug command; never use the command event id here.
        manager.SetComponentData(chatEvent, new NetworkEventType { EventId = NetworkEvents.EventId_ChatMessageEvent });
    }

    public static void SendServer(EntityManager manager, User user, string frame)
    {
        var text = new FixedString512Bytes(frame);
        ProjectM.ServerChatUtils.SendSystemMessageToClient(manager, user, ref text);
    }
}
