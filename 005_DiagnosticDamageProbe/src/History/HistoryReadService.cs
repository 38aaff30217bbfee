/*
 * Serves read requests over an encounter history store and a combat session accumulator that it
 * creates and subscribes to the store's Accepted event. Read validates the request, checks the
 * caller's expected session and whether the session has ended, and then dispatches on the query
 * kind. Result stamps every answer with the world identity, epoch, session id and both revision
 * counters. ReadStatisticsSnapshot starts from a Session read, adds the first page of recent
 * encounters, and rejects the snapshot if either revision moved in between. Dispose unsubscribes
 * the accumulator and ends it.
 */
using System.Linq;

namespace DiagnosticDamageProbe.History
{
    internal sealed class HistoryReadService : System.IDisposable
    {
        readonly EncounterHistoryStore _store;
        readonly System.Guid _epoch;
        internal CombatSessionAccumulator CurrentSession { get; }
        internal HistoryReadService(EncounterHistoryStore store, System.Guid epoch,
            System.DateTimeOffset start, System.Action<string> log = null)
        {
            _store = store ?? throw new System.ArgumentNullException(nameof(store));
            _epoch = epoch;
            CurrentSession = new CombatSessionAccumulator(epoch, start, log);
            // Every encounter the store accepts reaches the session through this handler. Dispose
            // removes the same handler, so the store keeps a reference to the accumulator until
            // disposal.
            _store.Accepted += CurrentSession.Accept;
        }
        internal StatisticsSnapshot ReadStatisticsSnapshot(HistoryReadRequest request)
        {
            // Read runs first even for a non-Session query, so the InvalidRequest failure still
            // carries the identity and revision stamps that Read filled in.
            HistoryReadResult result = Read(request);
            if (request.Query != HistoryQuery.Session)
            {
                return new StatisticsSnapshot(result.Failure(HistoryReadStatus.InvalidRequest));
            }
            if (result.Status != HistoryReadStatus.Ok)
            {
                return new StatisticsSnapshot(result);
            }
            // The page is read after the session result, and the revision check below detects any
            // change in between. For example, if result.HistoryRevision is 7 and an encounter is
            // accepted that moves the store to 8, the snapshot becomes Unavailable rather than
            // mixing two revisions.
            HistoryListItem[] firstPage = _store.GetRecentEncounters(HistoryLimits.MaxEncounters)
                .Take(HistoryReadLimits.DefaultPage).Select(HistoryListItem.From).ToArray();
            if (result.HistoryRevision != _store.Revision ||
                result.SessionRevision != CurrentSession.Revision)
            {
                return new StatisticsSnapshot(result.Failure(HistoryReadStatus.Unavailable));
            }
            // Result sets TotalEncounterCount to 0 for Session queries, so it is replaced here
            // with the store count; StatisticsSnapshot.HasMore compares the page against this
            // value.
            return new StatisticsSnapshot(new HistoryReadResult(request, result.Status,
                result.WorldIdentity, result.HostEpoch, result.SessionId,
                result.HistoryRevision, result.SessionRevision, _store.Count,
                null, firstPage, result.Session, null, null));
        }
        internal HistoryReadResult Read(HistoryReadRequest request)
        {
            HistoryReadStatus status = HistoryReadStatus.Ok;
            // Only InvalidDataException from Validate is turned into InvalidRequest; any other
            // exception propagates to the caller.
            try { request.Validate(); } catch (System.IO.InvalidDataException) {
                status = HistoryReadStatus.InvalidRequest;
            }
            // Guid.Empty means the caller does not pin a session, so any current session is
            // accepted.
            if (status == HistoryReadStatus.Ok && request.ExpectedSession != System.Guid.Empty &&
                request.ExpectedSession != CurrentSession.SessionId)
            {
                status = HistoryReadStatus.StaleSession;
            }
            // This check runs after the others and overrides InvalidRequest or StaleSession, so an
            // ended session always reports Unavailable.
            if (CurrentSession.Ended) status = HistoryReadStatus.Unavailable;
            if (status != HistoryReadStatus.Ok)
            {
                return Result(request, status, null, null, null, null, null);
            }
            switch (request.Query)
            {
                case HistoryQuery.Metadata:
                    {
                        // Items hold only the first and last entries of the recent list. With a
                        // single encounter, that same encounter appears twice; with none, the
                        // array is empty.
                        var recent = _store.GetRecentEncounters(HistoryLimits.MaxEncounters);
                        return Result(request, status,
                            _store.GetAvailableDays(),
                            recent.Count == 0 ? System.Array.Empty<HistoryListItem>() :
                                new[] { HistoryListItem.From(recent[0]), HistoryListItem.From(recent[recent.Count - 1]) },
                            null, null, null);
                    }
                case HistoryQuery.Session:
                    if (!CurrentSession.Available)
                    {
                        status = HistoryReadStatus.Unavailable;
                        return Result(request,status, null, null, null, null, null);
                    }
                    return Result(request,status, null, null,
                        CurrentSession.Read(), null, null);
                case HistoryQuery.Page:
                    // An Offset past the end of the list yields an empty page rather than an
                    // error.
                    return Result(request, status, null,
                        _store.GetRecentEncounters(HistoryLimits.MaxEncounters)
                            .Skip(request.Offset).Take(request.Limit).Select(HistoryListItem.From).ToArray(),
                        null, null, null);
                case HistoryQuery.Detail:
                    HistoryEncounter detail = _store.GetEncounter(request.Key);
                    // NotFound is still returned through Result, with a null detail.
                    if (detail == null) status = HistoryReadStatus.NotFound;
                    return Result(request,status, null, null, null, detail, null);
                case HistoryQuery.Days:
                    return Result(request,status, _store.GetAvailableDays(), null,
                        null, null, null);
                case HistoryQuery.Daily:
                    DailySummary daily = _store.GetDailySummary(request.Key);
                    if (daily == null) status = HistoryReadStatus.NotFound;
                    return Result(request,status, null, null, null, null, daily);
            }
            // Reached only when Query is none of the six handled values, even if Validate accepted
            // the request.
            throw new System.IO.InvalidDataException(nameof(request.Query));
        }
        HistoryReadResult Result(HistoryReadRequest request, HistoryReadStatus status,
            System.Collections.Generic.IReadOnlyList<string> days,
            System.Collections.Generic.IReadOnlyList<HistoryListItem> items,
            CombatSessionSummary session, HistoryEncounter detail, DailySummary daily)
        {
            // The store count is filled only for successful Metadata and Page results; every other
            // result gets 0.
            return new HistoryReadResult(request, status, _store.WorldIdentity, _epoch,
                CurrentSession.SessionId, _store.Revision, CurrentSession.Revision,
                status == HistoryReadStatus.Ok && (request.Query == HistoryQuery.Metadata ||
                request.Query == HistoryQuery.Page) ? _store.Count : 0,
                days, items, session, detail, daily);
        }
        public void Dispose()
        {
            // The handler is removed before End, so no accepted encounter is delivered to the
            // accumulator after it has ended.
            _store.Accepted -= CurrentSession.Accept;
            CurrentSession.End();
        }
    }
}
