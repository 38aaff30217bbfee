/*
 * Holds one day's combined player and enemy totals and checks stored combat history against fixed
 * rules before it is used. DailySummary copies its lists into read-only wrappers when it is built.
 * HistoryValidation reports each failed rule by throwing InvalidDataException with a short tag.
 * Encounter checks one finished encounter record and Daily checks a DailySummary. Both are made
 * from the same small checks: Day, Utc, Number, Counter and Prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.History
{
    internal sealed class DailySummary
    {
        internal string DayKey { get; }
        internal long EncounterCount { get; }
        internal double TotalCombatDuration { get; }
        internal IReadOnlyList<DailyPlayer> Players { get; }
        internal IReadOnlyList<DetailsEnemy> Enemies { get; }

        internal DailySummary(
            string day,
            long count,
            double duration,
            IReadOnlyList<DailyPlayer> players,
            IReadOnlyList<DetailsEnemy> enemies)
        {
            DayKey = day;
            EncounterCount = count;
            TotalCombatDuration = duration;
            // Copying into new lists means later edits to the caller's lists do not change this
            // summary. A null list argument makes the List constructor throw
            // ArgumentNullException.
            Players = new List<DailyPlayer>(players).AsReadOnly();
            Enemies = new List<DetailsEnemy>(enemies).AsReadOnly();
        }
    }

    internal static class HistoryValidation
    {
        internal static void Day(string day)
        {
            // Accepts only a 10-character date in exact yyyy-MM-dd form that names a real calendar
            // day, so an impossible day-of-month fails the parse.
            if (day == null || day.Length != 10 ||
                !DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
            {
                throw new InvalidDataException("DayKey");
            }
        }

        internal static void Utc(DateTimeOffset time)
        {
            // A zero offset is required, so a timestamp with a local offset is rejected even when
            // it is the same instant. Years outside 2000 through 9998 are refused as well.
            if (time.Offset != TimeSpan.Zero || time.Year < 2000 || time.Year > 9998)
            {
                throw new InvalidDataException("UtcTimestamp");
            }
        }

        internal static void Number(double value)
        {
            // Number and Counter are the range gates that every numeric field passes through.
            // Counter's lower bound of zero treats any negative count as corrupt data.
            if (!CombatSnapshotBuilder.FiniteNonnegative(value) || value > HistoryLimits.MaxNumeric)
            {
                throw new InvalidDataException("HistoryNumber");
            }
        }

        internal static void Counter(long value)
        {
            if (value < 0 || value > HistoryLimits.MaxCounter)
            {
                throw new InvalidDataException("HistoryCounter");
            }
        }

        internal static void Encounter(HistoryEncounter record)
        {
            // A null record, null details or an encounter not marked completed all fail under one
            // tag before any other field is read, which guards the later uses of record.Details.
            if (record?.Details == null || !record.Details.Completed)
            {
                throw new InvalidDataException("HistoryNotCompleted");
            }
            Day(record.DayKey);
            Utc(record.StartedUtc);
            Utc(record.FinishedUtc);
            Utc(record.FinalizedUtc);
            // The timeline must run started, then finished, then finalized. The stored Duration
            // must match finished minus started within 0.001 s: a 90.0005 s gap with Duration 90
            // passes, but 90.002 fails.
            if (record.StartedUtc > record.FinishedUtc ||
                record.FinishedUtc > record.FinalizedUtc ||
                Math.Abs((record.FinishedUtc - record.StartedUtc).TotalSeconds - record.Details.Duration) > 0.001)
            {
                throw new InvalidDataException("HistoryTimeline");
            }

            CombatDetailsEncounter details = record.Details;
            // At least one player is required because the snapshot built next takes the first
            // player's id.
            if (details.Players.Count == 0)
            {
                throw new InvalidDataException("HistoryPlayers");
            }
            // Wraps the details in a CombatDetailsSnapshot so that CombatDetailsCodec.Validate
            // checks them as well, with the first player's id as that snapshot's player.
            CombatDetailsCodec.Validate(new CombatDetailsSnapshot(
                1, details.HostEpoch, 1,
                details.Players[0].PlayerId,
                null, details));
            Number(details.Duration);
            // Every per-player damage figure and damage-type entry goes through Number, and every
            // count goes through Counter.
            foreach (DetailsPlayer player in details.Players)
            {
                Number(player.TotalDamage);
                Number(player.Dps);
                Number(player.LargestHit);
                Number(player.PolicyScaledDamage);
                foreach (double value in player.DamageByType)
                {
                    Number(value);
                }
                DetailsDefense defense = player.Defense;
                Number(defense.DamageTaken);
                Number(defense.DamageBlocked);
                Number(defense.BarrierAbsorbed);
                Counter(defense.SuccessfulBlocks);
                Counter(defense.SuccessfulParries);
                Counter(defense.SuccessfulDodges);
                Counter(defense.BarrierBreaks);
                Counter(player.Deaths);
                Counter(player.TotalKills);
                foreach (DetailsKill kill in player.KillsByEnemyType)
                {
                    Counter(kill.Count);
                }
            }
            // Enemy counts are only range-checked here. Unlike Daily, no ordering rule and no
            // killed-not-above-encountered rule is applied.
            foreach (DetailsEnemy enemy in details.Enemies)
            {
                Counter(enemy.EncounteredCount);
                Counter(enemy.KilledCount);
            }
        }

        internal static void Daily(DailySummary day)
        {
            Day(day.DayKey);
            Counter(day.EncounterCount);
            Number(day.TotalCombatDuration);
            // A daily summary must cover at least one encounter and one player, and HistoryLimits
            // caps the sizes of its player and enemy lists.
            if (day.EncounterCount == 0 ||
                day.Players.Count == 0 || day.Players.Count > HistoryLimits.MaxDailyPlayers ||
                day.Enemies.Count > HistoryLimits.MaxDailyEnemies)
            {
                throw new InvalidDataException("DailyCount");
            }
            // last and first track the previous id so the loop can demand non-zero ids in strictly
            // ascending order, which also rules out duplicates; ids 3, 7, 7 fail at the second 7.
            long last = 0;
            bool first = true;
            foreach (DailyPlayer player in day.Players)
            {
                if (player.PlayerId == 0 || (!first && player.PlayerId <= last))
                {
                    throw new InvalidDataException("DailyPlayerOrder");
                }
                first = false;
                last = player.PlayerId;
                // A name may be empty but not null and not longer than 64 characters.
                if (player.LastKnownPlayerName == null || player.LastKnownPlayerName.Length > 64)
                {
                    throw new InvalidDataException("DailyName");
                }
                Utc(player.NameObservedUtc);
                Counter(player.EncountersParticipated);
                Counter(player.Deaths);
                Counter(player.TotalKills);
                Number(player.TotalDamage);
                // A player must appear in at least one of the day's encounters and at most all of
                // them. DamageByType must have exactly nine entries.
                if (player.EncountersParticipated == 0 ||
                    player.EncountersParticipated > day.EncounterCount ||
                    player.DamageByType.Count != 9 ||
                    player.KillsByEnemyType.Count > HistoryLimits.MaxDailyKills)
                {
                    throw new InvalidDataException("DailyShape");
                }
                // The type values must sum to TotalDamage within the larger of 0.0001 and a 0.001%
                // relative margin. For TotalDamage 50000 the margin is 0.5, so a sum of 50000.4
                // passes. Number(typeSum) also rejects a sum above MaxNumeric even when each part
                // fits.
                double typeSum = 0;
                foreach (double value in player.DamageByType)
                {
                    Number(value);
                    typeSum += value;
                }
                Number(typeSum);
                if (Math.Abs(typeSum - player.TotalDamage) >
                    Math.Max(0.0001, player.TotalDamage * 0.00001))
                {
                    throw new InvalidDataException("DailyTypeTotal");
                }
                DetailsDefense defense = player.Defense;
                // A missing Defense block fails under its own tag before any of its fields is
                // read.
                if (defense == null)
                {
                    throw new InvalidDataException("DailyDefense");
                }
                Number(defense.DamageTaken);
                Number(defense.DamageBlocked);
                Number(defense.BarrierAbsorbed);
                Counter(defense.SuccessfulBlocks);
                Counter(defense.SuccessfulParries);
                Counter(defense.SuccessfulDodges);
                Counter(defense.BarrierBreaks);
                // Kill entries must be in strictly ascending ordinal PrefabId order, so duplicates
                // and culture-sorted lists both fail. lastPrefab is null only before the first
                // entry.
                string lastPrefab = null;
                foreach (DetailsKill kill in player.KillsByEnemyType)
                {
                    Prefab(kill.PrefabId);
                    Counter(kill.Count);
                    if (lastPrefab != null &&
                        StringComparer.Ordinal.Compare(lastPrefab, kill.PrefabId) >= 0)
                    {
                        throw new InvalidDataException("DailyKillOrder");
                    }
                    lastPrefab = kill.PrefabId;
                }
            }
            string lastEnemyPrefab = null;
            foreach (DetailsEnemy enemy in day.Enemies)
            {
                Prefab(enemy.PrefabId);
                Counter(enemy.EncounteredCount);
                Counter(enemy.KilledCount);
                // An enemy's kills may not exceed its encounters, and enemies follow the same
                // strictly ascending ordinal PrefabId order as kills.
                if (enemy.KilledCount > enemy.EncounteredCount ||
                    (lastEnemyPrefab != null &&
                     StringComparer.Ordinal.Compare(lastEnemyPrefab, enemy.PrefabId) >= 0))
                {
                    throw new InvalidDataException("DailyEnemyOrder");
                }
                lastEnemyPrefab = enemy.PrefabId;
            }
        }

        private static void Prefab(string value)
        {
            // Prefab ids must be 1 to 128 characters long.
            if (string.IsNullOrEmpty(value) || value.Length > 128)
            {
                throw new InvalidDataException("HistoryPrefab");
            }
        }
    }
}
