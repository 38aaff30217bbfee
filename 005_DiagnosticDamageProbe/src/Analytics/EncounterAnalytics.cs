/*
 * Collects per-player damage, defense and kill statistics for one encounter and turns them into a
 * snapshot. Damage commits enter through AcceptDamage, which credits players, registers the
 * enemies met and then lets ObserveFinalDamage track each enemy's latest hit. A death callback on
 * that hit reaches ConfirmDeath, which names the killer. Sets of event ids reject replays until
 * Freeze seals the instance, caches its snapshot and drops those sets. MergeFrom folds one open
 * instance into another and routes the source's pending death callbacks to the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DiagnosticDamageProbe.Attribution;
using DiagnosticDamageProbe.Snapshot;
using DiagnosticDamageProbe.Statistics;
using DiagnosticDamageProbe.Transport;
using BepInEx.Configuration;

namespace DiagnosticDamageProbe.Analytics
{
    internal sealed class EncounterAnalytics
    {
        /// <summary>
        /// Merge target; once set, death confirmations that arrive at this emptied instance are
        /// passed on to it.
        /// </summary>
        private EncounterAnalytics _redirect;
        private readonly Dictionary<long, PlayerAccumulator> _players = new();
        private readonly Dictionary<ActorId, Enemy> _enemies = new();
        /// <summary>
        /// Ids of commits already taken, so a replayed damage commit is ignored; emptied by Freeze
        /// and on a merge source.
        /// </summary>
        private readonly HashSet<EventId> _damage = new();
        /// <summary>
        /// Event ids of non-dodge defense observations; dodges are deduplicated by _dodges instead.
        /// </summary>
        private readonly HashSet<Guid> _defense = new();
        private readonly HashSet<DodgeKey> _dodges = new();
        /// <summary>
        /// Effect ids whose barrier break was already counted, so each barrier adds at most one
        /// break.
        /// </summary>
        private readonly HashSet<Guid> _brokenShields = new();
        /// <summary>
        /// Cached snapshot; while it is set, Snapshot returns it unchanged.
        /// </summary>
        private EncounterAnalyticsSnapshot _finished;
        private bool _sealed;
        /// <summary>
        /// Set when a commit lacks analytics evidence or the relevant victim or attacker prefab;
        /// carried into the snapshot and through merges.
        /// </summary>
        private bool _missingEnemyMetadata;

        internal EncounterAnalytics(long encounterId = 0) => EncounterId = encounterId;
        internal long EncounterId { get; }
        internal bool Frozen => _sealed;
        private PlayerAccumulator Player(long id)
        {
            if (!_players.TryGetValue(id, out var player)) _players[id] = player = new PlayerAccumulator();
            return player;
        }
        internal bool ContainsEnemy(ActorId id) => _enemies.ContainsKey(id);
        /// <summary>
        /// Registers an actor as an enemy only if it is non-null and eligible under the summon
        /// predicate; the first registration of an id keeps its prefab.
        /// </summary>
        private void Encounter(ActorEvidence actor, Func<string, bool> summon)
        {
            if (actor?.Eligible(summon) == true && !_enemies.ContainsKey(actor.Id))
                _enemies.Add(actor.Id, new Enemy(actor.Prefab));
        }
        internal void AcceptDamage(AttributedDamageEvent attributed, Func<string, bool> knownSummon = null)
        {
            // Frozen is tested first, so a sealed instance records no ids; otherwise the id is
            // added here and a repeat stops at once.
            if (Frozen || !_damage.Add(attributed.Commit.Id)) return;
            var commit = attributed.Commit;
            var analytics = commit.Analytics;
            if (analytics == null) _missingEnemyMetadata = true;
            var pve = CombatStatisticsAggregator.Classify(commit);
            // Vanilla classification credits the whole EffectiveHpLoss to one player and counts
            // hits on players as damage taken; the other path splits damage by portion and credits
            // nothing when the victim is a player.
            if (attributed.ApplyVanillaClassification)
            {
                if (pve.Kind == PveStatisticKind.DamageDone)
                {
                    if (analytics?.Victim == null || string.IsNullOrEmpty(analytics.Victim.Prefab))
                        _missingEnemyMetadata = true;
                    Credit(pve.PlayerId, commit.EffectiveHpLoss, analytics, true);
                    Encounter(analytics?.Victim, knownSummon);
                }
                else if (pve.Kind == PveStatisticKind.DamageTaken)
                {
                    if (analytics?.Attacker == null || string.IsNullOrEmpty(analytics.Attacker.Prefab))
                        _missingEnemyMetadata = true;
                    Player(pve.PlayerId).Taken += commit.EffectiveHpLoss;
                    Encounter(analytics?.Attacker, knownSummon);
                }
            }
            else if (!commit.Facts.VictimIsPlayer)
            {
                if (analytics?.Victim == null || string.IsNullOrEmpty(analytics.Victim.Prefab))
                    _missingEnemyMetadata = true;
                // Types are resolved only when one player owns every positive portion; with shared
                // or ownerless damage each share gets Unknown type credit.
                var owner = UniqueOwner(attributed);
                foreach (var portion in attributed.DamageDone)
                    if (portion.PlayerId is { } player && portion.Damage > 0)
                        Credit(player, portion.Damage, analytics, owner.HasValue);
                // The victim counts as met only if some player was actually credited.
                if (attributed.DamageDone.Any(p => p.PlayerId.HasValue && p.Damage > 0))
                    Encounter(analytics?.Victim, knownSummon);
            }
            // Runs after registration, so a victim registered by this very commit can already be
            // tracked as a possible kill.
            ObserveFinalDamage(attributed);
        }
        /// <summary>
        /// Adds loss to the player's total and spreads it over nine type slots, indexed like
        /// AnalyticsDamageType; losses under the lethal proportional policy are also summed into
        /// Scaled.
        /// </summary>
        private void Credit(long id, double loss, AnalyticsDamageEvidence evidence, bool unambiguous)
        {
            var player = Player(id);
            player.Total += loss;
            var credit = evidence != null && unambiguous
                ? DamageTypeAccounting.Credit(evidence.Components, evidence.PostTotal, loss, evidence.HpAfter)
                : DamageTypeAccounting.Unknown(loss);
            for (var i = 0; i < 9; i++) player.Types[i] += credit.Values[i];
            if (credit.Policy == TypeCreditPolicy.LethalProportionalPolicy) player.Scaled += loss;
        }
        /// <summary>
        /// Returns the one owning player, or null when ownership is uncertain or shared. On the
        /// portion path only positive portions count: (A,10),(A,5),(B,0) gives A; (A,10),(B,3), an
        /// ownerless positive portion, or no positive portion gives null.
        /// </summary>
        internal static long? UniqueOwner(AttributedDamageEvent attributed)
        {
            if (!attributed.AnalyticsOwnershipCertain) return null;
            if (attributed.ApplyVanillaClassification)
            {
                var pve = CombatStatisticsAggregator.Classify(attributed.Commit);
                return pve.Kind == PveStatisticKind.DamageDone ? (long?)pve.PlayerId : null;
            }
            long? owner = null;
            foreach (var portion in attributed.DamageDone)
            {
                if (portion.Damage <= 0) continue;
                if (portion.PlayerId is not { } id || owner is { } existing && existing != id) return null;
                owner = id;
            }
            return owner;
        }

        /// <summary>
        /// For each registered, still living enemy, keeps the latest damage commit as the candidate
        /// killing blow and subscribes to its death.
        /// </summary>
        internal void ObserveFinalDamage(AttributedDamageEvent attributed)
        {
            if (Frozen) return;
            var evidence = attributed.Commit.Analytics;
            if (evidence?.Victim == null || !_enemies.TryGetValue(evidence.Victim.Id, out var enemy) || enemy.Killed) return;
            var commit = attributed.Commit;
            // Later timestamps win; on equal ticks from the same source epoch only a higher
            // sequence replaces, while equal ticks from another epoch always replace.
            if (commit.TimestampUtcTicks < enemy.FinalTicks ||
                (commit.TimestampUtcTicks == enemy.FinalTicks && commit.Id.SourceEpoch == enemy.FinalEvent.SourceEpoch &&
                 commit.Id.Sequence <= enemy.FinalEvent.Sequence)) return;
            enemy.FinalTicks = commit.TimestampUtcTicks; enemy.FinalEvent = commit.Id;
            enemy.Final = evidence; enemy.FinalOwner = UniqueOwner(attributed);
            // Callbacks on replaced evidence stay registered but fail ConfirmDeath's identity
            // check.
            evidence.WhenDeath(() => ConfirmDeath(evidence));
        }
        private void ConfirmDeath(AnalyticsDamageEvidence evidence)
        {
            // After a merge this instance holds no enemies, so the merge target handles the
            // confirmation.
            if (_redirect != null) { _redirect.ConfirmDeath(evidence); return; }
            // Only a zero-HP result that is still the enemy's latest evidence counts as a kill.
            if (evidence.HpAfter != 0 || !_enemies.TryGetValue(evidence.Victim.Id, out var enemy) || enemy.Killed ||
                !ReferenceEquals(enemy.Final, evidence)) return;
            // A null FinalOwner still marks the kill, which then counts for the enemy type but for
            // no player.
            enemy.Killed = true; enemy.Killer = enemy.FinalOwner; enemy.Final = null;
            evidence.WhenDeath(null);
            // Deaths confirmed after Freeze rebuild the cached snapshot; _finished must be cleared
            // first, or Snapshot would return the old one.
            if (_sealed) { _finished = null; _finished = Snapshot(); }
        }
        /// <summary>
        /// Returns true when block, parry, dodge or absorb totals changed; BarrierDone returns
        /// false even when it counts a break.
        /// </summary>
        internal bool AcceptDefense(long playerId, DefenseObservation observation)
        {
            if (Frozen || playerId == 0 || observation == null || observation.Event == Guid.Empty ||
                observation.Kind != DefenseKind.Dodge && !_defense.Add(observation.Event)) return false;
            switch (observation.Kind)
            {
                case DefenseKind.Block:
                    if (!observation.Applied || !DamageTypeAccounting.Finite(observation.Removed) || observation.Removed <= 0) return false;
                    var player = Player(playerId); player.Blocked += observation.Removed;
                    if (observation.Parry) player.Parries++; else player.Blocks++;
                    return true;
                case DefenseKind.Dodge:
                    if (!observation.Rejected || observation.EffectOrAttack == Guid.Empty || !observation.Attacker.IsValid || !observation.Victim.IsValid) return false;
                    // Dodges against the same attack, attacker and victim count once, whatever
                    // their event ids.
                    var key = new DodgeKey(observation.EffectOrAttack, observation.Attacker, observation.Victim);
                    if (!_dodges.Add(key)) return false;
                    Player(playerId).Dodges++;
                    return true;
                case DefenseKind.BarrierHit:
                    if (!DamageTypeAccounting.Finite(observation.Incoming) || !DamageTypeAccounting.Finite(observation.Outgoing) ||
                        observation.Incoming < 0 || observation.Outgoing < 0) return false;
                    // Absorbed is incoming minus outgoing, floored at zero: 30 in and 12 out adds
                    // 18 and returns true; 10 in and 10 out adds 0 and returns false.
                    Player(playerId).Absorbed += Math.Max(0, observation.Incoming - observation.Outgoing);
                    return observation.Incoming > observation.Outgoing;
                case DefenseKind.BarrierDone:
                    if (observation.EffectOrAttack != Guid.Empty && DamageTypeAccounting.Finite(observation.Consumed) &&
                        DamageTypeAccounting.Finite(observation.Capacity) && observation.Capacity >= 0 && observation.Consumed > observation.Capacity &&
                        _brokenShields.Add(observation.EffectOrAttack)) Player(playerId).Breaks++;
                    return false;
                // BarrierRefresh changes nothing, though its event id is now recorded.
                default:
                    return false;
            }
        }
        /// <summary>
        /// Throws if either instance is frozen or both are the same; the source is emptied
        /// afterwards.
        /// </summary>
        internal void MergeFrom(EncounterAnalytics source)
        {
            if (Frozen || source.Frozen || ReferenceEquals(source, this))
                throw new InvalidOperationException("Cannot merge analytics");
            foreach (var pair in source._players) Player(pair.Key).Merge(pair.Value);
            // An enemy already known here keeps this instance's record.
            foreach (var pair in source._enemies) if (!_enemies.ContainsKey(pair.Key)) _enemies.Add(pair.Key, pair.Value);
            // Union of the id sets lets this instance reject events the source already took.
            _damage.UnionWith(source._damage); _defense.UnionWith(source._defense); _dodges.UnionWith(source._dodges); _brokenShields.UnionWith(source._brokenShields);
            _missingEnemyMetadata |= source._missingEnemyMetadata;
            source._redirect = this;
            source._players.Clear(); source._players.TrimExcess();
            source._enemies.Clear(); source._enemies.TrimExcess();
            source.ReleaseEventDedup();
        }
        /// <summary>
        /// Clears and trims the id sets to free memory; afterwards duplicates go undetected, so it
        /// runs only on a sealed instance or an emptied merge source.
        /// </summary>
        private void ReleaseEventDedup()
        {
            _damage.Clear(); _damage.TrimExcess();
            _defense.Clear(); _defense.TrimExcess();
            _dodges.Clear(); _dodges.TrimExcess();
            _brokenShields.Clear(); _brokenShields.TrimExcess();
        }
        /// <summary>
        /// Seals once; repeat calls return the cached snapshot, which only a later confirmed death
        /// rebuilds.
        /// </summary>
        internal EncounterAnalyticsSnapshot Freeze()
        {
            if (_sealed) return _finished;
            _sealed = true;
            _finished = Snapshot();
            ReleaseEventDedup();
            foreach (var enemy in _enemies.Values)
                if (enemy.Final is { HpAfter: not 0 } final) { final.WhenDeath(null); enemy.Final = null; }
            return _finished;
        }
        /// <summary>
        /// Each enemy record counts one encounter of its prefab, plus a kill if confirmed. With two
        /// records of prefab P, one killed by player 7, P gets (2,1) and player 7 gets {P: 1}.
        /// </summary>
        internal EncounterAnalyticsSnapshot Snapshot()
        {
            if (_finished != null) return _finished;
            var enemies = new Dictionary<string, (long Encounters, long Kills)>(StringComparer.Ordinal);
            var killsBy = new Dictionary<long, Dictionary<string, long>>();
            foreach (var enemy in _enemies.Values)
            {
                enemies.TryGetValue(enemy.Prefab, out var e);
                enemies[enemy.Prefab] = (e.Encounters + 1, e.Kills + (enemy.Killed ? 1 : 0));
                if (enemy.Killed && enemy.Killer is { } killer)
                {
                    if (!killsBy.TryGetValue(killer, out var killed)) killsBy[killer] = killed = new Dictionary<string, long>(StringComparer.Ordinal);
                    killed.TryGetValue(enemy.Prefab, out var k); killed[enemy.Prefab] = k + 1;
                }
            }
            var players = new Dictionary<long, PlayerAnalyticsSnapshot>();
            foreach (var pair in _players)
                players[pair.Key] = new PlayerAnalyticsSnapshot(pair.Key, pair.Value,
                    killsBy.TryGetValue(pair.Key, out var killed) ? killed : new Dictionary<string, long>(StringComparer.Ordinal));
            var types = new Dictionary<string, EnemyTypeAnalyticsSnapshot>(StringComparer.Ordinal);
            foreach (var pair in enemies) types[pair.Key] = new EnemyTypeAnalyticsSnapshot(pair.Value.Encounters, pair.Value.Kills);
            return new EncounterAnalyticsSnapshot(players, types, _missingEnemyMetadata, EncounterId, _sealed);
        }
        /// <summary>
        /// Per-actor record: its prefab, the current killing-blow candidate with that hit's owner
        /// and order key, and the confirmed killer.
        /// </summary>
        private sealed class Enemy
        {
            internal readonly string Prefab;
            internal AnalyticsDamageEvidence Final;
            internal long? FinalOwner, Killer;
            internal bool Killed;
            internal long FinalTicks;
            internal EventId FinalEvent;
            internal Enemy(string prefab) => Prefab = prefab;
        }
    }
}
