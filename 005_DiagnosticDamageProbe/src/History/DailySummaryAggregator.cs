/*
 * Folds finished encounters into per-day summaries and applies later kill-count revisions to an
 * existing summary. Merge starts from the previous summary for the day, or from nothing, and adds
 * one encounter's player damage, defense, deaths and kills plus its enemy counts. It rebuilds the
 * lists from maps keyed by player id and enemy prefab id. ReviseKills leaves every total except
 * kills untouched and adds only how far kill counts grew between two versions of the same
 * encounter. Both run HistoryValidation.Daily before returning, and count sums use checked
 * arithmetic, so an overflow throws OverflowException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiagnosticDamageProbe.History;

internal static class DailySummaryAggregator
{
    internal static DailySummary Merge(DailySummary? old, HistoryEncounter record)
    {
        // The sorted map returns players in ascending id order; Add throws ArgumentException if
        // the old summary holds the same player id twice.
        var players = new SortedDictionary<long, DailyPlayer>();
        // The ordinal comparer makes enemy order independent of culture, and Add below rejects a
        // repeated prefab id in the old summary.
        var enemies = new SortedDictionary<string, Snapshot.DetailsEnemy>(StringComparer.Ordinal);
        if (old is not null)
        {
            foreach (var player in old.Players)
                players.Add(player.PlayerId, player);
            foreach (var enemy in old.Enemies)
                enemies.Add(enemy.PrefabId, enemy);
        }

        foreach (var player in record.Details.Players)
        {
            players.TryGetValue(player.PlayerId, out var oldPlayer);
            // Nine damage-type slots are summed slot by slot, and a player new to the day starts
            // from zeros; for example, an old slot 0 of 120 plus 30 from this encounter gives 150.
            var damage = new double[9];
            for (int index = 0; index < 9; index++)
                damage[index] = (oldPlayer?.DamageByType[index] ?? 0d) + player.DamageByType[index];
            var defense = oldPlayer?.Defense; var received = player.Defense;
            var mergedDefense = new Snapshot.DetailsDefense((defense?.DamageTaken ?? 0d) + received.DamageTaken, (defense?.DamageBlocked ?? 0d) + received.DamageBlocked, checked((defense?.SuccessfulBlocks ?? 0L) + received.SuccessfulBlocks), checked((defense?.SuccessfulParries ?? 0L) + received.SuccessfulParries), checked((defense?.SuccessfulDodges ?? 0L) + received.SuccessfulDodges), (defense?.BarrierAbsorbed ?? 0d) + received.BarrierAbsorbed, checked((defense?.BarrierBreaks ?? 0L) + received.BarrierBreaks));
            // The encounter's name wins only if it is non-empty and this encounter finished no
            // earlier than when the stored name was seen; equal times favour the new name,
            // otherwise the old name and its timestamp are kept.
            bool nameNow = !string.IsNullOrEmpty(player.PlayerName) && (oldPlayer is null || record.FinalizedUtc >= oldPlayer.NameObservedUtc);
            // EncountersParticipated rises by one for each encounter the player appears in,
            // whatever damage they dealt.
            players[player.PlayerId] = new DailyPlayer(player.PlayerId,
                nameNow ? player.PlayerName : oldPlayer?.LastKnownPlayerName ?? "",
                nameNow ? record.FinalizedUtc : oldPlayer?.NameObservedUtc ?? record.FinalizedUtc,
                checked((oldPlayer?.EncountersParticipated ?? 0L) + 1L), (oldPlayer?.TotalDamage ?? 0d) + player.TotalDamage, damage, mergedDefense,
                checked((oldPlayer?.Deaths ?? 0L) + player.Deaths), MergeKills(oldPlayer?.KillsByEnemyType, player.KillsByEnemyType));
        }

        foreach (var enemy in record.Details.Enemies)
        {
            enemies.TryGetValue(enemy.PrefabId, out var oldEnemy);
            // Enemy encountered and killed counts are summed per prefab id.
            enemies[enemy.PrefabId] = new Snapshot.DetailsEnemy(enemy.PrefabId, checked((oldEnemy?.EncounteredCount ?? 0L) + enemy.EncounteredCount), checked((oldEnemy?.KilledCount ?? 0L) + enemy.KilledCount));
        }

        // The day gains one encounter and this encounter's duration; DayKey comes from the record,
        // so the caller must pass the old summary of that same day.
        DailySummary merged = new(record.DayKey, checked((old?.EncounterCount ?? 0L) + 1L), (old?.TotalCombatDuration ?? 0d) + record.Details.Duration, new List<DailyPlayer>(players.Values), new List<Snapshot.DetailsEnemy>(enemies.Values));
        HistoryValidation.Daily(merged); return merged;
    }

    /// <summary>
    /// Unions kills by prefab id, adds counts and returns them in ordinal order; for example, a
    /// {x:2} and b {x:1, y:3} give {x:3, y:3}.
    /// </summary>
    private static IReadOnlyList<Snapshot.DetailsKill> MergeKills(IReadOnlyList<Snapshot.DetailsKill>? a, IReadOnlyList<Snapshot.DetailsKill> b)
    {
        var map = new SortedDictionary<string, long>(StringComparer.Ordinal);
        if (a is not null) foreach (var kill in a) map.Add(kill.PrefabId, kill.Count);
        foreach (var kill in b) { map.TryGetValue(kill.PrefabId, out long value); map[kill.PrefabId] = checked(value + kill.Count); }
        var result = new List<Snapshot.DetailsKill>(map.Count); foreach (var kill in map) result.Add(new Snapshot.DetailsKill(kill.Key, kill.Value)); return result;
    }

    /// <summary>
    /// before is the version already counted in old and after is its revised form; only the growth
    /// between them is added.
    /// </summary>
    internal static DailySummary ReviseKills(DailySummary old, Snapshot.CombatDetailsEncounter before, Snapshot.CombatDetailsEncounter after)
    {
        var players = new List<DailyPlayer>(old.Players.Count);
        var enemies = new List<Snapshot.DetailsEnemy>(old.Enemies.Count);
        var playerDelta = new Dictionary<long, IReadOnlyList<Snapshot.DetailsKill>>();
        var enemyDelta = new Dictionary<string, long>(StringComparer.Ordinal);

        // Pairs each player in after with the player of the same id in before; if several match,
        // the last one is used.
        foreach (var player in after.Players)
        {
            Snapshot.DetailsPlayer? beforePlayer = null;
            foreach (var item in before.Players)
                if (item.PlayerId == player.PlayerId) beforePlayer = item;
            // Each kill seen in after removes its entry here, so what is left afterwards are
            // prefab ids that after no longer lists.
            var previous = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var kill in beforePlayer!.KillsByEnemyType)
                previous[kill.PrefabId] = kill.Count;
            var delta = new List<Snapshot.DetailsKill>();
            foreach (var kill in player.KillsByEnemyType)
            {
                previous.TryGetValue(kill.PrefabId, out long oldValue);
                // Kill counts may only grow; before 2 and after 5 gives a delta of 3.
                if (kill.Count < oldValue) throw new InvalidDataException("KillRevisionDecreased");
                delta.Add(new(kill.PrefabId, kill.Count - oldValue));
                previous.Remove(kill.PrefabId);
            }
            // An entry dropped from after is tolerated only if its earlier count was zero.
            foreach (var value in previous.Values)
                if (value != 0L) throw new InvalidDataException("KillRevisionRemoved");
            playerDelta[player.PlayerId] = delta;
        }
        // Players with no delta keep their kills, and every other field is carried over unchanged.
        foreach (var oldPlayer in old.Players)
        {
            IReadOnlyList<Snapshot.DetailsKill>? delta;
            IReadOnlyList<Snapshot.DetailsKill> kills = playerDelta.TryGetValue(oldPlayer.PlayerId, out delta) ? MergeKills(oldPlayer.KillsByEnemyType, delta) : oldPlayer.KillsByEnemyType;
            players.Add(new DailyPlayer(oldPlayer.PlayerId, oldPlayer.LastKnownPlayerName, oldPlayer.NameObservedUtc, oldPlayer.EncountersParticipated, oldPlayer.TotalDamage, oldPlayer.DamageByType, oldPlayer.Defense, oldPlayer.Deaths, kills));
        }
        // Enemies are paired by list position, not by id, and each delta is keyed by the prefab id
        // in after.
        for (int index = 0; index < before.Enemies.Count; index++)
        {
            long delta = after.Enemies[index].KilledCount - before.Enemies[index].KilledCount;
            if (delta < 0) throw new InvalidDataException("EnemyRevisionDecreased");
            enemyDelta[after.Enemies[index].PrefabId] = delta;
        }
        // Enemies without a delta keep their killed count, and encountered counts never change
        // here.
        foreach (var enemy in old.Enemies) enemies.Add(new(enemy.PrefabId, enemy.EncounteredCount, checked(enemy.KilledCount + (enemyDelta.TryGetValue(enemy.PrefabId, out long delta) ? delta : 0L))));
        // EncounterCount and duration stay the same because a revision adds no new encounter.
        DailySummary revised = new(old.DayKey, old.EncounterCount, old.TotalCombatDuration, players, enemies);
        HistoryValidation.Daily(revised);
        return revised;
    }
}
