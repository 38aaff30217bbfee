/*
 * Turns live health changes in the game's server world into combat events and sorts them into
 * duels, castle arenas, V Blood boss fights, PvP and open-world fights. EnsureWorld finds the
 * world named "Server" and creates the queries, source resolver and EncounterTracker; after a
 * world loss ResetWorld clears all of it, and the next EnsureWorld builds it again. Each hooked
 * health operation arrives as a BeforeHealth/AfterHealth pair that shares the _healthSources
 * stack, and AfterHealth records the measured damage with the tracker. Tick polls contests and
 * bosses on the snapshot interval, then flushes the transport. Owner-chain walks fill several
 * caches, and Tick prunes them every ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatMeter.Core;
using CombatMeter.Runtime;
using CombatMeter.Shared;
using BepInEx.Configuration;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Behaviours;
using ProjectM.Contest;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace CombatMeter.Server;

/// <summary>
/// Holds per-world state that is valid only while _world is set; every public entry point calls
/// EnsureWorld before touching entities.
/// </summary>
sealed class ServerRuntime : IDisposable {
    /// <summary>
    /// Counts each BeforeHealth call, including calls made before the world is ready.
    /// </summary>
    internal long HealthHookCalls { get; private set; }
    /// <summary>
    /// Counts events that Tracker.Record accepted, shown by a non-null return.
    /// </summary>
    internal long RoutedDamageEvents { get; private set; }
    /// <summary>
    /// Counts AfterHealth calls that had a before-value and a target that still has Health, whether
    /// or not the event is later routed.
    /// </summary>
    public long CapturedHealthChanges { get; private set; }

    private readonly Plugin _plugin;
    /// <summary>
    /// One enable switch per EncounterKind. They are read only when EnsureWorld builds a tracker,
    /// so a change applies after the next world reset.
    /// </summary>
    private readonly Dictionary<EncounterKind, ConfigEntry<bool>> _modes = new();
    private readonly ConfigEntry<double> _timeout;
    private readonly ConfigEntry<bool> _audit;
    /// <summary>
    /// Holds a placeholder tracker with a null policy until EnsureWorld replaces it with a
    /// configured one.
    /// </summary>
    internal EncounterTracker Tracker { get; private set; } = new(null);
    internal NativeTransport Transport { get; }
    private World _world;
    private EntityManager _manager;
    internal EntityManager Manager => _manager;

    private DamageSourceResolver _sources;
    private EntityQuery _contestQuery, _userQuery, _bossQuery, _timeQuery, _finishedQuery, _cancelledQuery, _spawnQuery, _buffQuery;
    private readonly OwnershipCache _ownership = new();
    /// <summary>
    /// Maps every entity visited on a creature owner walk to the creature found, with the time of
    /// the last lookup used for the 120-second pruning.
    /// </summary>
    private readonly Dictionary<EntityKey, (CreatureParticipant Participant, double LastSeen)> _creatureOrigins = new();
    private readonly Dictionary<int, string> _prefabNames = new();
    /// <summary>
    /// V Blood entities with an open boss encounter. PollBosses removes them when they die or go
    /// back to their start position.
    /// </summary>
    private readonly Dictionary<EntityKey, Entity> _bosses = new();
    /// <summary>
    /// Caches the boss found at the top of an entity's owner or minion chain. Only positive results
    /// are stored.
    /// </summary>
    private readonly Dictionary<EntityKey, EntityKey> _bossOwners = new();
    /// <summary>
    /// Maps a contest entity to the encounter it currently feeds. The key carries the contest's
    /// ActiveId, so a reused entity can be told apart.
    /// </summary>
    private readonly Dictionary<EntityKey, (EncounterKind Kind, string Key)> _contests = new();
    /// <summary>
    /// Maps a contestant's character entity to its contest and team. PollContests rebuilds it on
    /// every poll.
    /// </summary>
    private readonly Dictionary<EntityKey, (EncounterKind Kind, string Key, int Team)> _contestPlayers = new();
    /// <summary>
    /// Holds one entry per health operation in progress. BeforeHealth always pushes one before any
    /// early return, and AfterHealth always pops one, so nested operations stay paired.
    /// </summary>
    private readonly Stack<DamageSource> _healthSources = new();
    /// <summary>
    /// The schedules hold server-time deadlines, except _nextErrorLog, which uses Unity real time.
    /// _serial makes each combat event id unique.
    /// </summary>
    private double _nextPush, _nextPrune; private long _serial; private double _nextErrorLog; private bool _clockReady; private double _nextDiagnostics;
    /// <summary>
    /// Reads the ServerTime singleton, which needs exactly one match. EnsureWorld checks for that
    /// before callers use the time, and the value is 0 when no world exists.
    /// </summary>
    internal double Now => _world is { IsCreated: true } ? _timeQuery.GetSingleton<ServerTime>().Time : 0;
    /// <summary>
    /// Binds one default-on switch per encounter kind, a timeout clamped to 1–120 seconds (default
    /// 10), and the audit logging flag.
    /// </summary>
    public ServerRuntime(Plugin plugin) {
        _plugin = plugin;
        foreach (EncounterKind kind in Enum.GetValues<EncounterKind>())
            _modes[kind] = plugin.Config.Bind("Tracking", kind.ToString(), true, "Collect this encounter type. Client visibility settings cannot enable server-disabled tracking.");
        _timeout = plugin.Config.Bind("Tracking", "CombatTimeoutSeconds", 10d, new ConfigDescription("Quiet period that ends ordinary PvP/PvE segments. The idle tail is excluded from DPS.", new AcceptableValueRange<double>(1, 120)));
        _audit = plugin.Config.Bind("Diagnostics", "LogResolvedDamage", false, "Log each measured target health delta for real-game verification. Leave off for normal play.");
        Transport = new(this, plugin);
    }

    /// <summary>
    /// Returns true only when a server world is bound and its clock can be read.
    /// </summary>
    private bool EnsureWorld() {
        // A world that was destroyed leaves stale queries and cached entities behind, so
        // ResetWorld drops everything before a new world is looked for.
        if (_world is { IsCreated: false }) ResetWorld();
        if (_world is not null) return _timeQuery.CalculateEntityCount() == 1;
        // Picks the first created world whose name equals "Server", ignoring case.
        foreach (var candidate in World.s_AllWorlds) {
            if (!candidate.IsCreated || !candidate.Name.Equals("Server", StringComparison.OrdinalIgnoreCase)) continue;
            _world = candidate;
            _manager = candidate.EntityManager;
            _sources = new(candidate);
            _contestQuery = Query<ContestInstance>();
            _userQuery = Query<User>();
            _bossQuery = Query<VBloodUnit>();
            // IncludeSystems lets the query match ServerTime when it sits on a system entity.
            _timeQuery = _manager.CreateEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<ServerTime>() }, Options = EntityQueryOptions.IncludeSystems });
            _finishedQuery = Query<ContestInstance.FinishedEvent>();
            _cancelledQuery = Query<ContestInstance.CancelledEvent>();
            // Matches freshly spawned entities that have an owner, so owner links are recorded
            // while the spawn tag is still present.
            _spawnQuery = _manager.CreateEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<SpawnTag>(), ComponentType.ReadOnly<EntityOwner>() }, Options = EntityQueryOptions.IncludeSpawnTag });
            _buffQuery = _manager.CreateEntityQuery(new[] { ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<EntityOwner>() });
            // Builds the tracker's policy from the config values as they stand now and subscribes
            // to finished encounters. ResetWorld removes that subscription.
            Tracker = new(new TrackingPolicy { EnabledModes = _modes.Where(x => x.Value.Value).Select(x => x.Key).ToHashSet(), TimeoutSeconds = _timeout.Value });
            Tracker.FinishedForAudience += OnFinished;
            _plugin.Log.LogInfo($"CombatMeter server world ready; session={Tracker.SessionId}; snapshot interval=250ms.");
            return _timeQuery.CalculateEntityCount() == 1;
        }
        return false;
    }
    /// <summary>
    /// The options also match entities still tagged as spawning or being destroyed, so contests and
    /// bosses in those states are not missed.
    /// </summary>
    private EntityQuery Query<T>() where T : struct => _manager.CreateEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<T>() }, Options = EntityQueryOptions.IncludeSpawnTag | EntityQueryOptions.IncludeDestroyTag });
    /// <summary>
    /// Rejects Entity.Null and entities that no longer exist before checking the component, so a
    /// Read after a true Has is valid. Read itself does no checks.
    /// </summary>
    private bool Has<T>(Entity entity) where T : struct => entity != Entity.Null && _manager.Exists(entity) && _manager.HasComponent<T>(entity);
    private T Read<T>(Entity entity) where T : struct => _manager.GetComponentData<T>(entity);
    /// <summary>
    /// Pairs index and version, so a recycled index with a new version gives a different key.
    /// </summary>
    private static EntityKey Key(Entity entity) => new(entity.Index, entity.Version);
    /// <summary>
    /// Any exception is caught here, so one failing pass does not stop later ticks.
    /// </summary>
    internal void Tick() {
        try {
            if (!EnsureWorld()) return;
            double now = Now;
            // Writes counter diagnostics at most every 15 seconds of server time, and only while
            // audit logging is on.
            if (_audit.Value && now >= _nextDiagnostics) {
                _nextDiagnostics = now + 15;
                _plugin.Log.LogInfo($"[CombatMeter:Diagnostics] healthJobCalls={RuntimeHost.HealthJobCalls}; healthHookCalls={HealthHookCalls}; captured={CapturedHealthChanges}; routed={RoutedDamageEvents}; active={Tracker.ActiveCount}; subscribers={Transport.SubscriberCount}");
            }
            if (!_clockReady) {
                _clockReady = true;
                _plugin.Log.LogInfo($"CombatMeter collector ticking; native server time={now:R}; V Blood entities={_bossQuery.CalculateEntityCount()}.");
            }
            // Spawn ownership and contest end events are handled on every tick. The rest waits for
            // the snapshot deadline below.
            CaptureSpawnOwnership(now);
            PollEndEvents(now);
            if (now < _nextPush) return;
            // Runs once per Protocol.SnapshotInterval. Contests and bosses are polled before
            // Tracker.Tick, so encounters begun or ended in this pass are already applied when the
            // transport flushes.
            _nextPush = now + Protocol.SnapshotInterval; PollContests(now); PollBosses(now); Tracker.Tick(now); Transport.Flush(now);
            if (now >= _nextPrune) {
                // Every 10 seconds, ownership entries and creature origins older than 120 seconds
                // are dropped, along with boss-owner links whose boss entity no longer exists.
                _nextPrune = now + 10; _ownership.Prune(now, 120); _sources?.Prune(now);
                foreach (var key in _creatureOrigins.Where(x => now - x.Value.LastSeen > 120).Select(x => x.Key).ToArray()) _creatureOrigins.Remove(key);
                foreach (var key in _bossOwners.Keys.Where(x => !Exists(x)).ToArray()) _bossOwners.Remove(key);
            }
        } catch (Exception e) {
            // Limits error logging to one message per 10 real seconds; exceptions in between are
            // swallowed.
            if (UnityEngine.Time.realtimeSinceStartupAsDouble < _nextErrorLog) return;
            _nextErrorLog = UnityEngine.Time.realtimeSinceStartupAsDouble + 10;
            _plugin.Log.LogError($"CombatMeter update failed: {e}");
        }
    }
    private bool Exists(EntityKey key) => _manager.Exists(new() { Index = key.Index, Version = key.Version });

    /// <summary>
    /// Records each owned spawn's owner link and fills the player, creature, boss and damage-source
    /// caches while the spawn is still tagged.
    /// </summary>
    private void CaptureSpawnOwnership(double now) {
        using var entities = _spawnQuery.ToEntityArrayAccessor(Allocator.Temp);
        foreach (var entity in entities) {
            _ownership.ObserveOwner(Key(entity), Key(Read<EntityOwner>(entity).Owner), now);
            ResolvePlayer(entity); ResolveCreature(entity); TryBossOwner(entity, out _);
            // A failure in the source resolver only loses that spawn's source data; the caches
            // filled above are kept.
            try { _sources?.Observe(entity, now); } catch (Exception e) { _plugin.Log.LogDebug($"CombatMeter spawn source unavailable: {e.Message}"); }
        }
    }

    /// <summary>
    /// Returns only a connected user. Returns null when no user matches or the world is not ready.
    /// </summary>
    internal User? FindUser(ulong id) {
        if (!EnsureWorld()) return null;
        using var users = _userQuery.ToComponentDataArrayAccessor<User>(Allocator.Temp);
        foreach (var user in users) if (user.PlatformId == id && user.IsConnected) return user;
        return null;
    }
    /// <summary>
    /// Gives clients the policy of the live tracker, not the current config values.
    /// </summary>
    internal PolicyPacket Policy(bool accepted, string reason = "") => new() {
        Accepted = accepted, Reason = reason, ServerSessionId = Tracker.SessionId,
        EnabledModes = Tracker.Policy.EnabledModes.ToArray(), CombatTimeoutSeconds = Tracker.Policy.TimeoutSeconds
    };

    /// <summary>
    /// Walks up EntityOwner links for at most 32 steps, recording each link. The walk stops at a
    /// PlayerCharacter that has a valid User, or at a self-owned or ownerless entity. The answer
    /// then comes from _ownership, so links recorded earlier can resolve a source whose chain is
    /// broken now.
    /// </summary>
    private Participant? ResolvePlayer(Entity source) {
        var current = source;
        for (int depth = 0; depth < 32 && current != Entity.Null; depth++) {
            if (!_manager.Exists(current)) break;
            if (Has<PlayerCharacter>(current)) {
                var character = Read<PlayerCharacter>(current);
                if (!Has<User>(character.UserEntity)) break;
                var user = Read<User>(character.UserEntity);
                var participant = new Participant(user.PlatformId, character.Name.ToString());
                _ownership.ObservePlayer(Key(current), participant, Now);
                break;
            }
            if (!Has<EntityOwner>(current)) break;
            var owner = Read<EntityOwner>(current).Owner;
            // A self-owned entity would keep the walk on the same entity until the depth limit, so
            // the walk stops here.
            if (owner == current) break;
            _ownership.ObserveOwner(Key(current), Key(owner), Now);
            current = owner;
        }
        return _ownership.Resolve(Key(source), Now);
    }

    /// <summary>
    /// Returns the target's health before a damaging change, or null when AfterHealth should skip
    /// the change.
    /// </summary>
    internal float? BeforeHealth(StatChangeEvent change) {
        // Pushes before any early return so the pop in AfterHealth always has a matching entry.
        // The Unknown entry is replaced once a source is resolved.
        _healthSources.Push(DamageSource.Unknown);
        HealthHookCalls++;
        if (HealthHookCalls == 1) _plugin.Log.LogInfo("CombatMeter native health hook observed its first operation.");
        if (!EnsureWorld()) return null;
        if (_audit.Value) _plugin.Log.LogInfo($"[CombatMeter:HealthOperation] source={change.Source.Index}:{change.Source.Version} target={change.Entity.Index}:{change.Entity.Version} type={change.StatType} change={change.Change:R} hasHealth={Has<Health>(change.Entity)}");
        // Applies contest end events before the hit is classified. EndContestId then removes that
        // contest's rows from _contestPlayers.
        PollEndEvents(Now);
        // A zero or positive change, such as a heal, is not damage; damage arrives negative, for
        // example -35.
        if (change.Change >= 0 || !Has<Health>(change.Entity)) return null;
        try {
            var resolved = _sources?.Resolve(change, Now) ?? DamageSource.Unknown;
            // Replaces the Unknown entry pushed above. If the resolver throws, Unknown stays on
            // the stack.
            if (_healthSources.Count > 0) _healthSources.Pop();
            _healthSources.Push(resolved);
        } catch (Exception e) { _plugin.Log.LogDebug($"CombatMeter damage source unavailable: {e.Message}"); }
        // Fills the ownership and creature caches from the source now, so the lookups in
        // AfterHealth can fall back on cached results.
        ResolvePlayer(change.Source);
        ResolveCreature(change.Source);
        var health = Read<Health>(change.Entity);
        // A target that is already dead or at zero health gives null, so finishing blows on
        // corpses are not counted.
        return health.IsDead || health.Value <= 0 ? null : health.Value;
    }

    /// <summary>
    /// Measures the real health loss and decides which encounter, if any, the hit belongs to.
    /// </summary>
    internal void AfterHealth(StatChangeEvent change, float? before) {
        // Pops before the early return below, keeping the stack paired with the push in
        // BeforeHealth.
        var source = _healthSources.TryPop(out var resolved) ? resolved : DamageSource.Unknown;
        if (!before.HasValue || !Has<Health>(change.Entity)) return;
        float after = Read<Health>(change.Entity).Value;
        double amount = ResolvedHealthDamage.Between(before.Value, after);
        CapturedHealthChanges++;
        if (_audit.Value) _plugin.Log.LogInfo($"[CombatMeter:ResolvedDamage] source={change.Source.Index}:{change.Source.Version} target={change.Entity.Index}:{change.Entity.Version} before={before.Value:R} after={after:R} amount={amount:R} change={change.Change:R} reason={change.Reason}");
        var player = ResolvePlayer(change.Source);
        var target = ResolvePlayer(change.Entity);
        // A creature source is looked up only when no player owns the source.
        var sourceCreature = player is null ? ResolveCreature(change.Source) : null;
        var now = Now;
        var targetEntity = Key(change.Entity); var sourceEntity = Key(change.Source);
        EncounterKind kind;
        string? contestKey = null;
        DamageTarget targetRole = DamageTarget.Other;
        // A hit on a contestant counts only if the attacker is a player in the same contest. Both
        // teams are then taken from the contest rows, not from the resolved participants.
        if (_contestPlayers.TryGetValue(targetEntity, out var contest)) {
            if (player is null || !TryContestForPlayer(player.Value.Id, contest.Key, out var actual)) return;
            player = player.Value with { Team = actual.Team };
            if (target is { } t) target = t with { Team = contest.Team };
            kind = contest.Kind; contestKey = contest.Key;
        } else if (target is { } victim) {
            if (player is { } p) {
                // Damage a player does to themselves is not recorded.
                if (victim.Id == p.Id) return;
                kind = EncounterKind.PvP;
            }
            else if (sourceCreature is { Boss: { } sourceBoss }) {
                var boss = new Entity { Index = sourceBoss.Index, Version = sourceBoss.Version };
                if (!Has<Health>(boss)) return;
                var bossHealth = Read<Health>(boss);
                if (bossHealth.IsDead || bossHealth.Value <= 0) return;
                BeginBoss(boss, now, target);
                kind = EncounterKind.Boss; contestKey = BossKey(boss);
            }
            else {
                // Damage to a player from a source that resolves to neither a player nor a
                // creature is dropped.
                if (!sourceCreature.HasValue) return;
                kind = EncounterKind.OpenWorld;
            }
        } else {
            if (TryBossOwner(change.Entity, out var boss)) {
                // Damage to a boss or its summons from a creature that no player owns is ignored.
                if (player is null && sourceCreature.HasValue) return;
                kind = EncounterKind.Boss; contestKey = BossKey(boss);
                // The role is Boss only when the hit target is the V Blood entity itself; anything
                // else under the boss is a summon.
                targetRole = Key(boss) == targetEntity ? DamageTarget.Boss : DamageTarget.BossSummon;
                BeginBoss(boss, now, player);
            }
            else {
                // Player damage to things that are not players counts as open-world only for
                // moving targets that do not yield resources when hit.
                if (!player.HasValue || !Has<Movement>(change.Entity) || Has<YieldResourcesOnDamageTaken>(change.Entity)) return;
                kind = EncounterKind.OpenWorld;
            }
        }
        // The id joins source key, target key and a rising serial, so two hits between the same
        // pair stay distinct. A creature attacker is attached only when a player was hit by a
        // non-player.
        if (Tracker.Record(new CombatEvent($"{sourceEntity}:{targetEntity}:{++_serial}", now, sourceEntity, targetEntity, player, target, amount,
            kind, contestKey, targetRole, target.HasValue && player is null ? sourceCreature : null, source)) is not null) RoutedDamageEvents++;
        if (_audit.Value && amount > 0) _plugin.Log.LogInfo($"[CombatMeter:DamageSource] source={source.Id} name={source.Name} statEntity={change.StatChangeEntity.Index}:{change.StatChangeEntity.Version} amount={amount:R}");
        // A killing blow on the boss itself ends its encounter as Completed at once, without
        // waiting for the next boss poll.
        if (kind == EncounterKind.Boss && targetRole == DamageTarget.Boss && after <= 0) {
            Tracker.End(kind, contestKey!, now, EncounterStatus.Completed); _bosses.Remove(targetEntity);
        }
    }

    /// <summary>
    /// Finds the combat unit behind a source by walking owners and returns null if a player
    /// character is reached first. Results are cached per visited entity.
    /// </summary>
    private CreatureParticipant? ResolveCreature(Entity source) {
        var key = Key(source);
        // A cache hit refreshes the last-seen time, so the creature survives pruning while it
        // keeps dealing damage.
        if (_creatureOrigins.TryGetValue(key, out var existing)) { _creatureOrigins[key] = (existing.Participant, Now); return existing.Participant; }
        var current = source; var seen = new HashSet<EntityKey>();
        // The seen set stops owner cycles, and the count check limits the walk to 32 entities.
        while (_manager.Exists(current) && seen.Add(Key(current)) && seen.Count <= 32) {
            if (Has<PlayerCharacter>(current)) break;
            // Counts as a combat unit when it has Health plus Movement, VBloodUnit or UnitStats,
            // and does not yield resources when damaged.
            if (Has<Health>(current) && (Has<Movement>(current) || Has<VBloodUnit>(current) || Has<UnitStats>(current)) && !Has<YieldResourcesOnDamageTaken>(current)) {
                var isBoss = TryBossOwner(current, out var boss);
                // A V Blood unit is Boss; a unit whose chain leads to a V Blood unit is
                // BossSummon; any other is Monster.
                var kind = Has<VBloodUnit>(current) ? CreatureKind.Boss : isBoss ? CreatureKind.BossSummon : CreatureKind.Monster;
                var participant = new CreatureParticipant(Key(current), CreatureName(current, kind), kind, isBoss ? Key(boss) : null);
                // Every entity on the walk, such as a projectile and its caster, maps to the same
                // creature.
                foreach (var item in seen) _creatureOrigins[item] = (participant, Now);
                return participant;
            }
            current = Has<EntityOwner>(current) ? Read<EntityOwner>(current).Owner : Entity.Null;
        }
        return null;
    }
    /// <summary>
    /// Uses the nameable name first, then a readable prefab name, then a generic label for the
    /// kind.
    /// </summary>
    private string CreatureName(Entity entity, CreatureKind kind) {
        if (Has<NameableInteractable>(entity) && Read<NameableInteractable>(entity).Name.ToString() is var name && !string.IsNullOrWhiteSpace(name)) return name;
        if (Has<PrefabGUID>(entity)) {
            var guid = Read<PrefabGUID>(entity);
            // The prefab name map is built once from the spawnable names. If the prefab system is
            // missing, the map stays empty and the build is tried again on the next call.
            if (_prefabNames.Count == 0) {
                var prefabs = _world.GetExistingSystemManaged<PrefabCollectionSystem>();
                if (prefabs is not null) foreach (var pair in prefabs.SpawnableNameToPrefabGuidDictionary)
                    _prefabNames[pair.Value.GuidHash] = pair.Key.Replace("CHAR_", "").Replace("_VBlood", "").Replace("_", " ");
            }
            if (_prefabNames.TryGetValue(guid.GuidHash, out var mapped)) return mapped;
        }
        return kind == CreatureKind.Boss ? "V Blood boss" : kind == CreatureKind.BossSummon ? "Boss summon" : "Monster";
    }

    /// <summary>
    /// Scans the contest rows with this key and succeeds when one of their characters resolves to
    /// the given platform id.
    /// </summary>
    private bool TryContestForPlayer(ulong id, string contestKey, out (EncounterKind Kind, string Key, int Team) result) {
        foreach (var row in _contestPlayers) {
            if (row.Value.Key != contestKey) continue;
            var entity = new Entity { Index = row.Key.Index, Version = row.Key.Version };
            if (ResolvePlayer(entity) is { } player && player.Id == id) { result = row.Value; return true; }
        }
        result = default; return false;
    }
    /// <summary>
    /// Uses index and version, so a boss entity that is recycled starts a separate encounter.
    /// </summary>
    private string BossKey(Entity boss) => $"boss:{boss.Index}:{boss.Version}";
    /// <summary>
    /// Called on each qualifying hit and each boss poll, so the same boss key is begun many times
    /// while the fight lasts.
    /// </summary>
    private void BeginBoss(Entity boss, double now, Participant? player) {
        _bosses[Key(boss)] = boss;
        var name = Has<NameableInteractable>(boss) ? Read<NameableInteractable>(boss).Name.ToString() : "V Blood encounter";
        if (string.IsNullOrWhiteSpace(name)) name = "V Blood encounter";
        Tracker.Begin(EncounterKind.Boss, BossKey(boss), name, now, player is null ? Array.Empty<Participant>() : new[] { player.Value });
    }
    /// <summary>
    /// Looks for a V Blood unit by following EntityOwner links, or Minion spawn targets when there
    /// is no owner, for at most 32 steps with a cycle guard.
    /// </summary>
    private bool TryBossOwner(Entity entity, out Entity boss) {
        var key = Key(entity);
        // A cached boss is trusted only while its entity still exists.
        if (_bossOwners.TryGetValue(key, out var cached) && Exists(cached)) { boss = new() { Index = cached.Index, Version = cached.Version }; return true; }
        var current = entity; var seen = new HashSet<EntityKey>();
        for (int depth = 0; depth < 32 && _manager.Exists(current) && seen.Add(Key(current)); depth++) {
            if (Has<VBloodUnit>(current)) { boss = current; _bossOwners[key] = Key(current); return true; }
            if (Has<EntityOwner>(current)) current = Read<EntityOwner>(current).Owner;
            else if (Has<Minion>(current)) current = Read<Minion>(current).SpawnEventTarget;
            else break;
        }
        boss = Entity.Null; return false;
    }
    /// <summary>
    /// Starts encounters for V Blood units that fight with players on their aggro list, then ends
    /// tracked bosses that died or went back to their start position.
    /// </summary>
    private void PollBosses(double now) {
        using var entities = _bossQuery.ToEntityArrayAccessor(Allocator.Temp);
        foreach (var entity in entities) {
            if (Has<Health>(entity) && !Read<Health>(entity).IsDead && Read<Health>(entity).Value > 0 && Has<BehaviourTreeState>(entity)
                && Read<BehaviourTreeState>(entity).Value == GenericEnemyState.Combat && _manager.HasBuffer<AggroBuffer>(entity)) {
                var aggro = _manager.GetBuffer<AggroBuffer>(entity, false);
                var players = new List<Participant>();
                for (int i = 0; i < aggro.Length; i++) if (ResolvePlayer(aggro[i].Entity) is { } p) players.Add(p);
                if (players.Count > 0) {
                    // Takes the time of the last behaviour-state change as the fight start, capped
                    // at now. The first aggro player goes to BeginBoss and all of them are added
                    // as participants.
                    var startedAt = Has<BehaviourTreeStateMetadata>(entity) ? Read<BehaviourTreeStateMetadata>(entity).LastChangeTime : now;
                    BeginBoss(entity, Math.Min(now, startedAt), players[0]);
                    Tracker.AddParticipants(EncounterKind.Boss, BossKey(entity), players);
                }
            }
        }
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var pair in _bosses.ToArray()) {
            var entity = pair.Value;
            // A boss that dies or loses its Health ends as Completed. One that returns to its start
            // position ends as Reset.
            if (!Has<Health>(entity) || Read<Health>(entity).IsDead || Read<Health>(entity).Value <= 0) { Tracker.End(EncounterKind.Boss, BossKey(entity), now, EncounterStatus.Completed); _bosses.Remove(pair.Key); continue; }
            if (Has<BehaviourTreeState>(entity) && Read<BehaviourTreeState>(entity).Value == GenericEnemyState.ReturnToStartPosition) { Tracker.End(EncounterKind.Boss, BossKey(entity), now, EncounterStatus.Reset); _bosses.Remove(pair.Key); }
        }
    }

    /// <summary>
    /// Rebuilds the contestant map from contests that are in progress and ends encounters for
    /// contests no longer in that state.
    /// </summary>
    private void PollContests(double now) {
        var seen = new HashSet<EntityKey>();
        // Cleared on every poll, so a contestant keeps contest routing only while the contest is
        // in progress.
        _contestPlayers.Clear();
        using var entities = _contestQuery.ToEntityArrayAccessor(Allocator.Temp);
        foreach (var entity in entities) {
            var instance = Read<ContestInstance>(entity);
            if (instance.CurrentContestState != ContestInstance.ContestState.InProgress) continue;
            var key = Key(entity); seen.Add(key);
            var kind = Has<DuelInstance>(entity) ? EncounterKind.Duel : EncounterKind.Arena;
            // Adding ActiveId gives a new round on the same contest entity a new key; for example
            // "contest:12:1:7" becomes "contest:12:1:8".
            var contestKey = $"contest:{entity.Index}:{entity.Version}:{instance.ActiveId}";
            var participants = new List<Participant>();
            if (_manager.HasBuffer<ContestParticipant>(entity)) {
                var contestParticipants = _manager.GetBuffer<ContestParticipant>(entity, false);
                for (int i = 0; i < contestParticipants.Length; i++) {
                    var participant = contestParticipants[i];
                    if (ResolvePlayer(participant.Character) is { } item) {
                        participants.Add(item with { Team = participant.ContestTeam });
                        _contestPlayers[Key(participant.Character)] = (kind, contestKey, participant.ContestTeam);
                    }
                }
            }
            // When a contest entity starts a new round, the encounter for the previous round is
            // ended first.
            if (_contests.TryGetValue(key, out var current) && current.Key != contestKey) Tracker.End(current.Kind, current.Key, now, EncounterStatus.Completed);
            _contests[key] = (kind, contestKey);
            // The contest start is its start time plus its start duration, capped at now.
            double started = instance.StartTime + instance.StartDuration;
            Tracker.Begin(kind, contestKey, kind == EncounterKind.Duel ? "Duel" : "Castle arena", Math.Min(now, started), participants);
            // Only arenas get observers, from buffs owned by the contest or its creator.
            if (kind == EncounterKind.Arena) Tracker.SetObservers(kind, contestKey, ArenaObservers(entity, instance.Creator));
        }
        // A contest that is gone or no longer in progress ends as Completed.
        foreach (var stale in _contests.Where(x => !seen.Contains(x.Key)).ToArray()) { Tracker.End(stale.Value.Kind, stale.Value.Key, now, EncounterStatus.Completed); _contests.Remove(stale.Key); }
    }
    /// <summary>
    /// Returns the platform ids of players who carry the contest-observer buff, which is owned by
    /// this contest or its creator.
    /// </summary>
    private IEnumerable<ulong> ArenaObservers(Entity contest, Entity creator) {
        var prefabs = _world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (prefabs is null) return Array.Empty<ulong>();
        PrefabGUID observer = prefabs.RootPrefabs.ContestObserverBuffPrefabGuid;
        var result = new HashSet<ulong>();
        using var buffs = _buffQuery.ToEntityArrayAccessor(Allocator.Temp);
        foreach (var buff in buffs) {
            if (Read<PrefabGUID>(buff) != observer) continue;
            var owner = Read<EntityOwner>(buff).Owner;
            if (owner != contest && owner != creator) continue;
            if (ResolvePlayer(Read<Buff>(buff).Target) is { } player) result.Add(player.Id);
        }
        return result;
    }
    /// <summary>
    /// Finished events end their contest as Completed, and cancelled events end it as Cancelled.
    /// </summary>
    private void PollEndEvents(double now) {
        using (var finished = _finishedQuery.ToComponentDataArrayAccessor<ContestInstance.FinishedEvent>(Allocator.Temp))
            foreach (var ended in finished) EndContestId(ended.ContestId, now, false);
        using var cancelled = _cancelledQuery.ToComponentDataArrayAccessor<ContestInstance.CancelledEvent>(Allocator.Temp);
        foreach (var ended in cancelled) EndContestId(ended.ContestId, now, true);
    }
    private void EndContestId(int id, double now, bool cancelled) {
        // Matches by the ActiveId suffix of the key: id 7 matches "contest:12:1:7" but not
        // "contest:12:1:17".
        foreach (var entry in _contests.Where(x => x.Value.Key.EndsWith(":" + id, StringComparison.Ordinal)).ToArray()) {
            Tracker.End(entry.Value.Kind, entry.Value.Key, now, cancelled ? EncounterStatus.Cancelled : EncounterStatus.Completed);
            _contests.Remove(entry.Key);
            foreach (var playerKey in _contestPlayers.Where(x => x.Value.Key == entry.Value.Key).Select(x => x.Key).ToArray()) _contestPlayers.Remove(playerKey);
        }
    }
    /// <summary>
    /// Ends a contest by its entity, where a caller reports the end directly instead of through the
    /// polled events.
    /// </summary>
    internal void ContestEnded(Entity contestEntity, bool cancelled) {
        if (_contests.Remove(Key(contestEntity), out var current)) Tracker.End(current.Kind, current.Key, Now, cancelled ? EncounterStatus.Cancelled : EncounterStatus.Completed);
    }
    /// <summary>
    /// Passes each finished encounter to the transport together with the audience the tracker
    /// chose.
    /// </summary>
    private void OnFinished(EncounterSnapshot snapshot, IReadOnlyCollection<ulong> audience) => Transport.PublishFinal(snapshot, audience);
    /// <summary>
    /// Removes the finished handler before the queries go, so the old tracker no longer publishes
    /// through this runtime. The queries are disposed only while their world still exists.
    /// </summary>
    private void ResetWorld() {
        Tracker.FinishedForAudience -= OnFinished;
        var world = _world;
        if (world is not null && world.IsCreated) foreach (var query in new EntityQuery[] { _contestQuery, _userQuery, _bossQuery, _timeQuery, _finishedQuery, _cancelledQuery, _spawnQuery, _buffQuery }) {
            try { query.Dispose(); } catch (Exception e) { _plugin.Log.LogDebug($"CombatMeter query already released: {e.Message}"); }
        }
        // Clears every per-world cache and schedule, so the next EnsureWorld starts from empty
        // state.
        _world = null; _sources = null; _healthSources.Clear(); _ownership.Clear(); _creatureOrigins.Clear(); _prefabNames.Clear(); _bosses.Clear(); _bossOwners.Clear();
        _contests.Clear(); _contestPlayers.Clear(); Transport.Reset(); _nextPush = _nextPrune = 0; _clockReady = false;
    }
    /// <summary>
    /// Clears the world state before disposing the transport.
    /// </summary>
    public void Dispose() { ResetWorld(); Transport.Dispose(); }
    internal void NotifyReload() => Transport.NotifyReload();
}
