/*
 * Holds the size and paging limits for history reads, the encounter identity format check, and the
 * request and result types the codec serializes. A request's Validate ties its query to the
 * pagination and key values it may carry. A result copies its lists and can turn itself into a
 * header-only failure.
 */
using System;
using System.Globalization;
using System.IO;

namespace DiagnosticDamageProbe.History
{
    internal static class HistoryReadLimits
    {
        internal const int Schema = 1;
        internal const int DefaultPage = 20;
        internal const int MaxPage = 50;
        internal const int MaxRequestBytes = 256;
        /// <summary>
        /// MaxResponseBytes is the cap the codec's Write and Read apply to responses, and MaxOffset
        /// bounds how far a page request may skip.
        /// </summary>
        internal const int MaxResponseBytes = 1048576; internal const int MaxPending = 8; internal const int MaxCacheEntries = 16; internal const int MaxCacheBytes = 4194304; internal const int MaxOffset = 500;
        /// <summary>
        /// Accepts a 32-digit hexadecimal Guid in N format, a colon, and a positive decimal
        /// sequence. The colon must be at index 32, which also rejects null. The round-trip
        /// comparison rejects leading zeros, so ':7' passes and ':07' does not.
        /// </summary>
        internal static void Identity(string id)
        {
            Guid guid; long seq;
            // The 53-character cap leaves 20 characters after the colon for the sequence.
            if (id?.IndexOf(':') != Guid.Empty.ToString("N").Length || id.Length > 32 + 1 + 20 || !Guid.TryParseExact(id.Substring(0, 32), "N", out guid) || guid == Guid.Empty || !long.TryParse(id.Substring(33), NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq <= 0 || seq.ToString(CultureInfo.InvariantCulture) != id.Substring(33)) throw new InvalidDataException("EncounterIdentity");
        }
    }
    internal sealed class HistoryReadRequest
    {
        internal Guid ConnectionId { get; } internal long RequestId { get; } internal Guid ExpectedSession { get; }
        internal HistoryQuery Query { get; } internal int Offset { get; } internal int Limit { get; } internal string Key { get; }
        /// <summary>
        /// Leaves out the connection and request ids, so identical queries from different requests
        /// share one key.
        /// </summary>
        internal string CacheKey => ((byte)Query) + ":" + Offset + ":" + Limit + ":" + Key;
        internal HistoryReadRequest(Guid connection, long request, Guid session, HistoryQuery query, int offset = 0, int limit = HistoryReadLimits.DefaultPage, string key = "") { ConnectionId = connection; RequestId = request; ExpectedSession = session; Query = query; Offset = offset; Limit = limit; Key = key; }
        internal void Validate()
        {
            // The query must lie between Metadata and Daily in enum order.
            if (ConnectionId == Guid.Empty || RequestId <= 0 || Query < HistoryQuery.Metadata || Query > HistoryQuery.Daily || Key == null) throw new InvalidDataException("RequestHeader");
            // Only Page uses offset and limit. Every other query must carry the defaults 0 and 20,
            // so equal queries encode and cache the same way.
            if (Offset < 0 || Offset > HistoryReadLimits.MaxOffset || Limit < 1 || Limit > HistoryReadLimits.MaxPage) throw new InvalidDataException("Pagination"); if (Query != HistoryQuery.Page && (Offset != 0 || Limit != HistoryReadLimits.DefaultPage)) throw new InvalidDataException("UnusedPagination");
            // Detail needs an encounter identity, Daily a day key, and every other query an empty
            // key.
            if (Query == HistoryQuery.Detail) HistoryReadLimits.Identity(Key); else if (Query == HistoryQuery.Daily) HistoryValidation.Day(Key); else if (Key.Length != 0) throw new InvalidDataException("UnusedKey");
        }
    }
    internal sealed class HistoryListItem
    {
        internal string Identity { get; } internal long EncounterId { get; } internal System.DateTimeOffset StartedUtc { get; } internal System.DateTimeOffset FinishedUtc { get; } internal double Duration { get; } internal int PlayerCount { get; } internal long TotalEnemiesKilled { get; } internal string DayKey { get; }
        internal HistoryListItem(string id, long encounter, System.DateTimeOffset start, System.DateTimeOffset finish, double duration, int players, long kills, string dayKey = null) { Identity = id; EncounterId = encounter; StartedUtc = start; FinishedUtc = finish; Duration = duration; PlayerCount = players; TotalEnemiesKilled = kills; DayKey = dayKey; }
        /// <summary>
        /// Kills are summed over the encounter's enemies. The day key is kept here, but the codec
        /// does not send it.
        /// </summary>
        internal static HistoryListItem From(HistoryEncounter e) { return new HistoryListItem(e.Identity, e.Details.EncounterId, e.StartedUtc, e.FinishedUtc, e.Details.Duration, e.Details.Players.Count, System.Linq.Enumerable.Sum(e.Details.Enemies, x => x.KilledCount), e.DayKey); }
    }
    internal sealed class HistoryReadResult
    {
        internal HistoryReadRequest Request { get; } internal HistoryReadStatus Status { get; } internal string WorldIdentity { get; }
        internal System.Guid HostEpoch { get; } internal System.Guid SessionId { get; } internal long HistoryRevision { get; } internal long SessionRevision { get; }
        internal int TotalEncounterCount { get; } internal System.Collections.Generic.IReadOnlyList<string> Days { get; } internal System.Collections.Generic.IReadOnlyList<HistoryListItem> Items { get; }
        internal DiagnosticDamageProbe.History.CombatSessionSummary Session { get; } internal HistoryEncounter Detail { get; } internal DiagnosticDamageProbe.History.DailySummary Daily { get; }
        /// <summary>
        /// Days and Items are copied into new read-only lists, with null becoming empty, so callers
        /// can't change a result through the lists they passed in.
        /// </summary>
        internal HistoryReadResult(HistoryReadRequest request, HistoryReadStatus status, string world, System.Guid epoch, System.Guid session, long historyRevision, long sessionRevision, int total = 0, System.Collections.Generic.IReadOnlyList<string> days = null, System.Collections.Generic.IReadOnlyList<HistoryListItem> items = null, DiagnosticDamageProbe.History.CombatSessionSummary summary = null, HistoryEncounter detail = null, DiagnosticDamageProbe.History.DailySummary daily = null) { Request = request; Status = status; WorldIdentity = world; HostEpoch = epoch; SessionId = session; HistoryRevision = historyRevision; SessionRevision = sessionRevision; TotalEncounterCount = total; Days = new System.Collections.Generic.List<string>(days ?? System.Array.Empty<string>()).AsReadOnly(); Items = new System.Collections.Generic.List<HistoryListItem>(items ?? System.Array.Empty<HistoryListItem>()).AsReadOnly(); Session = summary; Detail = detail; Daily = daily; }
        /// <summary>
        /// Keeps the request and session header but drops every body, which is all a non-Ok
        /// response encodes.
        /// </summary>
        internal HistoryReadResult Failure(HistoryReadStatus status) { return new HistoryReadResult(Request, status, WorldIdentity, HostEpoch, SessionId, HistoryRevision, SessionRevision); }
    }
}
