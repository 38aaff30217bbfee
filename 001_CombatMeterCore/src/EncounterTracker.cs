/*
 * Tracks combat encounters by opening fights by kind and key, routing deduplicated damage events
 * into them, and summing totals per player, per creature and per damage source. PvP and open-world
 * fights are found through shared entities or players; they are created on demand and merged when
 * one hit links several of them. Other kinds only take hits after Begin has opened a fight for the
 * hit's encounter key. Fights time out only inside Tick, which Record calls for each newly seen
 * event. Completion adds snapshots to a global history and to each audience member's history, and
 * raises both events; Details serves per-source breakdowns from active fights or from the
 * requester's own history.
 */
using CombatMeter.Shared;

namespace CombatMeter.Core;

public sealed class EncounterTracker
{
    /// <summary>
    /// Keyed by the fight's random Id, not its key, so lookups by kind and key scan every active
    /// fight.
    /// </summary>
    private readonly Dictionary<string, Fight> _active = [];
    /// <summary>
    /// Newest snapshot first, trimmed to Protocol.HistoryLimit entries.
    /// </summary>
    private readonly LinkedList<EncounterSnapshot> _history = new();
    /// <summary>
    /// Entries keep the live Fight as well as its snapshot, so Details can still read source
    /// breakdowns after the fight has finished.
    /// </summary>
    private readonly Dictionary<ulong, LinkedList<HistoryEntry>> _playerHistory = [];
    private readonly Dictionary<string, double> _seen = [];
    /// <summary>
    /// Insertion order for expiry, which only inspects the front; an entry leaves once it and every
    /// entry enqueued before it qualify.
    /// </summary>
    private readonly Queue<(string Id, double At)> _seenOrder = [];
    /// <summary>
    /// New for each tracker instance; Details rejects requests that carry any other session id.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public TrackingPolicy Policy { get; }
    public event Action<EncounterSnapshot>? Finished;
    public event Action<EncounterSnapshot, IReadOnlyCollection<ulong>>? FinishedForAudience;
    public int ActiveCount => _active.Count; public int HistoryCount => _history.Count; public int DeduplicationCount => _seen.Count;
    /// <summary>
    /// A timeout that is zero, negative, NaN or infinite throws, because Tick compares elapsed time
    /// against it.
    /// </summary>
    public EncounterTracker(TrackingPolicy? policy = null) { Policy = policy ?? new(); if (!double.IsFinite(Policy.TimeoutSeconds) || Policy.TimeoutSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(policy)); }

