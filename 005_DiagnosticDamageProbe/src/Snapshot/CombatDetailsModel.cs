/*
 * Immutable read models for a combat-details snapshot, plus a store that accepts snapshots from
 * the expected host and keeps the latest view. Constructors copy incoming lists into read-only
 * wrappers, so later changes to the caller's lists do not reach the model.
 * CombatDetailsStore.Apply checks the sender and runs CombatDetailsCodec.Validate. It then orders
 * snapshots by host epoch and sequence before replacing the active encounter and possibly the
 * retained completed one. Invalidate drops the shown encounters but keeps the last snapshot for
 * ordering, while Clear also forgets that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiagnosticDamageProbe.Encounter;

namespace DiagnosticDamageProbe.Snapshot
{
    // Durable read models made independent of Harmony, game assets and icons.
    internal sealed class DetailsDefense
    {
        internal double DamageTaken { get; }
        internal double DamageBlocked { get; }
        internal long SuccessfulBlocks { get; }
        internal long SuccessfulParries { get; }
        internal long SuccessfulDodges { get; }
        internal double BarrierAbsorbed { get; }
        internal long BarrierBreaks { get; }
        /// <summary>
        /// Parameter order matches the order in which the codec reads and writes these seven
        /// fields.
        /// </summary>
        internal DetailsDefense(double taken, double blocked, long blocks,
            long parries, long dodges, double absorbed, long breaks)
        {
            DamageTaken = taken; DamageBlocked = blocked; SuccessfulBlocks = blocks;
            SuccessfulParries = parries; SuccessfulDodges = dodges;
            BarrierAbsorbed = absorbed; BarrierBreaks = breaks;
        }
    }

    internal sealed class DetailsKill
    {
        internal string PrefabId { get; }
        internal long Count { get; }
        internal DetailsKill(string prefab, long count)
        {
            PrefabId = prefab; Count = count;
        }
    }

    internal sealed class DetailsPlayer
    {
        internal long PlayerId { get; }
        internal string PlayerName { get; }
        internal double TotalDamage { get; }
        internal double Dps { get; }
        internal double LargestHit { get; }
        internal double PolicyScaledDamage { get; }
        internal int Deaths { get; }
        internal IReadOnlyList<double> DamageByType { get; }
        internal DetailsDefense Defense { get; }
        internal IReadOnlyList<DetailsKill> KillsByEnemyType { get; }
        /// <summary>
        /// Sum of all kill-row counts, computed once at construction.
        /// </summary>
        internal long TotalKills { get; }
        internal DetailsPlayer(long id, string name, double total, double dps, double largest,
            int deaths, IReadOnlyList<double> types, double policy, DetailsDefense defense,
            IReadOnlyList<DetailsKill> kills)
        {
            PlayerId = id; PlayerName = name; TotalDamage = total; Dps = dps;
            LargestHit = largest; Deaths = deaths;
            // Copies the inputs so later edits to the caller's lists do not change this object.
            DamageByType = new List<double>(types).AsReadOnly();
            PolicyScaledDamage = policy; Defense = defense;
            KillsByEnemyType = new List<DetailsKill>(kills).AsReadOnly();
            long all = 0;
            // checked makes an overflowing sum throw OverflowException rather than wrap to a
            // negative total.
            foreach (DetailsKill k in kills) all = checked(all + k.Count);
            TotalKills = all;
        }
    }

    internal sealed class DetailsEnemy
    {
        internal string PrefabId { get; }
        internal long EncounteredCount { get; }
        internal long KilledCount { get; }
        internal DetailsEnemy(string prefab, long encountered, long killed)
        {
            PrefabId = prefab; EncounteredCount = encountered; KilledCount = killed;
        }
    }

    internal sealed class CombatDetailsEncounter
    {
        internal Guid HostEpoch { get; }
        internal long EncounterId { get; }
        internal EncounterState State { get; }
        /// <summary>
        /// True only for Finished; Active and Recovery encounters report false.
        /// </summary>
        internal bool Completed { get { return State == EncounterState.Finished; } }
        internal double Duration { get; }
        internal bool MissingEnemyMetadata { get; }
        internal IReadOnlyList<DetailsPlayer> Players { get; }
        internal IReadOnlyList<DetailsEnemy> Enemies { get; }
        /// <summary>
        /// The epoch comes from the snapshot header rather than from per-encounter wire data, and
        /// validation requires it to equal the snapshot's epoch.
        /// </summary>
        internal CombatDetailsEncounter(Guid epoch, long id, EncounterState state, double duration,
            bool missing, IReadOnlyList<DetailsPlayer> players, IReadOnlyList<DetailsEnemy> enemies)
        {
            HostEpoch = epoch; EncounterId = id; State = state; Duration = duration;
            MissingEnemyMetadata = missing;
            Players = new List<DetailsPlayer>(players).AsReadOnly();
            Enemies = new List<DetailsEnemy>(enemies).AsReadOnly();
        }
    }

    internal sealed class CombatDetailsSnapshot
    {
        /// <summary>
        /// First byte of every encoded snapshot; Decode rejects any other value.
        /// </summary>
        internal const byte SchemaVersion = 1;
        internal long HostPeer { get; }
        internal Guid HostEpoch { get; }
        internal long Sequence { get; }
        internal long TargetPlayerId { get; }
        internal CombatDetailsEncounter Active { get; }
        internal CombatDetailsEncounter Completed { get; }
        internal CombatDetailsSnapshot(long host, Guid epoch, long sequence, long player,
            CombatDetailsEncounter active, CombatDetailsEncounter completed)
        {
            HostPeer = host; HostEpoch = epoch; Sequence = sequence;
            TargetPlayerId = player; Active = active; Completed = completed;
        }
    }

    internal sealed class CombatDetailsStore
    {
        /// <summary>
        /// Last accepted snapshot, kept as the reference for epoch and sequence checks even after
        /// Invalidate.
        /// </summary>
        private CombatDetailsSnapshot _latest;
        private CombatDetailsEncounter _active;
        /// <summary>
        /// Prefers the running encounter and falls back to the retained completed one; null when
        /// neither exists.
        /// </summary>
        internal CombatDetailsEncounter CurrentEncounter { get { return _active ?? LastCompletedEncounter; } }
        internal CombatDetailsEncounter ActiveEncounter { get { return _active; } }
        internal CombatDetailsEncounter LastCompletedEncounter { get; private set; }
        /// <summary>
        /// Zero before any snapshot is accepted and after Clear.
        /// </summary>
        internal long Sequence { get { return _latest == null ? 0L : _latest.Sequence; } }

        /// <summary>
        /// Reports each rejection checked here as a result code. Example with the last accepted
        /// sequence at 5 in the same epoch: 5 gives Duplicate, 4 gives Stale, and 6 is accepted. A
        /// different epoch gives SessionMismatch whatever the sequence.
        /// </summary>
        internal SnapshotApplyResult Apply(CombatDetailsSnapshot snapshot, long sender, long expectedHost)
        {
            if (sender == 0 || sender != expectedHost || snapshot == null ||
                snapshot.HostPeer != sender)
            {
                return SnapshotApplyResult.UnexpectedSender;
            }
            try { CombatDetailsCodec.Validate(snapshot); }
            catch (System.IO.InvalidDataException) { return SnapshotApplyResult.Invalid; }
            // Once a snapshot is held, a new host epoch is refused until Clear resets _latest.
            if (_latest != null)
            {
                if (_latest.HostEpoch != snapshot.HostEpoch) return SnapshotApplyResult.SessionMismatch;
                if (snapshot.Sequence == _latest.Sequence) return SnapshotApplyResult.Duplicate;
                if (snapshot.Sequence < _latest.Sequence) return SnapshotApplyResult.Stale;
            }
            // A target change may intentionally revoke all COMBAT data, including
            // the retained completed encounter.
            if (snapshot.TargetPlayerId == 0 || (_latest != null && _latest.TargetPlayerId != snapshot.TargetPlayerId))
                LastCompletedEncounter = null;
            // Keeps the existing instance when the incoming completed encounter has identical
            // content. A null Completed leaves the retained encounter in place unless the target
            // check above cleared it.
            if (snapshot.Completed != null && !SameCompleted(LastCompletedEncounter, snapshot.Completed))
                LastCompletedEncounter = snapshot.Completed;
            // The active encounter is replaced on every accepted snapshot, including by null when
            // none is running.
            _active = snapshot.Active; _latest = snapshot;
            return SnapshotApplyResult.Accepted;
        }

        /// <summary>
        /// Hides both encounters but keeps _latest, so stale, duplicate and other-epoch snapshots
        /// are still refused afterwards.
        /// </summary>
        internal void Invalidate()
        {
            _active = null;
            LastCompletedEncounter = null;
        }

        /// <summary>
        /// Full reset: the next snapshot from the expected host is accepted at any epoch and
        /// sequence.
        /// </summary>
        internal void Clear()
        {
            _latest = null;
            Invalidate();
        }

        /// <summary>
        /// Compares two completed encounters by value, field by field and row by row by index.
        /// Pairing rows by index works because validation fixes player and enemy order. A null on
        /// either side returns false, so the first completed encounter is always retained.
        /// </summary>
        private static bool SameCompleted(CombatDetailsEncounter a, CombatDetailsEncounter b)
        {
            if (a == null || b == null || a.HostEpoch != b.HostEpoch || a.EncounterId != b.EncounterId ||
                a.Duration != b.Duration || a.MissingEnemyMetadata != b.MissingEnemyMetadata ||
                a.Players.Count != b.Players.Count || a.Enemies.Count != b.Enemies.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Enemies.Count; i++)
            {
                DetailsEnemy x = a.Enemies[i], y = b.Enemies[i];
                if (x.PrefabId != y.PrefabId || x.EncounteredCount != y.EncounteredCount ||
                    x.KilledCount != y.KilledCount) return false;
            }
            for (int i = 0; i < a.Players.Count; i++)
            {
                DetailsPlayer p = a.Players[i], q = b.Players[i];
                if (p.PlayerId != q.PlayerId || p.PlayerName != q.PlayerName ||
                    p.TotalDamage != q.TotalDamage || p.Dps != q.Dps ||
                    p.LargestHit != q.LargestHit || p.Deaths != q.Deaths ||
                    p.PolicyScaledDamage != q.PolicyScaledDamage ||
                    p.KillsByEnemyType.Count != q.KillsByEnemyType.Count ||
                    p.Defense.DamageTaken != q.Defense.DamageTaken ||
                    p.Defense.DamageBlocked != q.Defense.DamageBlocked ||
                    p.Defense.SuccessfulBlocks != q.Defense.SuccessfulBlocks ||
                    p.Defense.SuccessfulParries != q.Defense.SuccessfulParries ||
                    p.Defense.SuccessfulDodges != q.Defense.SuccessfulDodges ||
                    p.Defense.BarrierAbsorbed != q.Defense.BarrierAbsorbed ||
                    p.Defense.BarrierBreaks != q.Defense.BarrierBreaks)
                {
                    return false;
                }
                // Validation guarantees nine per-type entries on both sides.
                for (int t = 0; t < 9; t++)
                {
                    if (p.DamageByType[t] != q.DamageByType[t]) return false;
                }
                for (int k = 0; k < p.KillsByEnemyType.Count; k++)
                {
                    DetailsKill x = p.KillsByEnemyType[k];
                    DetailsKill y = q.KillsByEnemyType[k];
                    if (x.PrefabId != y.PrefabId || x.Count != y.Count) return false;
                }
            }
            return true;
        }
    }
}
