/*
 * Carries the meter's packets between server and clients over MessageBridge, with each player's
 * state keyed by platform id. Incoming frames are rate-limited per player, then decoded. A
 * registration sets the channel that all replies and later requests must use, and a matching
 * protocol version makes the player a subscriber. Flush drops state for players FindUser no longer
 * finds and pushes every active encounter each subscriber may observe. PublishFinal sends a
 * finished snapshot only to subscribers in the given audience.
 */
using CombatMeter.Runtime;
using CombatMeter.Shared;

namespace CombatMeter.Server;

internal sealed class NativeTransport : IDisposable
{
    /// <summary>
    /// Holds per-player state. Serial numbers outgoing packets, and Window with Requests counts
    /// incoming frames within a one-second span.
    /// </summary>
    private sealed class Peer
    {
        public long Serial;
        public double Window;
        public int Requests;
        public string Channel = "";
        public readonly WireInbox Inbox = new();
        /// <summary>
        /// Negative infinity lets the very first registration pass the two-second check.
        /// </summary>
        public double LastRegistration = double.NegativeInfinity;
    }

    private readonly ServerRuntime _runtime;
    internal int SubscriberCount => _subscribers.Count;
    private readonly HashSet<ulong> _subscribers = [];
    /// <summary>
    /// Time of each player's last history request, used to allow at most one per second.
    /// </summary>
    private readonly Dictionary<ulong, double> _historyRequested = [];
    /// <summary>
    /// Time of each player's last details request, used to allow one about every 0.48 seconds.
    /// </summary>
    private readonly Dictionary<ulong, double> _detailsRequested = [];
    private readonly Dictionary<ulong, Peer> _peers = [];
    private readonly Plugin _plugin;

    public NativeTransport(ServerRuntime runtime, Plugin plugin)
    {
        _runtime = runtime;
        _plugin = plugin;
        MessageBridge.ServerReceived += Receive;
    }

    private void Receive(Unity.Entities.EntityManager manager, Unity.Entities.Entity senderEntity, string frame)
    {
        var user = manager.GetComponentData<ProjectM.Network.User>(senderEntity);
        if (!user.IsConnected) return;
        if (!_peers.TryGetValue(user.PlatformId, out var peer))
        {
            // Once 128 players are tracked, frames from new players are dropped until Flush
            // removes gone ones.
            if (_peers.Count >= 128) return;
            _peers[user.PlatformId] = peer = new Peer();
        }
        double now = _runtime.Now;
        // The span restarts once a second has passed. A 13th frame within it is dropped before any
        // decoding.
        if (now - peer.Window >= 1) { peer.Window = now; peer.Requests = 0; }
        if (++peer.Requests > 12) return;

        var packet = peer.Inbox.Receive(frame, expectedChannel: null, serverbound: true, now, out var channel);
        if (packet is RegistrationPacket registration)
        {
            // Registrations less than two seconds apart are ignored. A registration that gets
            // through replaces the channel even if its protocol version is later refused.
            if (now - peer.LastRegistration < 2) return;
            peer.LastRegistration = now;
            peer.Channel = channel;
            Register(user, registration);
        }
        else if (channel == peer.Channel)
        {
            // Requests count only when they arrive on the channel of the latest registration.
            if (packet is HistoryRequestPacket history) History(user, history);
            else if (packet is SourceRequestPacket details) Details(user, details);
        }
    }

    private void SendPacket<T>(ProjectM.Network.User user, T packet)
    {
        // Nothing is sent before a registration sets the channel. Serial is incremented first, so
        // a player's first packet carries 1.
        if (!_peers.TryGetValue(user.PlatformId, out var peer) || peer.Channel.Length == 0) return;
        foreach (var frame in WireCodec.Encode(peer.Channel, ++peer.Serial, packet))
            MessageBridge.SendServer(_runtime.Manager, user, frame);
    }

    private void Register(ProjectM.Network.User sender, RegistrationPacket packet)
    {
        if (!sender.IsConnected) return;
        bool accepted = packet.ProtocolVersion == Protocol.Version;
        // The policy reply goes out whether the version matches or not, so a mismatched client
        // gets the reason. A mismatch also removes any earlier subscription.
        SendPacket(sender, _runtime.Policy(accepted, accepted ? "" : "CombatMeter protocol version does not match the server"));
        if (!accepted) { _subscribers.Remove(sender.PlatformId); return; }
        _subscribers.Add(sender.PlatformId);
        _plugin.Log.LogInfo($"[CombatMeter:Transport] client registration received; user={sender.PlatformId}; protocol={packet.ProtocolVersion}");
        // A new subscriber gets its backlog right away instead of waiting for the next Flush.
        SendHistory(sender);
    }