    public string? Begin(EncounterKind kind, string key, string label, double now, IEnumerable<Participant> roster)
    {
        // Returns null when the kind is disabled or the time is not finite.
        if (!Policy.EnabledModes.Contains(kind) || !double.IsFinite(now)) return null;
        var fight = _active.Values.FirstOrDefault(x => x.Kind == kind && x.Key == key);
        // Reusing an existing kind and key only adds to the roster; the label and start time stay
        // as they were.
        if (fight is not null) { foreach (var p in roster) AddPlayer(fight, p); return fight.Id; }
        fight = new() { Kind = kind, Key = key, Label = label, Start = now, Last = now };
        foreach (var p in roster) AddPlayer(fight, p);
        _active.Add(fight.Id, fight);
        return fight.Id;
    }
    public void AddParticipants(EncounterKind kind, string key, IEnumerable<Participant> roster)
    {
        var fight = _active.Values.FirstOrDefault(x => x.Kind == kind && x.Key == key);
        if (fight is null) return;
        foreach (var p in roster) AddPlayer(fight, p);
    }
    public void SetObservers(EncounterKind kind, string key, IEnumerable<ulong> observers)
    {
        var fight = _active.Values.FirstOrDefault(x => x.Kind == kind && x.Key == key);
        if (fight is null) return;
        // Replaces the whole observer set; observers can watch the active fight and join its
        // audience when it completes.
        fight.Observers.Clear(); fight.Observers.UnionWith(observers);
    }
    public string? Record(CombatEvent hit)
    {
        // Creature hits are only accepted as boss or open-world hits with a player victim and no
        // player attacker, so creature damage and player damage never mix in one event.
        if (!Policy.EnabledModes.Contains(hit.Kind) || !double.IsFinite(hit.Timestamp) || !double.IsFinite(hit.HealthDamage) || hit.HealthDamage < 0
            || hit.CreatureAttacker is { } badAttacker && (hit.Attacker is not null || hit.Victim is null || hit.Kind is not (EncounterKind.Boss or EncounterKind.OpenWorld) || string.IsNullOrWhiteSpace(badAttacker.Name) || !Enum.IsDefined(badAttacker.Kind)))
            return null;
        // Expiring first lets an id last seen more than 120 seconds before this timestamp be
        // accepted again.
        ExpireDeduplication(hit.Timestamp);
        // A duplicate id returns null with no totals changed; the id stays marked as seen even if
        // a later check rejects the hit.
        if (!_seen.TryAdd(hit.EventId, hit.Timestamp)) return null;
        _seenOrder.Enqueue((hit.EventId, hit.Timestamp));
        // Timing out before routing means a stale fight closes instead of absorbing the hit: with
        // a timeout of 30 and Last at 100, a hit at 140 completes that fight and opens a new one.
        Tick(hit.Timestamp);
        Fight fight;
        if (hit.Kind is EncounterKind.PvP or EncounterKind.OpenWorld)
        {
            // Ordered by Start so the oldest matching fight survives any merge.
            var matches = _active.Values.Where(x => x.Kind == hit.Kind
                && (x.Entities.Contains(hit.Target) || x.Entities.Contains(hit.Source)
                    || hit.Attacker is { } attacker && x.Players.ContainsKey(attacker.Id) || hit.Victim is { } victim && x.Players.ContainsKey(victim.Id))).OrderBy(x => x.Start).ToArray();
            var target = matches.FirstOrDefault();
            if (target is null)
            {
                // The random key never matches a later Begin or End, so this fight can only close
                // through a timeout.
                var id = Begin(hit.Kind, Guid.NewGuid().ToString("N"), hit.Kind == EncounterKind.PvP ? "World PvP" : "Open-world PvE", hit.Timestamp, []);
                target = _active[id!];
            }
            // Example: a hit touching fight A (start 10) and fight B (start 20) folds B into A,
            // and B is reported as Merged.
            foreach (var other in matches.Skip(1)) Merge(target, other, hit.Timestamp);
            fight = target;
        }
        else if (_active.Values.FirstOrDefault(x => x.Kind == hit.Kind && x.Key == hit.EncounterKey) is { } owner) fight = owner;
        else return null;
        if (hit.Timestamp < fight.Start) return null;
        // Math.Max keeps a late, out-of-order hit from moving Last backwards and hastening the
        // timeout.
        fight.Last = Math.Max(fight.Last, hit.Timestamp);
        // Both entities join the fight, so later hits touching either one route here.
        fight.Entities.Add(hit.Target); fight.Entities.Add(hit.Source);
        if (hit.Victim is { } victim) AddPlayer(fight, victim);
        if (hit.CreatureAttacker is { } creature)
        {
            // A creature's name and kind come from its first hit; its id string is
            // "Index:Version".
            if (!fight.Creatures.TryGetValue(creature.Entity, out var existing))
                fight.Creatures[creature.Entity] = existing = new() { EntityId = $"{creature.Entity.Index}:{creature.Entity.Version}", Name = creature.Name, Kind = creature.Kind };
            existing.Damage += hit.HealthDamage;
            // The "c:" and "p:" prefixes keep creature and player source keys apart; Details
            // builds the same keys.
            Sources(fight, "c:" + existing.EntityId).Record(hit.DamageSource, hit.HealthDamage, DamageTarget.Other);
        }
        else if (hit.Attacker is { } attacker)
        {
            var player = AddPlayer(fight, attacker); player.Damage += hit.HealthDamage;
            if (hit.TargetClass == DamageTarget.Boss) player.BossDamage += hit.HealthDamage;
            if (hit.TargetClass == DamageTarget.BossSummon) player.SummonDamage += hit.HealthDamage;
            Sources(fight, "p:" + attacker.Id).Record(hit.DamageSource, hit.HealthDamage, hit.TargetClass);
        }
        else { fight.Unknown += hit.HealthDamage; if (hit.TargetClass == DamageTarget.Boss) fight.UnknownBoss += hit.HealthDamage; }
        return fight.Id;
    }
    private static PlayerTotals AddPlayer(Fight fight, Participant player)
    { if (!fight.Players.TryGetValue(player.Id, out var p)) fight.Players.Add(player.Id, p = new() { PlayerId = player.Id }); p.Name = player.Name; p.Team = player.Team; return p; }
    private static SourceAccumulator Sources(Fight fight, string actor)
    { if (!fight.Sources.TryGetValue(actor, out var value)) fight.Sources[actor] = value = new(); return value; }
    private void Merge(Fight target, Fight source, double now)
    {
        // Merge adds every total from the source fight into the target and unions its entities and
        // observers.
        foreach (var p in source.Players.Values) { var q = AddPlayer(target, new(p.PlayerId, p.Name, p.Team)); q.Damage += p.Damage; q.BossDamage += p.BossDamage; q.SummonDamage += p.SummonDamage; }
        target.Last = Math.Max(target.Last, source.Last); target.Unknown += source.Unknown; target.UnknownBoss += source.UnknownBoss;
        foreach (var (entity, totals) in source.Creatures)
        {
            if (!target.Creatures.TryGetValue(entity, out var existing))
                target.Creatures[entity] = existing = new() { EntityId = totals.EntityId, Name = totals.Name, Kind = totals.Kind };
            existing.Damage += totals.Damage;
        }
        target.Entities.UnionWith(source.Entities);
        foreach (var (actor, totals) in source.Sources) Sources(target, actor).Merge(totals);
        target.Observers.UnionWith(source.Observers);
        // The merged fight leaves the active set and is reported through both events, but is added
        // to neither history.
        _active.Remove(source.Id); source.Status = EncounterStatus.Merged;
        var snapshot = Snapshot(source, now);
        snapshot.MergedInto = target.Id;
        Finished?.Invoke(snapshot); FinishedForAudience?.Invoke(snapshot, Audience(source));
    }
    public void End(EncounterKind kind, string key, double now, EncounterStatus status = EncounterStatus.Completed)
    { if (status is EncounterStatus.Active or EncounterStatus.Merged) throw new ArgumentOutOfRangeException(nameof(status)); var fight = _active.Values.FirstOrDefault(x => x.Kind == kind && x.Key == key); if (fight is not null) Complete(fight, now, status); }
    public void Tick(double now)
    {
        ExpireDeduplication(now);
        // Only PvP and open-world fights time out, and they end at their last hit: with Last 100
        // and a timeout of 30, Tick at 130 completes with an end time of 100. ToArray is needed
        // because Complete removes from _active.
        foreach (var fight in _active.Values.Where(x => x.Kind is EncounterKind.PvP or EncounterKind.OpenWorld).ToArray()) if (now - fight.Last >= Policy.TimeoutSeconds) Complete(fight, fight.Last, EncounterStatus.Completed);
    }
    private void Complete(Fight fight, double now, EncounterStatus status)
    {
        // The end time never falls before the last hit.
        _active.Remove(fight.Id); fight.Status = status; fight.End = Math.Max(now, fight.Last);
        var snapshot = Snapshot(fight, Math.Max(now, fight.Last)); _history.AddFirst(snapshot);
        while (_history.Count > Protocol.HistoryLimit) _history.RemoveLast();
        var audience = Audience(fight);
        foreach (var id in audience)
        {
            if (!_playerHistory.TryGetValue(id, out var entries)) _playerHistory[id] = entries = [];
            // Each player and observer in the audience gets the entry, trimmed to the same limit.
            entries.AddFirst(new HistoryEntry(snapshot, fight));
            while (entries.Count > Protocol.HistoryLimit) entries.RemoveLast();
        }
        Finished?.Invoke(snapshot); FinishedForAudience?.Invoke(snapshot, audience);
    }
    /// <summary>
    /// Each call advances every fight's Sequence through Snapshot.
    /// </summary>
    public EncounterSnapshot[] Active(double now) => _active.Values.Select(x => Snapshot(x, now)).ToArray();
    public EncounterSnapshot[] History(ulong playerId) => _playerHistory.TryGetValue(playerId, out var entries) ? entries.Select(x => x.Snapshot).ToArray() : [];
    /// <summary>
    /// Players and observers without duplicates.
    /// </summary>
    private static ulong[] Audience(Fight fight) => [.. fight.Players.Keys.Concat(fight.Observers).Distinct()];
    /// <summary>
    /// Only active fights can be observed; finished ones are reached through player history.
    /// </summary>
    public bool CanObserve(string id, ulong playerId) => _active.TryGetValue(id, out var fight) && (fight.Players.ContainsKey(playerId) || fight.Observers.Contains(playerId));
    public SourceResponsePacket Details(ulong requester, SourceRequestPacket request, double now)
    {
        var result = new SourceResponsePacket { ServerSessionId = SessionId, EncounterId = request.EncounterId, ActorKind = request.ActorKind, PlayerId = request.PlayerId, CreatureId = request.CreatureId, RequestId = request.RequestId, Reason = "Source details unavailable" };
        // Any failed check returns the prefilled result with its unavailable reason.
        if (request.ProtocolVersion != Protocol.Version || request.ServerSessionId != SessionId || string.IsNullOrEmpty(request.EncounterId) || request.EncounterId.Length > 64
            || request.RequestId <= 0 || !double.IsFinite(now) || !Enum.IsDefined(request.ActorKind)) return result;
        Fight? fight = null;
        if (CanObserve(request.EncounterId, requester)) fight = _active[request.EncounterId];
        else if (_playerHistory.TryGetValue(requester, out var entries)) fight = entries.FirstOrDefault(x => x.Snapshot.Id == request.EncounterId)?.Fight;
        if (fight is null) return result;
        var actor = request.ActorKind == DetailActorKind.Player ? "p:" + request.PlayerId : "c:" + request.CreatureId;
        if (request.ActorKind == DetailActorKind.Player)
        {
            if (!fight.Players.TryGetValue(request.PlayerId, out var player)) return result;
            result.ActorName = player.Name; result.Damage = player.Damage; result.BossDamage = player.BossDamage; result.SummonDamage = player.SummonDamage;
        }
        else
        {
            // CreatureId is matched against the "Index:Version" string built in Record.
            var creature = fight.Creatures.Values.FirstOrDefault(x => x.EntityId == request.CreatureId);
            if (creature is null) return result;
            result.ActorName = creature.Name; result.Damage = creature.Damage;
        }
        result.Available = true; result.Reason = ""; result.EncounterLabel = fight.Label; result.Kind = fight.Kind; result.Status = fight.Status;
        // Revision rises on every successful request; duration runs to now while active, otherwise
        // to End, and is clamped at zero.
        result.Revision = ++fight.DetailRevision; result.DurationSeconds = Math.Max(0, (fight.Status == EncounterStatus.Active ? now : fight.End) - fight.Start);
        result.Sources = fight.Sources.TryGetValue(actor, out var accumulator) ? accumulator.Snapshot() : [];
        return result;
    }
    /// <summary>
    /// Copies totals into new objects, so later hits do not change snapshots already handed out;
    /// EndedAt stays 0 while the fight is active.
    /// </summary>
    private static EncounterSnapshot Snapshot(Fight fight, double now) => new()
    {
        Id = fight.Id, Label = fight.Label, Kind = fight.Kind, Status = fight.Status, Sequence = ++fight.Sequence,
        StartedAt = fight.Start, EndedAt = fight.Status == EncounterStatus.Active ? 0 : now, DurationSeconds = Math.Max(0, now - fight.Start),
        UnknownDamage = fight.Unknown, UnknownBossDamage = fight.UnknownBoss,
        Creatures = [.. fight.Creatures.Values.Select(x => new CreatureTotals { EntityId = x.EntityId, Name = x.Name, Kind = x.Kind, Damage = x.Damage })],
        Players = [.. fight.Players.Values.Select(x => new PlayerTotals { PlayerId = x.PlayerId, Name = x.Name, Team = x.Team, Damage = x.Damage, BossDamage = x.BossDamage, SummonDamage = x.SummonDamage })],
    };
    private void ExpireDeduplication(double now)
    { while (_seenOrder.TryPeek(out var first) && (now - first.At > 120 || _seenOrder.Count > 65536)) { _seenOrder.Dequeue(); _seen.Remove(first.Id); } }
    /// <summary>
    /// Mutable state of one fight, shared by Record, Merge, Complete and Details.
    /// </summary>
    private sealed class Fight
    {
        public string Id = Guid.NewGuid().ToString("N"); public EncounterKind Kind; public string Key = "", Label = "";
        public EncounterStatus Status; public double Start, Last; public long Sequence, DetailRevision; public double End, Unknown, UnknownBoss;
        public readonly Dictionary<ulong, PlayerTotals> Players = []; public readonly Dictionary<EntityKey, CreatureTotals> Creatures = []; public readonly Dictionary<string, SourceAccumulator> Sources = [];
        public readonly HashSet<EntityKey> Entities = []; public readonly HashSet<ulong> Observers = [];
    }
    private sealed record HistoryEntry(EncounterSnapshot Snapshot, Fight Fight);
}
