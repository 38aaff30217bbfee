/*
 * Converts session statistics snapshots, and smaller revision records, to and from compact UTF-8
 * JSON with hard byte caps. Encode and Revision(StatisticsRevision) validate their input and then
 * write through Write, whose LimitedStream aborts once the cap would be passed. If a snapshot body
 * is too large, Encode encodes a PayloadTooLarge failure instead. Decode and Revision(byte[]) go
 * the other way: Read builds a bounded token tree through Token, and the typed helpers then demand
 * exact key sets, value types, ranges and order, throwing InvalidDataException at the first
 * mismatch. SemanticHash runs Encode on a copy with fixed request fields.
 */
namespace DiagnosticDamageProbe.History;

using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Statistics;

internal static class StatisticsSnapshotCodec
{
    /// <summary>
    /// Decode and Revision(byte[]) reject any payload whose Schema differs from this value.
    /// </summary>
    internal const int Schema = 1;
    /// <summary>
    /// Byte caps are 1048576 for snapshots and 512 for revisions, and the same cap is enforced both
    /// when writing and in Read.
    /// </summary>
    internal const int MaxBytes = 1048576;
    internal const int MaxRevisionBytes = 512;
    /// <summary>
    /// No byte-order mark is emitted, and the second argument makes decoding throw on invalid
    /// UTF-8, which Read turns into InvalidDataException.
    /// </summary>
    private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

    /// <summary>
    /// Write-only wrapper that measures the inner stream's whole length, so the cap covers every
    /// byte flushed so far, not just a single call.
    /// </summary>
    private sealed class LimitedStream : System.IO.Stream
    {
        private readonly System.IO.Stream _inner;
        private readonly int _max;
        internal LimitedStream(System.IO.Stream inner, int max) { _inner = inner; _max = max; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => throw new System.NotSupportedException(); }
        public override void Write(byte[] b, int o, int n)
        {
            // The check runs before writing, so the inner stream never exceeds the cap. For
            // example, with 1000 bytes already written and a cap of 1024, a 30-byte write throws
            // and none of it lands. Encode's exception filter matches this exact message.
            if (_inner.Length + n > _max) throw new System.IO.InvalidDataException("StatisticsPayloadTooLarge");
            _inner.Write(b, o, n);
        }
        public override void Flush() => _inner.Flush();
        public override long Seek(long o, System.IO.SeekOrigin s) => throw new System.NotSupportedException();
        public override void SetLength(long n) => throw new System.NotSupportedException();
        public override int Read(byte[] b, int o, int n) => throw new System.NotSupportedException();
    }

