/*
 * Lists the outcomes of adding an encounter to history and fixes the limits that history uses:
 * schema version, retention defaults with their allowed ranges, per-day caps and numeric ceilings.
 */
namespace DiagnosticDamageProbe.History
{
    internal enum HistoryAddResult
    {
        Stored,
        Duplicate,
        ClosedDay,
        Rejected,
        Revised
    }

    /// <summary>Current-schema-only history limits.</summary>
    internal static class HistoryLimits
    {
        internal const int SchemaVersion = 1;
        /// <summary>
        /// The defaults of 100 encounters and 30 days lie inside the 10–500 and 7–365 ranges below.
        /// </summary>
        internal const int DefaultEncounters = 100;
        internal const int DefaultDays = 30;
        internal const int MinEncounters = 10;
        internal const int MaxEncounters = 500;
        internal const int MinDays = 7;
        internal const int MaxDays = 365;
        internal const int MaxDailyPlayers = 256;
        internal const int MaxDailyEnemies = 1024;
        internal const int MaxDailyKills = 1024;
        internal const int MaxReceiptBuckets = 8192;
        internal const int MaxReceiptRanges = 65536;
        internal const int MaxBucketRanges = 4096;
        internal const int MaxRevisions = 512;
        /// <summary>
        /// 32 × 1024 × 1024 bytes, that is 32 MiB.
        /// </summary>
        internal const int MaxFileBytes = 32 * 1024 * 1024;
        internal const double MaxNumeric = 1e18;
        internal const long MaxCounter = 1000000000000L;
    }
}