    private void History(ProjectM.Network.User sender, HistoryRequestPacket packet)
    {
        // A request carrying another session id than the tracker's current one is ignored.
        if (!_subscribers.Contains(sender.PlatformId) || packet.ProtocolVersion != Protocol.Version || packet.ServerSessionId != _runtime.Tracker.SessionId) return;
        double now = _runtime.Now;
        if (_historyRequested.TryGetValue(sender.PlatformId, out var at) && now - at < 1) return;
        _historyRequested[sender.PlatformId] = now;
        SendHistory(sender);
    }

    private void Details(ProjectM.Network.User sender, SourceRequestPacket packet)
    {
        if (!sender.IsConnected) return;
        if (!_subscribers.Contains(sender.PlatformId) || packet.ProtocolVersion != Protocol.Version || packet.ServerSessionId != _runtime.Tracker.SessionId) return;
        double now = _runtime.Now;
        if (_detailsRequested.TryGetValue(sender.PlatformId, out var at) && now - at < 0.48) return;
        _detailsRequested[sender.PlatformId] = now;
        // A failure here is logged, so it stops only this reply and does not reach the receive
        // callback.
        try { SendPacket(sender, _runtime.Tracker.Details(sender.PlatformId, packet, now)); }
        catch (Exception ex) { _plugin.Log.LogWarning("CombatMeter source delivery failed: " + ex.Message); }
    }

    private void SendHistory(ProjectM.Network.User user)
    {
        // History is reversed before sending. Active encounters are filtered by CanObserve, as in
        // Flush.
        foreach (var item in Enumerable.Reverse(_runtime.Tracker.History(user.PlatformId))) Send(user, item);
        foreach (var item in _runtime.Tracker.Active(_runtime.Now)) if (_runtime.Tracker.CanObserve(item.Id, user.PlatformId)) Send(user, item);
    }

    public void Flush(double now)
    {
        // The keys are copied to an array first so entries can be removed while looping.
        foreach (ulong platformId in _peers.Keys.Where(id => _runtime.FindUser(id) is null).ToArray())
        {
            _peers.Remove(platformId);
            _subscribers.Remove(platformId);
            _historyRequested.Remove(platformId);
            _detailsRequested.Remove(platformId);
        }
        // The active list is fetched once and shared by all subscribers in this pass.
        var active = _runtime.Tracker.Active(now);
        foreach (ulong id in _subscribers.ToArray())
        {
            var user = _runtime.FindUser(id);
            // This also clears subscribers that no longer have a peer entry but whose user is
            // gone.
            if (user is null) { _subscribers.Remove(id); _historyRequested.Remove(id); _detailsRequested.Remove(id); _peers.Remove(id); continue; }
            foreach (var item in active) if (_runtime.Tracker.CanObserve(item.Id, id)) Send(user.Value, item);
        }
    }

    public void PublishFinal(EncounterSnapshot snapshot, IReadOnlyCollection<ulong> audience)
    {
        foreach (ulong id in _subscribers.ToArray())
            if (audience.Contains(id) && _runtime.FindUser(id) is { } user) Send(user, snapshot);
    }

    private void Send(ProjectM.Network.User user, EncounterSnapshot snapshot)
    {
        try
        {
            // The status decides whether the client gets a live update or a completion packet.
            if (snapshot.Status == EncounterStatus.Active) SendPacket(user, new EncounterPacket { ServerSessionId = _runtime.Tracker.SessionId, Encounter = snapshot });
            else SendPacket(user, new EncounterCompletedPacket { ServerSessionId = _runtime.Tracker.SessionId, Encounter = snapshot });
        }
        catch (Exception ex) { _plugin.Log.LogWarning("CombatMeter packet delivery failed: " + ex.Message); }
    }

    public void Reset() { _subscribers.Clear(); _historyRequested.Clear(); _detailsRequested.Clear(); _peers.Clear(); }

    internal void NotifyReload()
    {
        // Each reachable subscriber is sent a refusing policy. Failures are logged only at debug
        // level, since the collector is going away.
        foreach (ulong id in _subscribers.ToArray()) if (_runtime.FindUser(id) is { } user)
        {
            try { SendPacket(user, _runtime.Policy(false, "CombatMeter collector reloading")); }
            catch (Exception ex) { _plugin.Log.LogDebug("Reload notification unavailable: " + ex.Message); }
        }
    }

    public void Dispose()
    {
        Reset();
        // Unhooking the handler stops late frames from reaching the cleared state.
        MessageBridge.ServerReceived -= Receive;
    }
}
