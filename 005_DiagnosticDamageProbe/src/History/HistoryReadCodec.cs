/*
 * Turns history read requests and their results into size-checked binary messages and back, using
 * a UTF-8 encoding that throws on invalid bytes. Every message starts with the schema number. A
 * response then repeats the request, status and session header, and only an Ok response carries
 * the body chosen by the query. Writers go through Write, whose bounded stream throws once the
 * output would pass the size cap. Readers go through Read, which rejects empty, oversized or not
 * fully consumed input, and decoding checks counts, order and cross-field shape as it reads each
 * field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.History
{
    internal static class HistoryReadCodec
    {
        /// <summary>
        /// The second argument makes decoding throw on malformed UTF-8 instead of substituting
        /// replacement characters, so a corrupt string fails the whole message.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Write-only wrapper that checks the output size cap before each write reaches the inner
        /// stream. It measures the inner stream's length, which for the fresh MemoryStream used
        /// here is the number of bytes written so far.
        /// </summary>
        private sealed class BoundedStream : Stream
        {
            private readonly Stream _inner;
            private readonly int _max;
            internal BoundedStream(Stream inner, int max) { _inner = inner; _max = max; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
            /// <summary>
            /// Example: with a cap of 256 and 250 bytes already written, an 8-byte write throws
            /// PayloadTooLarge and none of it is written; EncodeBoundedResponse catches that exact
            /// message.
            /// </summary>
            public override void Write(byte[] b, int o, int n) { if (_inner.Length + n > _max) throw new InvalidDataException("PayloadTooLarge"); _inner.Write(b, o, n); }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] b, int o, int n) => throw new NotSupportedException();
            public override long Seek(long o, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long n) => throw new NotSupportedException();
        }
        /// <summary>
        /// The writer leaves the bounded stream open, and the buffer is copied out only after
        /// Flush, so every byte the writer buffered has passed the cap check.
        /// </summary>
        private static byte[] Write(int max, Action<BinaryWriter> action)
        {
            using (var m = new MemoryStream())
            using (var b = new BoundedStream(m, max))
            using (var w = new BinaryWriter(b, Utf8, true)) { action(w); w.Flush(); return m.ToArray(); }
        }
        /// <summary>
        /// Runs the parser over the whole buffer. After it returns, any unread byte fails with
        /// TrailingBytes, so a message must be exactly as long as its fields.
        /// </summary>
        private static T Read<T>(byte[] bytes, int max, Func<BinaryReader, T> action)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > max) throw new InvalidDataException("PayloadSize");
            using (var m = new MemoryStream(bytes, false))
            using (var r = new BinaryReader(m, Utf8))
            {
                var value = action(r); if (m.Position != m.Length) throw new InvalidDataException("TrailingBytes"); return value;
            }
        }
        /// <summary>
        /// Writes a ushort byte length and then the UTF-8 bytes. The character cap is checked on
        /// the string and the 512-byte cap on the encoded bytes, the same two checks the reader
        /// applies.
        /// </summary>
        private static void String(BinaryWriter w, string s, int max = 128)
        {
            if (s == null || s.Length > max) throw new InvalidDataException("StringChars");
            var b = Utf8.GetBytes(s); if (b.Length > 512) throw new InvalidDataException("StringBytes");
            w.Write((ushort)b.Length); w.Write(b);
        }
        /// <summary>
        /// ReadBytes returns a short array at end of stream instead of throwing, so the length is
        /// compared to turn truncation into an error.
        /// </summary>
        private static byte[] Exact(BinaryReader r, int n) { var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b; }
        private static string String(BinaryReader r, int max = 128)
        {
            // The declared length is checked against both the 512-byte cap and the bytes left in
            // the stream before anything is read.
            var n = r.ReadUInt16(); if (n > 512 || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("StringBytes");
            var s = Utf8.GetString(Exact(r, n)); if (s.Length > max) throw new InvalidDataException("StringChars"); return s;
        }
        private static Guid GuidRead(BinaryReader r) => new Guid(Exact(r, 16));
        /// <summary>
        /// Ticks are read as UTC with a zero offset, matching writers that store UtcTicks.
        /// </summary>
        private static DateTimeOffset Time(BinaryReader r) { var t = new DateTimeOffset(r.ReadInt64(), TimeSpan.Zero); HistoryValidation.Utc(t); return t; }
        private static double Number(BinaryReader r) { var v = r.ReadDouble(); HistoryValidation.Number(v); return v; }
        private static long Counter(BinaryReader r) { var v = r.ReadInt64(); HistoryValidation.Counter(v); return v; }
        /// <summary>
        /// Bounds every collection count before it is used as a list capacity; a negative value
        /// from a corrupt buffer is rejected too.
        /// </summary>
        private static int Count(BinaryReader r, int max) { var v = r.ReadInt32(); if (v < 0 || v > max) throw new InvalidDataException("CollectionCount"); return v; }
        /// <summary>
        /// Only 0 and 1 are accepted, which are the two bytes BinaryWriter writes for a bool.
        /// </summary>
        private static bool Flag(BinaryReader r) { var b = r.ReadByte(); if (b > 1) throw new InvalidDataException("Boolean"); return b == 1; }
        /// <summary>
        /// Validates before writing, so an invalid request is never encoded. The field order here
        /// must match the reader below: connection, request id, expected session, query byte,
        /// offset, limit, and a key of at most 53 characters.
        /// </summary>
        private static void Request(BinaryWriter w, HistoryReadRequest q)
        {
            q.Validate(); w.Write(q.ConnectionId.ToByteArray()); w.Write(q.RequestId); w.Write(q.ExpectedSession.ToByteArray()); w.Write((byte)q.Query); w.Write(q.Offset); w.Write(q.Limit); String(w, q.Key, 53);
        }
        private static HistoryReadRequest Request(BinaryReader r)
        {
            // C# evaluates constructor arguments left to right, so the reads happen in wire order;
            // reordering the arguments would change the format.
            var q = new HistoryReadRequest(GuidRead(r), r.ReadInt64(), GuidRead(r), (HistoryQuery)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), String(r, 53));
            q.Validate(); return q;
        }
        /// <summary>
        /// Example size: 4 schema bytes + 16 + 8 + 16 + 1 + 4 + 4 + 2 length bytes + a 53-character
        /// ASCII key comes to 108 bytes, well under the 256-byte cap.
        /// </summary>
        internal static byte[] EncodeRequest(HistoryReadRequest q) => Write(HistoryReadLimits.MaxRequestBytes, w =>
        {
            w.Write(HistoryReadLimits.Schema); Request(w, q);
        });
        internal static HistoryReadRequest DecodeRequest(byte[] bytes) => Read(bytes, HistoryReadLimits.MaxRequestBytes, r =>
        {
            Schema(r); return Request(r);
        });
        private static void Schema(BinaryReader r) { if (r.ReadInt32() != HistoryReadLimits.Schema) throw new InvalidDataException("IncompatibleSchema"); }
        internal static byte[] EncodeResponse(HistoryReadResult result) => Write(HistoryReadLimits.MaxResponseBytes, w =>
        {
            // The header is always written, even on failure, so the client can match the reply to
            // its request and session. The query-specific body follows only on Ok.
            w.Write(HistoryReadLimits.Schema); Request(w, result.Request); w.Write((byte)result.Status); String(w, result.WorldIdentity, 22); w.Write(result.HostEpoch.ToByteArray()); w.Write(result.SessionId.ToByteArray()); w.Write(result.HistoryRevision); w.Write(result.SessionRevision);
            if (result.Status != HistoryReadStatus.Ok) return;
            // The body layout depends on the query in the echoed request, so the decoder can pick
            // the same branch from the header it has already read.
            switch (result.Request.Query)
            {
                case HistoryQuery.Metadata: w.Write(result.TotalEncounterCount); Days(w, result.Days); Items(w, result.Items); break;
                case HistoryQuery.Days: Days(w, result.Days); break;
                case HistoryQuery.Page: w.Write(result.TotalEncounterCount); Items(w, result.Items); break;
                case HistoryQuery.Session:
                    // A bool marks whether totals follow. When they do, one largest-hit double is
                    // written per player in the order of Totals.Players, and the reader pairs the
                    // values by that same order. LargestHits needs an entry for each of those
                    // player ids, because the indexer throws on a missing key.
                    w.Write(result.Session.StartedUtc.UtcTicks); w.Write(result.Session.Totals != null);
                    if (result.Session.Totals != null) { Daily(w, result.Session.Totals); foreach (var p in result.Session.Players) w.Write(result.Session.LargestHits[p.PlayerId]); }
                    break;
                case HistoryQuery.Daily: Daily(w, result.Daily); break;
                case HistoryQuery.Detail:
                    var e = result.Detail; w.Write(e.StartedUtc.UtcTicks); w.Write(e.FinishedUtc.UtcTicks); w.Write(e.FinalizedUtc.UtcTicks); String(w, e.DayKey, 10);
                    // The encounter details are wrapped in a snapshot, encoded by
                    // CombatDetailsCodec and length-prefixed. Players[0] needs at least one
                    // player. The decoder requires the decoded snapshot to have a completed part
                    // and no active one.
                    var bytes = CombatDetailsCodec.Encode(new CombatDetailsSnapshot(1, e.Details.HostEpoch, 1, e.Details.Players[0].PlayerId, null, e.Details));
                    w.Write(bytes.Length); w.Write(bytes);
                    break;
            }
        });
        /// <summary>
        /// When the full encoding hits a size cap, the same result is encoded again as a
        /// header-only failure with status PayloadTooLarge, so the client still gets a reply it can
        /// match to its request. Other errors propagate.
        /// </summary>
        internal static byte[] EncodeBoundedResponse(HistoryReadResult result)
        {
            try { return EncodeResponse(result); } catch (InvalidDataException x) when (x.Message == "PayloadTooLarge" || x.Message == "PacketSize") { return EncodeResponse(result.Failure(HistoryReadStatus.PayloadTooLarge)); }
        }
        internal static HistoryReadResult DecodeResponse(byte[] bytes) => Read(bytes, HistoryReadLimits.MaxResponseBytes, r =>
        {
            // Status bytes beyond Unauthorized are rejected.
            Schema(r); var q = Request(r); var st = (HistoryReadStatus)r.ReadByte(); if (st > HistoryReadStatus.Unauthorized) throw new InvalidDataException("Status");
            // The world identity must be exactly 22 characters: the six-character prefix plus
            // sixteen characters that parse as a hexadecimal ulong.
            var world = String(r, 22); if (!world.StartsWith("world-", StringComparison.Ordinal) || world.Length != 22 || !ulong.TryParse(world.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("World");
            var epoch = GuidRead(r); var session = GuidRead(r); if (epoch == Guid.Empty || session == Guid.Empty) throw new InvalidDataException("SessionHeader");
            // Body fields keep these defaults unless the status is Ok and the query's branch fills
            // them.
            long history = Counter(r), revision = Counter(r); int total = 0; IReadOnlyList<string> days = null; IReadOnlyList<HistoryListItem> items = null; CombatSessionSummary summary = null; HistoryEncounter detail = null; DailySummary daily = null;
            if (st == HistoryReadStatus.Ok)
                switch (q.Query)
                {
                    // Metadata carries at most two list items. A zero total needs none, and any
                    // other total needs exactly two. With a single encounter both rows are that
                    // same encounter, which is why the duplicate-identity check is relaxed only
                    // when total is 1.
                    case HistoryQuery.Metadata: total = Count(r, HistoryLimits.MaxEncounters); days = Days(r); items = Items(r, 2, total == 1); if (((total == 0) != (items.Count == 0)) || (total > 0 && items.Count != 2)) throw new InvalidDataException("MetadataShape"); break;
                    case HistoryQuery.Days: days = Days(r); break;
                    // The page must be exactly as long as the remaining rows allow. Example: total
                    // 45, offset 40, limit 20 gives min(20, 5) = 5 rows; offset 60 gives max(0,
                    // -15) = 0 rows.
                    case HistoryQuery.Page: total = Count(r, HistoryLimits.MaxEncounters); items = Items(r, q.Limit); if (items.Count != Math.Min(q.Limit, Math.Max(0, total - q.Offset))) throw new InvalidDataException("PageShape"); break;
                    case HistoryQuery.Session:
                        var start = Time(r); var totals = Flag(r) ? Daily(r) : null; var hits = new Dictionary<long, double>();
                        // Largest hits follow in the order of the totals' players, and none may
                        // exceed that player's total damage.
                        if (totals != null) foreach (var p in totals.Players) { var h = Number(r); if (h > p.TotalDamage) throw new InvalidDataException("LargestHit"); hits.Add(p.PlayerId, h); }
                        summary = new CombatSessionSummary(session, start, totals, hits); break;
                    case HistoryQuery.Daily: daily = Daily(r); if (daily.DayKey != q.Key) throw new InvalidDataException("DailyKey"); break;
                    case HistoryQuery.Detail:
                        // The blob length is capped at 524288 bytes and read exactly before
                        // CombatDetailsCodec decodes it.
                        var started = Time(r); var finished = Time(r); var finalized = Time(r); var day = String(r, 10); var blobLength = Count(r, 524288); var snap = CombatDetailsCodec.Decode(Exact(r, blobLength));
                        if (snap.Active != null || snap.Completed == null) throw new InvalidDataException("DetailShape");
                        // The encounter is validated as a whole and must carry the identity the
                        // request asked for, so a reply for a different encounter is rejected.
                        detail = new HistoryEncounter(snap.Completed, started, finished, finalized, day); HistoryValidation.Encounter(detail); if (detail.Identity != q.Key) throw new InvalidDataException("DetailKey"); break;
                }
            return new HistoryReadResult(q, st, world, epoch, session, history, revision, total, days, items, summary, detail, daily);
        });
        private static void Days(BinaryWriter w, IReadOnlyList<string> days)
        {
            // Days are written in the order given. The reader demands strictly descending ordinal
            // order, so any other order fails on decode.
            if (days.Count > HistoryLimits.MaxDays) throw new InvalidDataException("DaysCount"); w.Write(days.Count); foreach (var d in days) String(w, d, 10);
        }
        private static IReadOnlyList<string> Days(BinaryReader r)
        {
            int n = Count(r, HistoryLimits.MaxDays); var result = new List<string>(n); string previous = null;
            // Each day must sort strictly before the previous one by ordinal comparison, which
            // rejects both duplicates and ascending order.
            for (int i = 0; i < n; i++) { var d = String(r, 10); HistoryValidation.Day(d); if (previous != null && StringComparer.Ordinal.Compare(previous, d) <= 0) throw new InvalidDataException("DaysOrder"); result.Add(d); previous = d; }
            return result.AsReadOnly();
        }
        private static void Items(BinaryWriter w, IReadOnlyList<HistoryListItem> rows)
        {
            // The writer allows up to MaxPage rows, while the Metadata reader accepts only two.
            if (rows.Count > HistoryReadLimits.MaxPage) throw new InvalidDataException("PageCount"); w.Write(rows.Count);
            // DayKey is not written, so decoded rows always have a null DayKey.
            foreach (var x in rows) { String(w, x.Identity, 53); w.Write(x.EncounterId); w.Write(x.StartedUtc.UtcTicks); w.Write(x.FinishedUtc.UtcTicks); w.Write(x.Duration); w.Write(x.PlayerCount); w.Write(x.TotalEnemiesKilled); }
        }
        private static IReadOnlyList<HistoryListItem> Items(BinaryReader r, int max, bool singletonEndpoints = false)
        {
            int n = Count(r, max); var result = new List<HistoryListItem>(n); HistoryListItem previous = null;
            for (int i = 0; i < n; i++)
            {
                // Reads follow the writer's field order: identity, encounter id, start, finish,
                // duration, player count (at most 64), kills.
                var id = String(r, 53); HistoryReadLimits.Identity(id); var seq = Counter(r); var start = Time(r); var end = Time(r); var duration = Number(r); var players = Count(r, 64); var kills = Counter(r);
                // Each row must agree with itself: it needs at least one player, a positive id
                // matching the identity's suffix, a start no later than its finish, and a duration
                // within 1 ms of finish minus start. Example: an identity ending in :12 needs an
                // encounter id of 12.
                if (players == 0 || seq <= 0 || !id.EndsWith(":" + seq, StringComparison.Ordinal) || start > end || Math.Abs((end - start).TotalSeconds - duration) > .001) throw new InvalidDataException("ListItem");
                var row = new HistoryListItem(id, seq, start, end, duration, players, kills);
                // Rows run from the latest finish to the earliest, and on equal finish times
                // identities must descend by ordinal comparison. An equal identity is refused
                // unless singletonEndpoints lets the two Metadata rows be one encounter.
                if (previous != null && (previous.FinishedUtc < end || (previous.FinishedUtc == end && (StringComparer.Ordinal.Compare(previous.Identity, id) < 0 || (!singletonEndpoints && previous.Identity == id))))) throw new InvalidDataException("PageOrder");
                result.Add(row); previous = row;
            }
            return result.AsReadOnly();
        }
        private static void Daily(BinaryWriter w, DailySummary d)
        {
            // Validated before writing. The reader below expects exactly nine damage-type values
            // per player and the defense fields in this order, so both sides must change together.
            HistoryValidation.Daily(d); String(w, d.DayKey, 10); w.Write(d.EncounterCount); w.Write(d.TotalCombatDuration); w.Write(d.Players.Count);
            foreach (var p in d.Players)
            { w.Write(p.PlayerId); String(w, p.LastKnownPlayerName, 64); w.Write(p.NameObservedUtc.UtcTicks); w.Write(p.EncountersParticipated); w.Write(p.TotalDamage); foreach (var x in p.DamageByType) w.Write(x); var df = p.Defense; w.Write(df.DamageTaken); w.Write(df.DamageBlocked); w.Write(df.SuccessfulBlocks); w.Write(df.SuccessfulParries); w.Write(df.SuccessfulDodges); w.Write(df.BarrierAbsorbed); w.Write(df.BarrierBreaks); w.Write(p.Deaths); w.Write(p.KillsByEnemyType.Count); foreach (var k in p.KillsByEnemyType) { String(w, k.PrefabId); w.Write(k.Count); } }
            w.Write(d.Enemies.Count); foreach (var e in d.Enemies) { String(w, e.PrefabId); w.Write(e.EncounteredCount); w.Write(e.KilledCount); }
        }
        private static DailySummary Daily(BinaryReader r)
        {
            // Counts are bounded by the daily limits before lists are sized, and the whole summary
            // is validated again once built.
            var day = String(r, 10); var count = Counter(r); var duration = Number(r); int n = Count(r, HistoryLimits.MaxDailyPlayers); var players = new List<DailyPlayer>(n);
            // Arguments again evaluate left to right, so the DetailsDefense fields come off the
            // stream in the order the writer put them.
            for (int i = 0; i < n; i++) { var id = r.ReadInt64(); var name = String(r, 64); var stamp = Time(r); var encounters = Counter(r); var total = Number(r); var types = new double[9]; for (int k = 0; k < 9; k++) types[k] = Number(r); var defense = new DetailsDefense(Number(r), Number(r), Counter(r), Counter(r), Counter(r), Number(r), Counter(r)); var deaths = Counter(r); int kills = Count(r, HistoryLimits.MaxDailyKills); var enemyKills = new List<DetailsKill>(kills); for (int k = 0; k < kills; k++) enemyKills.Add(new DetailsKill(String(r), Counter(r))); players.Add(new DailyPlayer(id, name, stamp, encounters, total, types, defense, deaths, enemyKills)); }
            int entities = Count(r, HistoryLimits.MaxDailyEnemies); var enemies = new List<DetailsEnemy>(entities); for (int i = 0; i < entities; i++) enemies.Add(new DetailsEnemy(String(r), Counter(r), Counter(r)));
            var result = new DailySummary(day, count, duration, players, enemies); HistoryValidation.Daily(result); return result;
        }
        /// <summary>
        /// Hashes the response with the connection id, request id and expected session replaced by
        /// fixed values, so two replies that differ only in who asked hash the same. The fixed
        /// connection id and request id 1 pass the Validate call the encoder makes, and that check
        /// does not look at the empty expected session.
        /// </summary>
        internal static string SemanticHash(HistoryReadResult result)
        {
            var canonical = new HistoryReadResult(new HistoryReadRequest(new Guid("11111111-1111-1111-1111-111111111111"), 1, Guid.Empty, result.Request.Query, result.Request.Offset, result.Request.Limit, result.Request.Key), result.Status, result.WorldIdentity, result.HostEpoch, result.SessionId, result.HistoryRevision, result.SessionRevision, result.TotalEncounterCount, result.Days, result.Items, result.Session, result.Detail, result.Daily);
            // The hash covers the bounded encoding, so an oversized result hashes in its
            // PayloadTooLarge failure form. The digest is returned as uppercase hex without
            // separators.
            using (var h = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(h.ComputeHash(EncodeBoundedResponse(canonical))).Replace("-", "");
        }
    }
}
