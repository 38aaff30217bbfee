using System;
using System.Globalization;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.History
{
    /// <summary>
    /// One finished encounter as history keeps it: the completed details with their wall-clock
    /// times and the day they count towards.
    /// </summary>
    internal sealed class HistoryEncounter
    {
        internal CombatDetailsEncounter Details { get; }
        internal DateTimeOffset StartedUtc { get; }
        internal DateTimeOffset FinishedUtc { get; }
        internal DateTimeOffset FinalizedUtc { get; }
        internal string DayKey { get; }
        /// <summary>
        /// "N"-format host epoch, a colon and the encounter id, e.g. "0123…cdef:7". The store's
        /// revision receipts use the same spelling.
        /// </summary>
        internal string Identity =>
            Details.HostEpoch.ToString("N") + ":" + Details.EncounterId.ToString(CultureInfo.InvariantCulture);

        internal HistoryEncounter(CombatDetailsEncounter details, DateTimeOffset started,
            DateTimeOffset finished, DateTimeOffset finalized, string day)
        {
            Details = details; StartedUtc = started; FinishedUtc = finished;
            FinalizedUtc = finalized; DayKey = day;
        }

        /// <summary>
        /// Same encounter and times with corrected details, as a terminal revision leaves it.
        /// </summary>
        internal HistoryEncounter Revised(CombatDetailsEncounter details)
        {
            return new HistoryEncounter(details, StartedUtc, FinishedUtc, FinalizedUtc, DayKey);
        }
    }
}
