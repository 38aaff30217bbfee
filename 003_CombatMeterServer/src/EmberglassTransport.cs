/*
 * Relays combat encounter snapshots from the server's tracker to clients that registered with
 * protocol version 3, keyed by platform id. Registration adds the sender to a subscriber set and
 * replays its history plus any active encounters it may observe. History and source-detail
 * requests must come from a subscriber with a matching version and tracker session id, and each is
 * throttled per user. Flush is driven from outside with a time to push active snapshots, and
 * PublishFinal sends a finished snapshot to the subscribers in an audience.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emberglass.API.Shared;
using ProjectM.Network;
using Stunlock.Core;
using CombatMeter.Shared;

namespace CombatMeter.Server;

internal sealed class EmberglassTransport : IDisposable
{
    private readonly ServerRuntime runtime;
    private readonly Plugin plugin;
    /// <summary>
    /// Built once, on first use, by reflecting over the public static PrefabGUID fields of a type
    /// in the VNetwork assembly. If that type is absent, the map stays empty. TryAdd keeps the
    /// first field name when two fields share a hash.
    /// </summary>
    private static readonly Lazy<Dictionary<int, string>> PrefabNames = new(() =>
    {
        var result = new Dictionary<int, string>();
        var type = typeof(Emberglass.API.Shared.VNetwork).Assembly.GetType("Emberglass.Resources.PrefabGUIDs");
        if (type == null) return result;
        foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            if (field.GetValue(null) is PrefabGUID guid) result.TryAdd(guid.GuidHash, field.Name);
        return result;
    });
    internal static string PrefabName(int hash) => PrefabNames.Value.TryGetValue(hash, out var name) ? name : "";
    private readonly HashSet<ulong> _subscribers = [];
    /// <summary>
    /// Holds the last accepted request time per platform id, in runtime.Now units. Flush and Reset
    /// clear these entries when a subscriber goes away.
    /// </summary>
    private readonly Dictionary<ulong, double> _historyRequested = new();
    private readonly Dictionary<ulong, double> _detailsRequested = new();
    internal int SubscriberCount => _subscribers.Count;
    public EmberglassTransport(ServerRuntime runtime, Plugin plugin)
    {
        this.runtime = runtime;
        this.plugin = plugin;
        VNetwork.RegisterServerbound<RegistrationPacket>(Register);
        VNetwork.RegisterServerbound<HistoryRequestPacket>(History);
        VNetwork.RegisterServerbound<SourceRequestPacket>(Details);
    }

    private void Register(User sender, RegistrationPacket packet)
    {
        if (!sender.IsConnected) return;
        // The policy reply goes out whether or not the version matches, so a rejected client still
        // gets the reason. A mismatched re-registration also drops an existing subscription.
        bool accepted = packet.ProtocolVersion == 3;
        VNetwork.SendToClient(sender, runtime.Policy(accepted,
            accepted ? "" : "CombatMeter protocol version does not match the server"));
        if (!accepted) { _subscribers.Remove(sender.PlatformId); return; }
        _subscribers.Add(sender.PlatformId);
        plugin.Log.LogInfo($"[CombatMeter:Transport] client registration received; user={sender.PlatformId}; protocol={packet.ProtocolVersion}");
        SendHistory(sender);
    }
    private void History(User sender, HistoryRequestPacket packet)
    {
        if (!_subscribers.Contains(sender.PlatformId) ||
            packet.ProtocolVersion != 3 ||
            packet.ServerSessionId != runtime.Tracker.SessionId) return;
        double now = runtime.Now;
        // Allows one replay per user per 1 unit of time. With last = 10.0, a request at now = 10.5
        // is ignored and one at 11.0 is served. Ignored requests do not move the stamp.
        if (_historyRequested.TryGetValue(sender.PlatformId, out double last) && now - last < 1) return;
        _historyRequested[sender.PlatformId] = now;
        SendHistory(sender);
    }
    private void Details(User sender, SourceRequestPacket packet)
    {
        if (!sender.IsConnected || !_subscribers.Contains(sender.PlatformId) ||
            packet.ProtocolVersion != 3 ||
            packet.ServerSessionId != runtime.Tracker.SessionId) return;
        double now = runtime.Now;
        // Uses the same throttle with a 0.48 gap. An exception from building or sending the
        // details is logged as a warning and does not reach the caller.
        if (_detailsRequested.TryGetValue(sender.PlatformId, out double last) && now - last < 0.48) return;
        _detailsRequested[sender.PlatformId] = now;
        try { VNetwork.SendToClient(sender, runtime.Tracker.Details(sender.PlatformId, packet, now)); }
        catch (Exception exception) { plugin.Log.LogWarning($"CombatMeter source delivery failed: {exception.Message}"); }
    }
    private void SendHistory(User user)
    {
        // Sends the tracker's history for this user in reverse of the order it returns, then the
        // active encounters the user can observe.
        foreach (var historical in runtime.Tracker.History(user.PlatformId).AsEnumerable().Reverse())
            Send(user, historical);
        foreach (var active in runtime.Tracker.Active(runtime.Now))
            if (runtime.Tracker.CanObserve(active.Id, user.PlatformId))
                Send(user, active);
    }
    public void Flush(double now)
    {
        if (!VNetwork.IsReady) return;
        EncounterSnapshot[] active = runtime.Tracker.Active(now);
        // Iterates over a copy because the loop may remove ids from the set it walks.
        foreach (var id in _subscribers.ToArray())
        {
            User user;
            // A subscriber that FindUser no longer resolves loses all three entries, so its
            // throttle stamps do not linger.
            if (runtime.FindUser(id) is {} resolved) user = resolved; else { _subscribers.Remove(id); _historyRequested.Remove(id); _detailsRequested.Remove(id); continue; }
            foreach (var snapshot in active)
                if (runtime.Tracker.CanObserve(snapshot.Id, id))
                    Send(user, snapshot);
        }
    }
    public void PublishFinal(EncounterSnapshot snapshot, IReadOnlyCollection<ulong> audience)
    {
        if (!VNetwork.IsReady) return;
        foreach (var id in _subscribers.ToArray())
            if (audience.Contains(id) && runtime.FindUser(id) is {} user) Send(user, snapshot);
    }
    private void Send(User user, EncounterSnapshot snapshot)
    {
        try
        {
            // Active snapshots go as EncounterPacket, and every other status goes as
            // EncounterCompletedPacket.
            if (snapshot.Status == EncounterStatus.Active)
                VNetwork.SendToClient(user, new EncounterPacket { ServerSessionId = runtime.Tracker.SessionId, Encounter = snapshot });
            else
                VNetwork.SendToClient(user, new EncounterCompletedPacket { ServerSessionId = runtime.Tracker.SessionId, Encounter = snapshot });
        }
        catch (Exception exception) { plugin.Log.LogWarning($"CombatMeter packet delivery failed: {exception.Message}"); }
    }
    public void Reset()
    {
        _subscribers.Clear();
        _historyRequested.Clear();
        _detailsRequested.Clear();
    }
    internal void NotifyReload()
    {
        // Tells each resolvable subscriber that the collector is reloading through a rejecting
        // policy. The subscriber set is left unchanged.
        foreach (var id in _subscribers.ToArray())
            if (runtime.FindUser(id) is { } resolved)
                try { VNetwork.SendToClient(resolved, runtime.Policy(false, "CombatMeter collector reloading")); }
                catch (Exception exception) { plugin.Log.LogDebug($"Reload notification unavailable: {exception.Message}"); }
    }
    public void Dispose()
    {
        Reset();
        VNetwork.Unregister<RegistrationPacket>();
        VNetwork.Unregister<HistoryRequestPacket>();
        VNetwork.Unregister<SourceRequestPacket>();
    }
}
