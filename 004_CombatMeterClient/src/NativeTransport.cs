/*
 * Connects the client to the server's message bridge and turns its frames into typed packets.
 * `PollConnection` searches the entity worlds for the single local user entity at most once per
 * unit of `now` and fires the ready callback when it finds one. Until then `IsReady` is false, so
 * nothing is sent and every arriving frame is dropped. Incoming frames pass through the inbox
 * under the current channel id and reach the policy, encounter or source callback by packet type.
 * Outgoing packets are encoded with that channel and a rising serial.
 */
using BepInEx.Logging;
using CombatMeter.Runtime;
using CombatMeter.Shared;
using ProjectM.Network;
using Unity.Entities;

namespace CombatMeter.Client;

internal sealed class NativeTransport : IDisposable
{
    private readonly Action<PolicyPacket> _policy;
    private readonly Action<EncounterPacket> _encounter;
    private readonly Action<SourceResponsePacket> _sources;
    private readonly Action _ready;
    private readonly WireInbox _inbox = new();
    /// <summary>
    /// Null until a search finds a usable local user; `_user` is only meaningful while `_world` is
    /// set.
    /// </summary>
    private World? _world;
    private Entity _user;
    /// <summary>
    /// A Guid in "N" format, 32 hex digits, which both the inbox and the encoder key frames by.
    /// </summary>
    private string _channel = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Incremented before each send, so the first packet on a channel is numbered 1.
    /// </summary>
    private long _serial;
    private double _nextSearch;
    /// <summary>
    /// These two flags only keep the first-arrival log lines from repeating.
    /// </summary>
    private bool _receivedEncounter;
    private bool _receivedSources;

    public NativeTransport(Action<PolicyPacket> policy, Action<EncounterPacket> encounter,
        Action<SourceResponsePacket> sources, Action ready)
    {
        _policy = policy;
        _encounter = encounter;
        _sources = sources;
        _ready = ready;
        // Subscribed for the object's lifetime; `Dispose` removes the handler.
        MessageBridge.ClientReceived += Receive;
    }

    /// <summary>
    /// Checked anew on every call, so a destroyed world or removed entity turns it false at once.
    /// </summary>
    public bool IsReady => _world is { IsCreated: true } && _world.EntityManager.Exists(_user)
        && _world.EntityManager.HasComponent<User>(_user) && _world.EntityManager.HasComponent<NetworkId>(_user);

    public bool PollConnection(double now)
    {
        // True is returned only on the call that makes the connection ready, not while it stays
        // ready.
        if (IsReady) return false;
        // A world is still held but no longer ready, so the connection was lost: drop it and start
        // a fresh channel with the serial back at 0.
        if (_world is not null)
        {
            _world = null;
            _user = Entity.Null;
            _channel = Guid.NewGuid().ToString("N");
            _serial = 0;
            _inbox.Clear();
        }
        // Throttles searching, e.g. a failed search at 10.2 blocks the next until 11.2.
        if (now < _nextSearch) return false;
        _nextSearch = now + 1;
        foreach (var world in World.s_AllWorlds)
        {
            if (!world.IsCreated) continue;
            var manager = world.EntityManager;
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<LocalUser>(),
                ComponentType.ReadOnly<User>(), ComponentType.ReadOnly<NetworkId>());
            // Worlds with no matching entity or several are skipped.
            if (query.CalculateEntityCount() != 1) continue;
            var user = query.GetSingletonEntity();
            _world = world;
            _user = user;
            // The entity may still fail `IsReady`; undo the assignment and try the next world.
            if (!IsReady) { _world = null; continue; }
            Plugin.Instance.Log.LogInfo($"[CombatMeter:Transport] local user ready in {world.Name}");
            _ready();
            return true;
        }
        return false;
    }

    private void Receive(string frame)
    {
        if (!IsReady) return;
        // Anything decoded that is none of the three packet types is ignored.
        var value = _inbox.Receive(frame, _channel, false, UnityEngine.Time.realtimeSinceStartupAsDouble, out _);
        if (value is PolicyPacket policy) _policy(policy);
        else if (value is EncounterPacket encounter)
        {
            if (!_receivedEncounter) Plugin.Instance.Log.LogInfo(
                $"[CombatMeter:Transport] first encounter received; players={encounter.Encounter.Players.Length}; creatures={encounter.Encounter.Creatures.Length}");
            _receivedEncounter = true;
            _encounter(encounter);
        }
        else if (value is SourceResponsePacket sources)
        {
            if (!_receivedSources) Plugin.Instance.Log.LogInfo(
                $"[CombatMeter:Transport] first source response received; available={sources.Available}; sources={sources.Sources.Length}");
            _receivedSources = true;
            _sources(sources);
        }
    }

    private void Send<T>(T packet)
    {
        if (!IsReady) return;
        // One packet may encode to several frames, all carrying the same serial.
        foreach (var frame in WireCodec.Encode(_channel, ++_serial, packet))
            MessageBridge.SendClient(_world!, _user, frame);
    }

    public void Register()
    {
        // Each registration opens a fresh channel, so a reloaded server, which numbers its
        // messages from 1 again, is not taken for replays of the server before it.
        _channel = Guid.NewGuid().ToString("N");
        _inbox.Clear();
        Send(new RegistrationPacket());
    }

    public void RequestHistory(string sessionId) => Send(new HistoryRequestPacket { ServerSessionId = sessionId });
    public void RequestSources(SourceRequestPacket packet) => Send(packet);

    /// <summary>
    /// Removing the handler stops the static event from calling into this object once disposed.
    /// </summary>
    public void Dispose()
    {
        MessageBridge.ClientReceived -= Receive;
        _inbox.Clear();
        _world = null;
    }
}
