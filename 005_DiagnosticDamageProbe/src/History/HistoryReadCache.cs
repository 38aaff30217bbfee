/*
 * A client-side cache for history read responses that ties each response back to a request it
 * sent. Bind fixes the host peer. Begin registers an outgoing request with a 30-unit deadline and
 * marks it as the newest for its key. Accept decodes a response from that host and checks it
 * against the pending request, the current session and the revisions. It then stores the result
 * under a mode-prefixed key, evicting in first-stored order to respect entry and byte caps. Get
 * looks up stored plain history results. Clear wipes all state and issues a new ConnectionId, so
 * responses to requests made before the wipe are refused.
 */
using System;
using System.Collections.Generic;

namespace DiagnosticDamageProbe.History
{
    internal sealed class HistoryReadCache
    {
        private readonly Action<string> _log;
        /// <summary>
        /// Every request carries ConnectionId, and a response must echo it. Clear replaces it.
        /// </summary>
        internal Guid ConnectionId { get; private set; } = Guid.NewGuid();
        internal Guid SessionId { get; private set; }
        internal Guid HostEpoch { get; private set; }
        internal string WorldIdentity { get; private set; }
        internal long HostPeer { get; private set; }
        internal long HistoryRevision { get; private set; }
        internal long SessionRevision { get; private set; }
        /// <summary>
        /// _pending maps a request id to the request, its deadline and its mode, where Accept uses
        /// 0 for history, 1 for statistics and 2 for snapshot.
        /// </summary>
        private readonly Dictionary<long, (HistoryReadRequest Request, double Due, byte Mode)> _pending = new Dictionary<long, (HistoryReadRequest Request, double Due, byte Mode)>();
        /// <summary>
        /// _latest maps each mode-prefixed key to the newest request id for it, so only the most
        /// recent of several identical requests can be accepted.
        /// </summary>
        private readonly Dictionary<string, long> _latest = new Dictionary<string, long>();
        /// <summary>
        /// _entries holds results with their encoded size. _order keeps keys in first-stored order
        /// for eviction. _bytes is the running total of stored sizes.
        /// </summary>
        private readonly Dictionary<string, (HistoryReadResult Result, int Bytes)> _entries = new Dictionary<string, (HistoryReadResult Result, int Bytes)>();
        private readonly Queue<string> _order = new Queue<string>();
        /// <summary>
        /// _next is the last request id handed out. Ids start at 1, and the checked increment
        /// throws on overflow.
        /// </summary>
        private long _next;
        private int _bytes;
        internal int Count { get { return _entries.Count; } }
        internal int Bytes { get { return _bytes; } }

        internal HistoryReadCache(Action<string> log = null) { _log = log; }

        internal void Bind(long host)
        {
            if (host == 0) throw new ArgumentException("HostPeer");
            // Binding a different host wipes all state and then records the new host. Clear resets
            // HostPeer to 0, which is why the assignment comes after it. Binding the same host
            // again does nothing.
            if (HostPeer != host) { Clear("HostChanged"); HostPeer = host; }
        }

        internal void ObserveEpoch(Guid epoch)
        {
            // Clears only when an epoch is already known and the new one differs from it.
            if (HostEpoch != Guid.Empty && epoch != HostEpoch) Clear("HostEpochChanged");
        }

        private static string Key(HistoryReadRequest q, byte mode)
        {
            // The mode prefix stops the same query in different modes from sharing a cache slot or
            // a latest-request slot.
            return mode + ":" + q.CacheKey;
        }

