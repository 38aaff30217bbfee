using System;
using System.Collections.Generic;
using System.IO;
using DiagnosticDamageProbe.History;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe
{
    /// <summary>
    /// The plug-in's link to the host over the server peer's ZRpc, used once the compatibility
    /// handshake with that peer is ready. Clients send history reads and receive the replies,
    /// revision notices and details snapshots. On the server the host side answers every ready
    /// peer from its HistoryReadService, and the local player's reads are answered in-process.
    /// </summary>
    internal sealed class DamageCommitTransport : IDisposable
    {
        internal const string RequestRpc = "CombatMeter.HistoryRead.v1";
        internal const string ResponseRpc = "CombatMeter.HistoryReadResult.v1";
        internal const string RevisionRpc = "CombatMeter.HistoryRevision.v1";
        internal const string DetailsRpc = "CombatMeter.Details.v1";
        /// <summary>
        /// Every history frame starts with the cache mode byte: 0 HistoryReadCodec, 1
        /// StatisticsReadCodec, 2 StatisticsSnapshotCodec.
        /// </summary>
        private const byte HistoryMode = 0, StatisticsMode = 1, SnapshotMode = 2;

        private sealed class Link { internal ZRpc Rpc; internal Guid Connection; }
        private sealed class Pending { internal Action<HistoryReadResult, string> Done; internal Guid Connection; internal double Due; }

        private readonly string _root;
        private readonly CombatDetailsStore _details;
        private readonly Func<double> _now;
        private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
        private readonly Dictionary<ZRpc, Link> _hosted = new Dictionary<ZRpc, Link>();
        private Link _local;
        private ZNet _net;
        private bool _hostFailed;
        private ZNetPeer _serverPeer;
        private ZRpc _serverRpc;
        private long _host;

        internal HistoryReadCache HistoryCache { get; }
        internal EncounterHistoryStore Store { get; private set; }
        internal HistoryReadService Service { get; private set; }
        /// <summary>
        /// Epoch of this host's session; encounters finished under it count towards the session.
        /// </summary>
        internal Guid HostEpoch { get; private set; }
        /// <summary>
        /// Raised with each revision notice of the host the cache is bound to.
        /// </summary>
        internal event Action<StatisticsRevision> HistoryChanged;
        /// <summary>
        /// True while reads can be sent: to a ready server peer, or in-process on the host.
        /// </summary>
        internal bool Ready => _host != 0;

        internal DamageCommitTransport(string root, CombatDetailsStore details)
        {
            _root = root; _details = details; _now = () => UnityEngine.Time.unscaledTime;
            HistoryCache = new HistoryReadCache(Plugin.TransportLog);
        }

        /// <summary>
        /// Runs once per frame: follows the current ZNet (starting the host side on a server),
        /// binds the server peer or the newly ready client peers, and fails reads that went
        /// unanswered for 30 seconds.
        /// </summary>
        internal void Update()
        {
            ZNet net = ZNet.instance;
            if (!ReferenceEquals(net, _net) || (_net is not null && !_net)) { Stop(); _net = net ? net : null; }
            if (_net is null) return;
            if (_net.IsServer())
            {
                // The world's id names its history folder, so the host waits until the world is known.
                if (Service is null && !_hostFailed && _net.GetWorldUID() != 0) StartHost(_net.GetWorldUID());
                if (Service is not null) BindPeers();
            }
            else BindServer();
            if (_pending.Count == 0) return;
            double now = _now();
            foreach (var pair in new List<KeyValuePair<long, Pending>>(_pending))
                if (now >= pair.Value.Due) Fail(pair.Key, "Timeout");
        }

        private void StartHost(long world)
        {
            try
            {
                Store = new EncounterHistoryStore(_root, EncounterHistoryStore.WorldKey(world), log: Plugin.TransportLog);
                HostEpoch = Guid.NewGuid();
                Service = new HistoryReadService(Store, HostEpoch, DateTimeOffset.UtcNow, Plugin.TransportLog);
                // Subscribed after the service, so the session has counted the encounter before
                // the notice goes out.
                Store.Accepted += Changed;
                _local = new Link();
                _host = ZDOMan.GetSessionID();
                HistoryCache.Bind(_host);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is ArgumentException)
            {
                // A world locked by another process, or an unusable folder, leaves this server
                // without history until the world changes.
                _hostFailed = true; Service?.Dispose(); Service = null; Store?.Dispose(); Store = null;
                Plugin.Warn("CombatHistoryUnavailable reason=" + ex.GetType().Name + ":" + ex.Message);
            }
        }

        private void BindPeers()
        {
            var current = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in _net.GetPeers())
            {
                if (!CompatibilityRuntime.IsReady(peer)) continue;
                ZRpc rpc = peer.m_rpc; current.Add(rpc);
                if (_hosted.ContainsKey(rpc)) continue;
                var link = new Link { Rpc = rpc };
                _hosted.Add(rpc, link);
                rpc.Register<ZPackage>(RequestRpc, (sender, package) => { if (_hosted.TryGetValue(sender, out var from) && ReferenceEquals(from, link)) Serve(link, Bytes(package, HistoryReadLimits.MaxRequestBytes + 1)); });
            }
            foreach (ZRpc rpc in new List<ZRpc>(_hosted.Keys)) if (!current.Contains(rpc)) _hosted.Remove(rpc);
        }

        private void BindServer()
        {
            ZNetPeer peer = _net.GetServerPeer();
            ZRpc rpc = peer != null && CompatibilityRuntime.IsReady(peer) ? peer.m_rpc : null;
            if (ReferenceEquals(rpc, _serverRpc)) return;
            Unbind("ServerChanged");
            if (rpc == null) return;
            _serverPeer = peer; _serverRpc = rpc; _host = peer.m_uid;
            HistoryCache.Bind(_host);
            rpc.Register<ZPackage>(ResponseRpc, (sender, package) => { if (ReferenceEquals(sender, _serverRpc)) Reply(Bytes(package, HistoryReadLimits.MaxResponseBytes + 1)); });
            rpc.Register<ZPackage>(RevisionRpc, (sender, package) => { if (ReferenceEquals(sender, _serverRpc)) Revision(Bytes(package, StatisticsSnapshotCodec.MaxRevisionBytes)); });
            rpc.Register<ZPackage>(DetailsRpc, (sender, package) => Details(sender, Bytes(package, CombatDetailsCodec.MaxBytes)));
        }

        private void Unbind(string reason)
        {
            // The link is dropped before the waiting reads fail, so a caller that asks again at
            // once is refused instead of reaching the old host.
            bool bound = _host != 0;
            _serverPeer = null; _serverRpc = null; _host = 0;
            if (bound) HistoryCache.Clear(reason);
            foreach (long id in new List<long>(_pending.Keys)) Fail(id, reason);
        }

        private void Stop()
        {
            _hosted.Clear(); _local = null; _hostFailed = false;
            Unbind("Stopped");
            if (Store is not null) Store.Accepted -= Changed;
            // The service ends its session before the store makes its final flush.
            Service?.Dispose(); Service = null;
            Store?.Dispose(); Store = null;
            _net = null;
        }

        public void Dispose() => Stop();

        internal long RequestHistory(HistoryQuery query, int offset, int limit, string key, Action<HistoryReadResult, string> callback)
            => Send(query, offset, limit, key, HistoryMode, callback);

        internal long RequestStatistics(HistoryQuery query, int offset, int limit, string key, Action<HistoryReadResult, string> callback)
            => Send(query, offset, limit, key, StatisticsMode, callback);

        internal long RequestStatisticsSnapshot(Action<StatisticsSnapshot, string> callback)
            => Send(HistoryQuery.Session, 0, HistoryReadLimits.DefaultPage, "", SnapshotMode, (result, failure) => callback?.Invoke(result == null ? null : new StatisticsSnapshot(result), failure));

        internal void CancelHistoryRequest(long id)
        {
            _pending.Remove(id);
            HistoryCache.Cancel(id);
        }

        /// <summary>
        /// Throws when no host can be reached or the request is refused by its own checks; the
        /// callers report that as a failed read. The callback may run before this returns.
        /// </summary>
        private long Send(HistoryQuery query, int offset, int limit, string key, byte mode, Action<HistoryReadResult, string> callback)
        {
            if (_host == 0) throw new InvalidOperationException("TransportUnavailable");
            HistoryCache.Bind(_host);
            HistoryReadRequest request = HistoryCache.Begin(query, _now(), offset, limit, key, mode);
            _pending[request.RequestId] = new Pending { Done = callback, Connection = request.ConnectionId, Due = _now() + 30.0 };
            byte[] frame = Frame(mode, HistoryReadCodec.EncodeRequest(request));
            try
            {
                if (_local != null) Serve(_local, frame);
                else _serverRpc.Invoke(RequestRpc, new ZPackage(frame));
            }
            catch { _pending.Remove(request.RequestId); HistoryCache.Cancel(request.RequestId); throw; }
            return request.RequestId;
        }

        private void Reply(byte[] frame)
        {
            if (frame == null || frame.Length < 2 || frame[0] > SnapshotMode) return;
            byte mode = frame[0]; byte[] body = Body(frame);
            if (HistoryCache.Accept(_host, body, _now(), out HistoryReadResult result, mode == StatisticsMode, mode == SnapshotMode))
            {
                Complete(result.Request.RequestId, result.Request.ConnectionId, result, null);
                return;
            }
            // A refused reply still ends the read it answers (a changed session, a stale revision),
            // so the caller can ask again instead of waiting for the timeout.
            try
            {
                HistoryReadRequest request = mode == SnapshotMode ? StatisticsSnapshotCodec.Decode(body).Data.Request
                    : mode == StatisticsMode ? StatisticsReadCodec.Decode(body).Request : HistoryReadCodec.DecodeResponse(body).Request;
                Complete(request.RequestId, request.ConnectionId, null, "Rejected");
            }
            catch (Exception ex) when (DataError(ex)) { }
        }

        private void Complete(long id, Guid connection, HistoryReadResult result, string failure)
        {
            if (!_pending.TryGetValue(id, out Pending pending) || pending.Connection != connection) return;
            _pending.Remove(id);
            try { pending.Done?.Invoke(result, failure); }
            catch (Exception ex) { Plugin.Warn("CombatHistoryReadCallbackFailed reason=" + ex.GetType().Name); }
        }

        private void Fail(long id, string reason)
        {
            if (!_pending.TryGetValue(id, out Pending pending)) return;
            HistoryCache.Cancel(id);
            Complete(id, pending.Connection, null, reason);
        }

        private void Revision(byte[] bytes)
        {
            StatisticsRevision revision;
            try { revision = StatisticsSnapshotCodec.Revision(bytes); }
            catch (Exception ex) when (DataError(ex)) { Plugin.TransportLog("CombatHistoryRevisionRejected reason=" + ex.Message); return; }
            // A notice from another host epoch drops everything cached from the previous one.
            HistoryCache.ObserveEpoch(revision.Epoch);
            HistoryChanged?.Invoke(revision);
        }

        private void Details(ZRpc sender, byte[] bytes)
        {
            long from = ReferenceEquals(sender, _serverRpc) ? _serverPeer.m_uid : 0;
            CombatDetailsSnapshot snapshot;
            try { snapshot = CombatDetailsCodec.Decode(bytes); }
            catch (Exception ex) when (DataError(ex)) { Plugin.TransportLog("CombatDetailsSnapshotRejected reason=" + ex.Message); return; }
            SnapshotApplyResult result = _details.Apply(snapshot, from, _net?.GetServerPeer()?.m_uid ?? 0);
            if (result != SnapshotApplyResult.Accepted) Plugin.TransportLog("CombatDetailsSnapshotRejected reason=" + result);
        }

        /// <summary>
        /// Host side: decodes one request, answers it through the codec its mode names, and
        /// remembers the connection so revision notices can be addressed to it.
        /// </summary>
        private void Serve(Link link, byte[] frame)
        {
            if (Service == null || frame == null || frame.Length < 2 || frame[0] > SnapshotMode) return;
            byte mode = frame[0]; byte[] reply;
            try
            {
                HistoryReadRequest request = HistoryReadCodec.DecodeRequest(Body(frame));
                link.Connection = request.ConnectionId;
                reply = mode == SnapshotMode ? StatisticsSnapshotCodec.Encode(Service.ReadStatisticsSnapshot(request))
                    : mode == StatisticsMode ? StatisticsReadCodec.Encode(Service.Read(request))
                    : HistoryReadCodec.EncodeBoundedResponse(Service.Read(request));
            }
            catch (Exception ex) when (DataError(ex)) { Plugin.TransportLog("CombatHistoryReadRequestRejected reason=" + ex.Message); return; }
            if (link == _local) Reply(Frame(mode, reply));
            else link.Rpc.Invoke(ResponseRpc, new ZPackage(Frame(mode, reply)));
        }

        /// <summary>
        /// Store subscriber: tells every connection that has read from this host the new history
        /// and session revisions.
        /// </summary>
        private void Changed(HistoryEncounter record, CombatDetailsEncounter before, CombatDetailsEncounter after)
        {
            var links = new List<Link>(_hosted.Values); if (_local != null) links.Add(_local);
            foreach (Link link in links)
            {
                if (link.Connection == Guid.Empty) continue;
                byte[] notice = StatisticsSnapshotCodec.Revision(new StatisticsRevision(Store.WorldIdentity, HostEpoch, Service.CurrentSession.SessionId, link.Connection, Store.Revision, Service.CurrentSession.Revision));
                if (link == _local) Revision(notice);
                else link.Rpc.Invoke(RevisionRpc, new ZPackage(notice));
            }
        }

        private static byte[] Frame(byte mode, byte[] body)
        {
            var frame = new byte[body.Length + 1]; frame[0] = mode; Buffer.BlockCopy(body, 0, frame, 1, body.Length); return frame;
        }
        private static byte[] Body(byte[] frame)
        {
            var body = new byte[frame.Length - 1]; Buffer.BlockCopy(frame, 1, body, 0, body.Length); return body;
        }
        /// <summary>
        /// Oversized packages are dropped before their bytes are copied.
        /// </summary>
        private static byte[] Bytes(ZPackage package, int max) => package != null && package.Size() <= max ? package.GetArray() : null;
        private static bool DataError(Exception ex) => ex is InvalidDataException || ex is EndOfStreamException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException;
    }
}