    private static void Field(JsonWriter w, string name, object value)
    { w.WritePropertyName(name); w.WriteValue(value); }
    private static string Time(System.DateTimeOffset t)
        => t.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Output has no indentation and uses invariant culture with a fixed property order, so equal
    /// content yields equal bytes, which SemanticHash relies on.
    /// </summary>
    private static byte[] Write(int max, System.Action<JsonWriter> action)
    {
        using var ms = new System.IO.MemoryStream();
        using (var limited = new LimitedStream(ms, max))
        using (var sw = new System.IO.StreamWriter(limited, Utf8, 1024, true))
        using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.None, Culture = CultureInfo.InvariantCulture })
        {
            // Both flushes push buffered text down into the MemoryStream before ToArray, so the
            // cap also applies to the last chunk and the returned bytes are complete.
            action(writer); writer.Flush(); sw.Flush();
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Only Session queries can be encoded. Failed request validation or any other query throws,
    /// while an oversize body is replaced by a failure result.
    /// </summary>
    internal static byte[] Encode(StatisticsSnapshot snapshot)
    {
        var source = snapshot.Data;
        source.Request.Validate();
        if (source.Request.Query != HistoryQuery.Session)
            throw new System.IO.InvalidDataException("StatisticsSnapshotRequestShape");
        // If any write crosses MaxBytes, the filtered catch re-encodes
        // source.Failure(PayloadTooLarge) instead; InvalidDataException with any other message
        // propagates unchanged.
        try
        {
            return Write(MaxBytes, w => {
            w.WriteStartObject();
            Field(w, "Schema", Schema); Field(w, "ConnectionId", source.Request.ConnectionId.ToString("N"));
            Field(w, "RequestId", source.Request.RequestId);
            Field(w, "ExpectedSession", source.Request.ExpectedSession.ToString("N"));
            Header(w, source.WorldIdentity, source.HostEpoch, source.SessionId, source.HistoryRevision, source.SessionRevision);
            Field(w, "Status", (int)source.Status);
            // A status other than Ok writes only the header and status, which Decode expects as
            // exactly ten properties.
            if (source.Status == HistoryReadStatus.Ok)
            {
                // The session must exist and match the header SessionId before any part of it is
                // written.
                if (source.Session == null || source.Session.SessionId != source.SessionId) throw new System.IO.InvalidDataException("StatisticsSessionShape");
                w.WritePropertyName("SessionSummary"); w.WriteStartObject();
                Field(w, "StartedUtc", Time(source.Session.StartedUtc));
                w.WritePropertyName("Totals");
                if (source.Session.Totals == null) w.WriteNull(); else { HistoryValidation.Daily(source.Session.Totals); HistoryJson.WriteDaily(w, source.Session.Totals); }
                w.WritePropertyName("LargestHits"); w.WriteStartArray();
                // LargestHits is written in Session.Players order. Decode pairs it by index with
                // Totals.Players and requires equal counts, so both lists must share one order.
                foreach (CombatSessionPlayer player in source.Session.Players) w.WriteValue(player.LargestHit);
                w.WriteEndArray(); w.WriteEndObject();
                w.WritePropertyName("HistoryMetadata"); w.WriteStartObject();
                // PageSize is always written as DefaultPage, and Decode rejects any other value.
                Field(w, "RetainedEncounterCount", source.TotalEncounterCount); Field(w, "PageSize", HistoryReadLimits.DefaultPage);
                w.WriteEndObject();
                w.WritePropertyName("FirstHistoryPage"); w.WriteStartArray();
                foreach (HistoryListItem item in source.Items)
                {
                    w.WriteStartObject();
                    Field(w, "EncounterIdentity", item.Identity); Field(w, "EncounterId", item.EncounterId);
                    Field(w, "DayKey", item.DayKey); Field(w, "StartedUtc", Time(item.StartedUtc));
                    Field(w, "FinishedUtc", Time(item.FinishedUtc)); Field(w, "Duration", item.Duration);
                    Field(w, "PlayerCount", item.PlayerCount); Field(w, "TotalEnemiesKilled", item.TotalEnemiesKilled);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        });
        }
        catch (System.IO.InvalidDataException oversized) when (oversized.Message == "StatisticsPayloadTooLarge")
        { return Encode(new StatisticsSnapshot(source.Failure(HistoryReadStatus.PayloadTooLarge))); }
    }
    /// <summary>
    /// Writes the five scope fields shared by snapshots and revisions; Guids use the 32-digit "N"
    /// format that GuidValue parses back.
    /// </summary>
    private static void Header(JsonWriter w, string world, System.Guid epoch, System.Guid session, long history, long summary)
    {
        Field(w, "WorldIdentity", world); Field(w, "HostEpoch", epoch.ToString("N"));
        Field(w, "SessionId", session.ToString("N")); Field(w, "HistoryRevision", history); Field(w, "SessionRevision", summary);
    }
    /// <summary>
    /// Checks steps in order (size and JSON form, schema, request, scope, status) and reads the
    /// body only when the status is Ok.
    /// </summary>
    internal static StatisticsSnapshot Decode(byte[] bytes)
    {
        JObject root = Read(bytes, MaxBytes);
        if (Long(root, "Schema") != Schema) throw new System.IO.InvalidDataException("IncompatibleSchema");
        // Query, offset, page size and the final string are not in the payload, so they are
        // restored to the only shape Encode accepts. ExpectedSession alone may be the empty Guid.
        var request = new HistoryReadRequest(GuidValue(root, "ConnectionId"), Long(root, "RequestId"), GuidValue(root, "ExpectedSession", true), HistoryQuery.Session, 0, HistoryReadLimits.DefaultPage, "");
        request.Validate();
        string world = String(root, "WorldIdentity", 22); System.Guid epoch = GuidValue(root, "HostEpoch");
        System.Guid session = GuidValue(root, "SessionId"); long history = Counter(root, "HistoryRevision"); long summary = Counter(root, "SessionRevision");
        ValidateScope(world, epoch, session, request.ConnectionId, history, summary);
        // Any status outside 0..6 is rejected before the cast to HistoryReadStatus.
        long status = Long(root, "Status"); if (status < 0 || status > 6) throw new System.IO.InvalidDataException("StatisticsStatus");
        if (status != (long)HistoryReadStatus.Ok)
        {
            // Token already refuses duplicate names, so a matching count plus every listed key
            // present means no extra or missing property.
            Shape(root, "Schema", "ConnectionId", "RequestId", "ExpectedSession", "WorldIdentity", "HostEpoch", "SessionId", "HistoryRevision", "SessionRevision", "Status");
            return new StatisticsSnapshot(new HistoryReadResult(request, (HistoryReadStatus)status, world, epoch, session, history, summary, 0, null, null, null, null, null));
        }
        Shape(root, "Schema", "ConnectionId", "RequestId", "ExpectedSession", "WorldIdentity", "HostEpoch", "SessionId", "HistoryRevision", "SessionRevision", "Status", "SessionSummary", "HistoryMetadata", "FirstHistoryPage");
        JObject sm = Object(root["SessionSummary"]); Shape(sm, "StartedUtc", "Totals", "LargestHits");
        System.DateTimeOffset started = Timestamp(sm, "StartedUtc");
        // Totals may be JSON null. Otherwise SessionShape checks its nested key sets before
        // HistoryJson.ReadDaily reads it and HistoryValidation.Daily checks the result.
        DailySummary? totals = null; if (sm["Totals"]?.Type != JTokenType.Null) { var obj = Object(sm["Totals"]); SessionShape(obj); totals = HistoryJson.ReadDaily(obj); HistoryValidation.Daily(totals); }
        // The hit count must equal the player count, or be zero when totals is null.
        JArray hits = Array(sm, "LargestHits"); if (hits.Count != (totals?.Players.Count ?? 0)) throw new System.IO.InvalidDataException("StatisticsLargestHits");
        var largest = new System.Collections.Generic.Dictionary<long, double>();
        // Each hit pairs by index with Totals.Players and may not exceed that player's total
        // damage; a hit of 120 against 100 total is rejected. A repeated PlayerId makes
        // Dictionary.Add throw ArgumentException.
        if (totals != null) for (int i = 0; i < hits.Count; i++) { double value = Number(hits[i]); if (value > totals.Players[i].TotalDamage) throw new System.IO.InvalidDataException("StatisticsLargestHit"); largest.Add(totals.Players[i].PlayerId, value); }
        var sessionSummary = new CombatSessionSummary(session, started, totals, largest);
        JObject hm = Object(root["HistoryMetadata"]); Shape(hm, "RetainedEncounterCount", "PageSize");
        // The checked cast makes a count beyond int range throw OverflowException rather than
        // InvalidDataException.
        int retained = checked((int)Long(hm, "RetainedEncounterCount"));
        if (retained < 0 || retained > HistoryLimits.MaxEncounters || Long(hm, "PageSize") != HistoryReadLimits.DefaultPage) throw new System.IO.InvalidDataException("StatisticsMetadata");
        // The page must hold exactly min(DefaultPage, retained) items, so retained 0 means an
        // empty array. Token separately caps this array at 20 entries.
        JArray page = Array(root, "FirstHistoryPage"); if (page.Count != System.Math.Min(HistoryReadLimits.DefaultPage, retained)) throw new System.IO.InvalidDataException("StatisticsFirstPageShape");
        var items = new System.Collections.Generic.List<HistoryListItem>(); HistoryListItem? previous = null;
        foreach (JToken token in page)
        {
            JObject o = Object(token); Shape(o, "EncounterIdentity", "EncounterId", "DayKey", "StartedUtc", "FinishedUtc", "Duration", "PlayerCount", "TotalEnemiesKilled");
            string identity = String(o, "EncounterIdentity", 53); HistoryReadLimits.Identity(identity);
            long id = Counter(o, "EncounterId"); string day = String(o, "DayKey", 10); HistoryValidation.Day(day);
            System.DateTimeOffset start = Timestamp(o, "StartedUtc"), finish = Timestamp(o, "FinishedUtc"); double duration = Number(o["Duration"]);
            int players = checked((int)Long(o, "PlayerCount")); long kills = Counter(o, "TotalEnemiesKilled");
            // The identity must end with ":" plus the decimal id, so id 42 needs the suffix ":42".
            // Duration must equal finish minus start within a millisecond, so 10:00:00 to 10:00:05
            // allows 4.999 to 5.001. Players must be 1 to 64.
            if (id <= 0 || !identity.EndsWith(":" + id.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
                || start > finish || System.Math.Abs((finish - start).TotalSeconds - duration) > 0.001 || players < 1 || players > 64) throw new System.IO.InvalidDataException("StatisticsPageItem");
            // Items run newest first: FinishedUtc may not rise, and items with equal FinishedUtc
            // need strictly descending ordinal identities, so a repeated item fails.
            if (previous != null && (previous.FinishedUtc < finish || previous.FinishedUtc == finish && System.StringComparer.Ordinal.Compare(previous.Identity, identity) <= 0))
                throw new System.IO.InvalidDataException("StatisticsPageOrder");
            items.Add(previous = new HistoryListItem(identity, id, start, finish, duration, players, kills, day));
        }
        return new StatisticsSnapshot(new HistoryReadResult(request, HistoryReadStatus.Ok, world, epoch, session, history, summary, retained, null, items, sessionSummary, null, null));
    }
    /// <summary>
    /// Revision records carry only the connection and scope, under the smaller MaxRevisionBytes
    /// cap, and the scope is checked before anything is written.
    /// </summary>
    internal static byte[] Revision(StatisticsRevision revision)
    {
        ValidateScope(revision.World, revision.Epoch, revision.Session, revision.Connection, revision.History, revision.Summary);
        return Write(MaxRevisionBytes, w => {
            w.WriteStartObject(); Field(w, "Schema", Schema); Field(w, "ConnectionId", revision.Connection.ToString("N"));
            Header(w, revision.World, revision.Epoch, revision.Session, revision.History, revision.Summary); w.WriteEndObject();
        });
    }
    /// <summary>
    /// The exact key set is checked before the schema value, and the scope is validated again after
    /// parsing.
    /// </summary>
    internal static StatisticsRevision Revision(byte[] bytes)
    {
        JObject o = Read(bytes, MaxRevisionBytes); Shape(o, "Schema", "ConnectionId", "WorldIdentity", "HostEpoch", "SessionId", "HistoryRevision", "SessionRevision");
        if (Long(o, "Schema") != Schema) throw new System.IO.InvalidDataException("IncompatibleSchema");
        var revision = new StatisticsRevision(String(o, "WorldIdentity", 22), GuidValue(o, "HostEpoch"),
            GuidValue(o, "SessionId"), GuidValue(o, "ConnectionId"), Counter(o, "HistoryRevision"), Counter(o, "SessionRevision"));
        ValidateScope(revision.World, revision.Epoch, revision.Session, revision.Connection, revision.History, revision.Summary);
        return revision;
    }
    /// <summary>
    /// Hashes Encode's output for a copy whose connection, request id and expected session are
    /// fixed and whose other unlisted result fields are null. Snapshots that differ only in those
    /// fields therefore get the same digest.
    /// </summary>
    internal static string SemanticHash(StatisticsSnapshot snapshot)
    {
        HistoryReadResult d = snapshot.Data;
        var comparable = new StatisticsSnapshot(new HistoryReadResult(
            new HistoryReadRequest(new System.Guid("11111111-1111-1111-1111-111111111111"), 1, System.Guid.Empty,
                HistoryQuery.Session, 0, HistoryReadLimits.DefaultPage, ""),
            d.Status, d.WorldIdentity, d.HostEpoch, d.SessionId, d.HistoryRevision, d.SessionRevision,
            d.TotalEncounterCount, null, d.Items, d.Session, null, null));
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The result is 64 uppercase hex characters, with BitConverter's dashes removed.
        return System.BitConverter.ToString(sha.ComputeHash(Encode(comparable))).Replace("-", "");
    }
    private static void ValidateScope(string world, System.Guid epoch, System.Guid session, System.Guid connection, long history, long summary)
    {
        // The world must be 22 characters: "world-" followed by 16 characters that parse as a
        // hexadecimal ulong, and null fails the length test. Guids must be non-empty and both
        // revisions non-negative.
        if (world?.Length != 22 || !world.StartsWith("world-", System.StringComparison.Ordinal) || !ulong.TryParse(world.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            || epoch == System.Guid.Empty || session == System.Guid.Empty || connection == System.Guid.Empty || history < 0 || summary < 0) throw new System.IO.InvalidDataException("StatisticsScope");
    }
    /// <summary>
    /// Parses exactly one top-level JSON object and turns JSON and UTF-8 errors into
    /// InvalidDataException.
    /// </summary>
    private static JObject Read(byte[] bytes, int max)
    {
        // Size is checked on the raw bytes before decoding, so oversize input is never parsed.
        if (bytes == null || bytes.Length == 0 || bytes.Length > max) throw new System.IO.InvalidDataException("StatisticsPayloadSize");
        try
        {
            using var text = new System.IO.StringReader(Utf8.GetString(bytes));
            // DateParseHandling.None keeps timestamps as strings so Timestamp can parse them
            // exactly with "O"; MaxDepth bounds the nesting.
            using var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double, MaxDepth = 18 };
            if (!reader.Read()) throw new System.IO.InvalidDataException("EmptyStatisticsJson");
            // A second successful Read means content follows the root object, and that is
            // rejected.
            int tokens = 0; var root = Object(Token(reader, ref tokens)); if (reader.Read()) throw new System.IO.InvalidDataException("TrailingStatisticsJson");
            return root;
        }
        catch (JsonException e) { throw new System.IO.InvalidDataException("MalformedStatisticsJson", e); }
        catch (System.Text.DecoderFallbackException e) { throw new System.IO.InvalidDataException("StatisticsUtf8", e); }
    }
    /// <summary>
    /// Builds a JToken recursively from the reader's current token. One counter shared by the whole
    /// tree caps it at 150000 tokens.
    /// </summary>
    private static JToken Token(JsonTextReader r, ref int tokens)
    {
        if (++tokens > 150000) throw new System.IO.InvalidDataException("StatisticsJsonTokens");
        if (r.TokenType == JsonToken.StartObject)
        {
            var o = new JObject();
            while (r.Read() && r.TokenType != JsonToken.EndObject)
            {
                // An object may hold at most 24 properties with names up to 64 characters.
                // Repeated names are refused, and Shape's count check depends on that.
                if (r.TokenType != JsonToken.PropertyName || o.Count >= 24) throw new System.IO.InvalidDataException("StatisticsJsonProperties");
                string n = (string)r.Value!; if (n.Length > 64 || o.Property(n) != null) throw new System.IO.InvalidDataException("StatisticsDuplicateProperty");
                if (!r.Read()) throw new System.IO.EndOfStreamException(); o.Add(n, Token(r, ref tokens));
            }
            // Running out of input inside an object throws EndOfStreamException rather than
            // InvalidDataException.
            if (r.TokenType != JsonToken.EndObject) throw new System.IO.EndOfStreamException();
            return o;
        }
        if (r.TokenType == JsonToken.StartArray)
        {
            // Arrays are allowed only at known property paths, each with its own cap. For example,
            // "SessionSummary.Totals.Players[0].Kills" ends with Kills and gets 1024, and any
            // other array throws.
            string path = r.Path; int max = path == "FirstHistoryPage" ? 20 : path.EndsWith("DamageByType", System.StringComparison.Ordinal) ? 9
                : path.EndsWith("Players", System.StringComparison.Ordinal) || path.EndsWith("LargestHits", System.StringComparison.Ordinal) ? 256
                : path.EndsWith("Enemies", System.StringComparison.Ordinal) || path.EndsWith("Kills", System.StringComparison.Ordinal) ? 1024 : throw new System.IO.InvalidDataException("UnknownStatisticsArray");
            var a = new JArray();
            while (r.Read() && r.TokenType != JsonToken.EndArray) { if (a.Count >= max) throw new System.IO.InvalidDataException("StatisticsArrayBounds"); a.Add(Token(r, ref tokens)); }
            if (r.TokenType != JsonToken.EndArray) throw new System.IO.EndOfStreamException(); return a;
        }
        // This 128-character bound applies tree-wide; the typed helpers later apply tighter
        // per-field caps.
        if (r.TokenType == JsonToken.String) { string v = (string)r.Value!; if (v.Length > 128) throw new System.IO.InvalidDataException("StatisticsStringBounds"); return new JValue(v); }
        // Integers, floats and booleans are kept, and any other token type falls through to the
        // throw below.
        if (r.TokenType == JsonToken.Integer || r.TokenType == JsonToken.Float || r.TokenType == JsonToken.Boolean) return new JValue(r.Value!);
        if (r.TokenType == JsonToken.Null) return JValue.CreateNull();
        throw new System.IO.InvalidDataException("StatisticsJsonToken");
    }
    private static JObject Object(JToken? t) => t as JObject ?? throw new System.IO.InvalidDataException("StatisticsObject");
    private static void SessionShape(JObject totals)
    { Shape(totals, "DayKey", "EncounterCount", "TotalCombatDuration", "Players", "Enemies");
       foreach (JToken player in Array(totals, "Players"))
       { var o = Object(player); Shape(o, "PlayerId", "LastKnownPlayerName", "NameObservedUtc", "EncountersParticipated", "TotalDamage", "DamageByType", "Defense", "Deaths", "TotalKills", "Kills"); Shape(Object(o["Defense"]), "DamageTaken", "DamageBlocked", "SuccessfulBlocks", "SuccessfulParries", "SuccessfulDodges", "BarrierAbsorbed", "BarrierBreaks"); foreach (JToken kill in Array(o, "Kills")) Shape(Object(kill), "PrefabId", "Count"); }
       foreach (JToken enemy in Array(totals, "Enemies")) Shape(Object(enemy), "PrefabId", "Encountered", "Killed"); }
    private static JArray Array(JObject o, string key) => o[key] as JArray ?? throw new System.IO.InvalidDataException("StatisticsArray");
    /// <summary>
    /// The count must equal the number of names, and each listed name must be present.
    /// </summary>
    private static void Shape(JObject o, params string[] names)
    { if (o.Count != names.Length) throw new System.IO.InvalidDataException("StatisticsProperties"); foreach (string name in names) if (o.Property(name) == null) throw new System.IO.InvalidDataException("StatisticsMissingProperty"); }
    /// <summary>
    /// Rejects values that are not strings and strings longer than the per-field cap.
    /// </summary>
    private static string String(JObject o, string key, int max) { if (o[key]?.Type != JTokenType.String) throw new System.IO.InvalidDataException("StatisticsString"); string v = (string)o[key]!; if (v.Length > max) throw new System.IO.InvalidDataException("StatisticsStringBounds"); return v; }
    /// <summary>
    /// Only JSON integers pass, so 5.0 written as a float is rejected.
    /// </summary>
    private static long Long(JObject o, string key) { if (o[key]?.Type != JTokenType.Integer) throw new System.IO.InvalidDataException("StatisticsInteger"); return (long)o[key]!; }
    private static long Counter(JObject o, string key) { long v = Long(o, key); HistoryValidation.Counter(v); return v; }
    /// <summary>
    /// Accepts integers or floats, converts them to double and then applies
    /// HistoryValidation.Number.
    /// </summary>
    private static double Number(JToken? t) { if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) throw new System.IO.InvalidDataException("StatisticsNumber"); double v = (double)t; HistoryValidation.Number(v); return v; }
    /// <summary>
    /// Requires the 32-hex-digit "N" form, and the empty Guid passes only when empty is true.
    /// </summary>
    private static System.Guid GuidValue(JObject o, string key, bool empty = false) { if (!System.Guid.TryParseExact(String(o, key, 32), "N", out System.Guid value) || (!empty && value == System.Guid.Empty)) throw new System.IO.InvalidDataException("StatisticsGuid"); return value; }
    /// <summary>
    /// Parses the round-trip "O" format that Time writes, then HistoryValidation.Utc checks the
    /// value.
    /// </summary>
    private static System.DateTimeOffset Timestamp(JObject o, string key) { if (!System.DateTimeOffset.TryParseExact(String(o, key, 40), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTimeOffset value)) throw new System.IO.InvalidDataException("StatisticsTimestamp"); HistoryValidation.Utc(value); return value; }
}