        internal HistoryReadRequest Begin(
            HistoryQuery query,
            double now,
            int offset = 0,
            int limit = HistoryReadLimits.DefaultPage,
            string key = "",
            byte mode = 0)
        {
            // Expired requests are dropped first so that they do not count against MaxPending.
            var expired = new List<long>();
            foreach (var pair in _pending) if (now >= pair.Value.Due) expired.Add(pair.Key);
            foreach (long id in expired) RemovePending(id);
            if (_pending.Count >= HistoryReadLimits.MaxPending) {
                throw new InvalidOperationException("PendingCapacity");
            }
            // The id is taken before Validate, so a request that fails validation still uses up an
            // id.
            var req = new HistoryReadRequest(ConnectionId, checked(++_next), SessionId,
                query, offset, limit, key);
            req.Validate();
            string semantic = Key(req, mode);
            // Any pending request with the same key is withdrawn, so at most one request per key
            // is in flight and an older request's response will be refused.
            var stale = new List<long>(_pending.Keys);
            foreach (long id in stale) { if (Key(_pending[id].Request, _pending[id].Mode) == semantic) RemovePending(id); }
            // The deadline is 30 units on the same clock that Accept compares now against.
            _pending.Add(req.RequestId, (req, now + 30.0, mode));
            _latest[semantic] = req.RequestId;
            return req;
        }

        internal HistoryReadResult Get(
            HistoryQuery query, int offset = 0, int limit = HistoryReadLimits.DefaultPage, string key = "")
        {
            // The key is built by hand with mode 0, so only plain history results are reachable
            // here. It finds an entry only when this text equals the mode-0 Key of the stored
            // request.
            string semantic = "0:" +
                ((byte)query) + ":" + offset + ":" + limit + ":" + key;
            return _entries.TryGetValue(semantic, out var entry)
                ? entry.Result : null;
        }

        internal bool Accept(
            long sender,
            byte[] bytes,
            double now,
            out HistoryReadResult accepted,
            bool statistics = false,
            bool snapshot = false)
        {
            accepted = null;
            // Responses are accepted only from the bound host. While no host is bound, HostPeer is
            // 0 and every sender is refused.
            if (sender == 0 || sender != HostPeer)
            {
                return Reject("WrongHost");
            }
            HistoryReadResult result;
            try
            {
                // The mode flags pick the decoder, and snapshot takes precedence over statistics.
                result = snapshot ? StatisticsSnapshotCodec.Decode(bytes).Data :
                    statistics ? StatisticsReadCodec.Decode(bytes) :
                    HistoryReadCodec.DecodeResponse(bytes);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException ||
                                       ex is System.IO.EndOfStreamException ||
                                       ex is ArgumentException ||
                                       ex is OverflowException)
            {
                // An incompatible schema wipes all state but keeps the bound host, so responses
                // from that host to new requests can still be accepted.
                if (ex.Message == "IncompatibleSchema")
                {
                    long oldHost = HostPeer;
                    Clear("IncompatibleSchema");
                    HostPeer = oldHost;
                }
                return Reject(ex.Message == "IncompatibleSchema" ?
                    "IncompatibleSchema" : "MalformedPayload");
            }
            var request = result.Request;
            byte mode = snapshot ? (byte)2 : statistics ? (byte)1 : (byte)0;
            string semantic = Key(request, mode);
            // The response must echo this connection's id and an id that is still pending.
            if (request.ConnectionId != ConnectionId ||
                !_pending.TryGetValue(request.RequestId, out var pending))
            {
                return Reject("UnknownOrPreviousConnection");
            }
            if (now >= pending.Due)
            {
                RemovePending(request.RequestId);
                return Reject("Expired");
            }
            // Mode, key and expected session must match what was sent, and the request must still
            // be the latest one for its key.
            if (pending.Mode != mode ||
                pending.Request.CacheKey != request.CacheKey ||
                pending.Request.ExpectedSession != request.ExpectedSession ||
                !_latest.TryGetValue(semantic, out long latest) ||
                latest != request.RequestId)
            {
                return Reject("CorrelationMismatch");
            }
            // A StaleSession status wipes state while keeping the host and makes the caller
            // request again. Once a session is known, any change of session, epoch or world does
            // the same.
            if (result.Status == HistoryReadStatus.StaleSession ||
                (SessionId != Guid.Empty &&
                 (result.SessionId != SessionId ||
                  result.HostEpoch != HostEpoch ||
                  result.WorldIdentity != WorldIdentity)))
            {
                long oldHost = HostPeer;
                Clear("WorldOrSessionChanged");
                HostPeer = oldHost;
                return Reject("SessionChangedRefreshRequired");
            }
            // Revisions older than those already seen are refused and the request is dropped.
            // Newer revisions discard every stored entry, so entries from different revisions
            // never sit together.
            if (result.HistoryRevision < HistoryRevision ||
                result.SessionRevision < SessionRevision)
            {
                RemovePending(request.RequestId);
                return Reject("StaleRevision");
            }
            if (result.HistoryRevision > HistoryRevision ||
                result.SessionRevision > SessionRevision)
            {
                ClearEntries();
            }
            RemovePending(request.RequestId);
            SessionId = result.SessionId;
            HostEpoch = result.HostEpoch;
            WorldIdentity = result.WorldIdentity;
            HistoryRevision = result.HistoryRevision;
            SessionRevision = result.SessionRevision;
            // Evicts in first-stored order until one more entry fits under both caps. If the byte
            // cap were 1000, with _bytes at 900 and a 200-byte response, keys are dequeued until
            // at least 100 bytes are freed.
            while (_entries.Count >= HistoryReadLimits.MaxCacheEntries || _bytes + bytes.Length > HistoryReadLimits.MaxCacheBytes)
            {
                string evict = _order.Dequeue();
                if (_entries.TryGetValue(evict, out var old))
                {
                    _bytes -= old.Bytes;
                    _entries.Remove(evict);
                }
            }
            // Replacing an existing key subtracts its old size but keeps its original place in the
            // queue.
            if (_entries.TryGetValue(semantic, out var previous))
            {
                _bytes -= previous.Bytes;
            }
            else
            {
                _order.Enqueue(semantic);
            }
            _entries[semantic] = (result, bytes.Length);
            _bytes += bytes.Length;
            accepted = result;
            Log("CombatHistoryReadResponseAccepted query=" +
                request.Query + " status=" + result.Status +
                " request=" + request.RequestId + " bytes=" + bytes.Length);
            return true;
        }

