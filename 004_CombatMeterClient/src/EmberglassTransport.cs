/*
 * Connects the combat meter client to the Emberglass network layer. The constructor registers
 * handlers for four incoming packet types and subscribes the ready callback, and Dispose removes
 * the same registrations. PollConnection is called repeatedly with a clock value and sends a
 * client handshake, at most once per retry window, until the network is ready. Registration,
 * history and source requests go straight to the server.
 */
using System.Reflection;
using CombatMeter.Shared;
using ProjectM.Network;
using Emberglass.API.Client.ClientModules.ConnectionModules;
using Emberglass.API.Shared;
using Unity.Entities;

namespace CombatMeter.Client;

internal sealed class EmberglassTransport : IDisposable
{
    /// <summary>
    /// Reflection lookup of the non-public Raise method; it may be null, and PollConnection checks
    /// for that before using it.
    /// </summary>
    private static readonly MethodInfo RaiseHandshake = typeof(VEvents.GameEvent<ClientHandshake>)
        .GetMethod("Raise", BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly Action _ready;
    private double _nextHandshake;

    public bool IsReady => VNetwork.IsReady;

    public EmberglassTransport(Action<PolicyPacket> policy, Action<EncounterPacket> encounter,
        Action<SourceResponsePacket> sources, Action ready)
    {
        _ready = ready;
        VNetwork.RegisterClientbound<PolicyPacket>((_, packet) => policy(packet));
        VNetwork.RegisterClientbound<EncounterPacket>((_, packet) => encounter(packet));
        // Completed packets reach the same encounter callback, which accepts them as
        // EncounterPacket.
        VNetwork.RegisterClientbound<EncounterCompletedPacket>((_, packet) => encounter(packet));
        VNetwork.RegisterClientbound<SourceResponsePacket>((_, packet) => sources(packet));
        VNetwork.OnClientReady += ready;
    }

    public bool PollConnection(double now)
    {
        // Example: with now=12 and _nextHandshake=20 nothing is sent until the window passes.
        if (IsReady || now < _nextHandshake)
        {
            return false;
        }
        try
        {
            Entity user = VWorld.LocalUser;
            EntityManager manager = VWorld.EntityManager;
            // Waits until the local user and character entities exist and the handshake event
            // module is registered.
            if (!manager.HasComponent<User>(user) || !manager.HasComponent<ProjectM.PlayerCharacter>(VWorld.LocalCharacter)
                || RaiseHandshake is null || !VEvents.ModuleRegistry.TryGet(out VEvents.GameEvent<ClientHandshake> handshake))
            {
                return false;
            }
            // The next attempt is scheduled before invoking, so a handshake that does not bring
            // readiness is retried after 10; a throw shortens the wait to 5.
            _nextHandshake = now + 10;
            RaiseHandshake.Invoke(handshake, [default(ClientHandshake)]);
            return true;
        }
        catch
        {
            _nextHandshake = now + 5;
            return false;
        }
    }

    public void Register()
    {
        VNetwork.SendToServer(new RegistrationPacket());
    }

    public void RequestHistory(string sessionId)
    {
        VNetwork.SendToServer(new HistoryRequestPacket { ServerSessionId = sessionId });
    }

    public void RequestSources(SourceRequestPacket packet) => VNetwork.SendToServer(packet);

    public void Dispose()
    {
        // Removes the same delegate instance that was stored at construction.
        VNetwork.OnClientReady -= _ready;
        VNetwork.Unregister<PolicyPacket>();
        VNetwork.Unregister<EncounterPacket>();
        VNetwork.Unregister<EncounterCompletedPacket>();
        VNetwork.Unregister<SourceResponsePacket>();
    }
}
