/*
 * Holds one player's totals for a day or a session as an immutable record. HistoryJson.ReadDaily
 * builds it from JSON and checks its derived TotalKills against the stored field, and WriteDaily
 * writes it back out.
 */
using System;
using System.Collections.Generic;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.History
{
    /// <summary>
    /// One player's totals within a day or a session. The constructor copies both lists, like
    /// DailySummary.
    /// </summary>
    internal sealed class DailyPlayer
    {
        internal long PlayerId { get; }
        internal string LastKnownPlayerName { get; }
        internal DateTimeOffset NameObservedUtc { get; }
        internal long EncountersParticipated { get; }
        internal double TotalDamage { get; }
        internal IReadOnlyList<double> DamageByType { get; }
        internal DetailsDefense Defense { get; }
        internal long Deaths { get; }
        internal IReadOnlyList<DetailsKill> KillsByEnemyType { get; }
        internal long TotalKills { get; }

        internal DailyPlayer(long id, string name, DateTimeOffset observed, long encounters,
            double total, IReadOnlyList<double> types, DetailsDefense defense, long deaths,
            IReadOnlyList<DetailsKill> kills)
        {
            PlayerId = id; LastKnownPlayerName = name; NameObservedUtc = observed;
            EncountersParticipated = encounters; TotalDamage = total;
            // Copying means later changes to the caller's lists do not reach this record. A null
            // list throws ArgumentNullException from the List constructor.
            DamageByType = new List<double>(types).AsReadOnly();
            Defense = defense; Deaths = deaths;
            KillsByEnemyType = new List<DetailsKill>(kills).AsReadOnly();
            // TotalKills is summed here rather than passed in, and checked makes an overflowing
            // sum throw OverflowException. Example: kill counts of 3 and 4 give TotalKills 7.
            long all = 0;
            foreach (DetailsKill k in kills) all = checked(all + k.Count);
            TotalKills = all;
        }
    }
}