        private void RemovePending(long id)
        {
            // The _latest entry is removed only while it still points at this id, so a newer
            // request for the same key stays the latest.
            if (_pending.TryGetValue(id, out var pending))
            {
                _pending.Remove(id);
                string semantic = Key(pending.Request, pending.Mode);
                if (_latest.TryGetValue(semantic, out long latest) && latest == id)
                {
                    _latest.Remove(semantic);
                }
            }
        }

        internal void Cancel(long id)
        {
            RemovePending(id);
        }

        private void ClearEntries()
        {
            _entries.Clear();
            _order.Clear();
            _bytes = 0;
        }

        internal void Clear(string reason)
        {
            // hadState only decides whether the clear gets logged.
            bool hadState = Count != 0 || _pending.Count != 0 ||
                HostPeer != 0 || SessionId != Guid.Empty ||
                HostEpoch != Guid.Empty || WorldIdentity != null;
            ClearEntries();
            _pending.Clear();
            _latest.Clear();
            // A fresh ConnectionId makes any response to an earlier request fail the connection
            // check in Accept.
            ConnectionId = Guid.NewGuid();
            SessionId = Guid.Empty;
            HostEpoch = Guid.Empty;
            WorldIdentity = null;
            HostPeer = 0;
            HistoryRevision = 0;
            SessionRevision = 0;
            if (hadState)
            {
                Log("CombatHistoryReadCacheCleared reason=" + reason);
            }
        }

        private bool Reject(string reason)
        {
            Log("CombatHistoryReadResponseRejected reason=" + reason);
            return false;
        }

        private void Log(string message)
        {
            // Logging failures are swallowed so they cannot abort cache updates.
            try { _log?.Invoke(message); }
            catch { }
        }
    }
}
