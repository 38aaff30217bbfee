/*
 * Converts history between objects and compact UTF-8 JSON: Encode and Decode handle a world's
 * whole HistoryState, WriteDaily and ReadDaily one daily summary, and Fingerprint hashes the JSON
 * of completed details. Writing goes through Write, which runs a writer callback into a byte
 * array. Reading parses into a JObject tree and pulls every value through the strict helpers at
 * the end, which throw InvalidDataException on a missing key or a wrong token type. The details,
 * defence, kill and enemy helpers serve both the state file and the daily summaries, so renaming a
 * field there changes both formats and every fingerprint.
 */
namespace DiagnosticDamageProbe.History;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Snapshot;

/// <summary>
/// The JSON forms of history: state.json (the whole HistoryState of one world), the daily summary
/// object that StatisticsSnapshotCodec embeds, and the fingerprints of completed details.
/// </summary>
internal static class HistoryJson
{
    /// <summary>
    /// No byte order mark is written, so output starts with '{'. The second flag makes decoding
    /// throw on invalid UTF-8 instead of substituting characters.
    /// </summary>
    private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

    internal static byte[] Encode(HistoryState state)
    {
        return Write(w => {
            w.WriteStartObject();
            Field(w, "SchemaVersion", HistoryLimits.SchemaVersion); Field(w, "WorldIdentity", state.World); Field(w, "PrunedThroughDay", state.PrunedThroughDay);
            w.WritePropertyName("Encounters"); w.WriteStartArray();
            foreach (HistoryEncounter e in state.Encounters)
            {
                w.WriteStartObject();
                Field(w, "DayKey", e.DayKey); Field(w, "StartedUtc", Time(e.StartedUtc)); Field(w, "FinishedUtc", Time(e.FinishedUtc)); Field(w, "FinalizedUtc", Time(e.FinalizedUtc));
                // The state file keeps the full details, kills included.
                w.WritePropertyName("Details"); WriteDetails(w, e.Details, false);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("Days"); w.WriteStartArray(); foreach (DailySummary d in state.Days) WriteDaily(w, d); w.WriteEndArray();
            w.WritePropertyName("Receipts"); w.WriteStartArray();
            foreach (ReceiptBucket b in state.Receipts)
            {
                // Epochs are written in "N" form because GuidValue accepts only that form when
                // reading back.
                w.WriteStartObject(); Field(w, "Day", b.Day); Field(w, "Epoch", b.Epoch.ToString("N"));
                w.WritePropertyName("Ranges"); w.WriteStartArray();
                foreach (ReceiptRange r in b.Ranges) { w.WriteStartObject(); Field(w, "First", r.First); Field(w, "Last", r.Last); w.WriteEndObject(); }
                w.WriteEndArray(); w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("Revisions"); w.WriteStartArray();
            foreach (RevisionReceipt r in state.Revisions) { w.WriteStartObject(); Field(w, "Identity", r.Identity); Field(w, "Day", r.Day); Field(w, "Fingerprint", r.Fingerprint); w.WriteEndObject(); }
            w.WriteEndArray();
            w.WriteEndObject();
        });
    }

    /// <summary>
    /// Reads a whole state file for the expected world. Anything malformed, from another schema or
    /// world, or failing HistoryState.Validate throws InvalidDataException (or a JsonException),
    /// which the store treats as a damaged file.
    /// </summary>
    internal static HistoryState Decode(Stream stream, string world)
    {
        // The size is checked before anything is parsed, and this relies on the stream reporting
        // its Length.
        if (stream.Length > HistoryLimits.MaxFileBytes) throw new InvalidDataException("HistoryFileSize");
        JObject root;
        // leaveOpen is true, so the caller still owns the stream after this block, and byte order
        // marks are not sniffed.
        using (var text = new StreamReader(stream, Utf8, false, 4096, true))
        using (var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
        {
            root = Object(JToken.ReadFrom(reader));
            // ReadFrom consumes only the first value, so text such as "{}{}" is caught here as
            // trailing content.
            if (reader.Read()) throw new InvalidDataException("TrailingHistoryJson");
        }
        // Both checks run before any encounter is read, so a file from another schema or world is
        // refused as a whole.
        if (Long(root, "SchemaVersion") != HistoryLimits.SchemaVersion) throw new InvalidDataException("IncompatibleSchema");
        if (String(root, "WorldIdentity") != world) throw new InvalidDataException("WorldIdentity");
        // PrunedThroughDay must be a JSON string; a null or absent value throws.
        var state = new HistoryState(world) { PrunedThroughDay = String(root, "PrunedThroughDay") };
        foreach (JToken token in Array(root, "Encounters"))
        {
            JObject o = Object(token);
            state.Encounters.Add(new HistoryEncounter(ReadDetails(Object(o["Details"])), Timestamp(o, "StartedUtc"), Timestamp(o, "FinishedUtc"), Timestamp(o, "FinalizedUtc"), String(o, "DayKey")));
        }
        foreach (JToken token in Array(root, "Days")) state.Days.Add(ReadDaily(Object(token)));
        foreach (JToken token in Array(root, "Receipts"))
        {
            JObject o = Object(token); var ranges = new List<ReceiptRange>();
            foreach (JToken range in Array(o, "Ranges")) { JObject r = Object(range); ranges.Add(new ReceiptRange(Long(r, "First"), Long(r, "Last"))); }
            state.Receipts.Add(new ReceiptBucket(String(o, "Day"), GuidValue(o, "Epoch"), ranges));
        }
        foreach (JToken token in Array(root, "Revisions"))
        {
            JObject o = Object(token); state.Revisions.Add(new RevisionReceipt(String(o, "Identity"), String(o, "Day"), String(o, "Fingerprint")));
        }
        // Field-level parsing only checks shapes and types; rules spanning several records are
        // left to HistoryState.Validate.
        state.Validate();
        return state;
    }

    /// <summary>
    /// Writes one daily summary as the object whose property set StatisticsSnapshotCodec checks:
    /// players with their defence and kills, then enemies.
    /// </summary>
    internal static void WriteDaily(JsonWriter w, DailySummary day)
    {
        w.WriteStartObject();
        // Decoding looks fields up by name, so this order matters only for the bytes produced, not
        // for reading them back.
        Field(w, "DayKey", day.DayKey); Field(w, "EncounterCount", day.EncounterCount); Field(w, "TotalCombatDuration", day.TotalCombatDuration);
        w.WritePropertyName("Players"); w.WriteStartArray();
        foreach (DailyPlayer p in day.Players)
        {
            w.WriteStartObject();
            Field(w, "PlayerId", p.PlayerId); Field(w, "LastKnownPlayerName", p.LastKnownPlayerName); Field(w, "NameObservedUtc", Time(p.NameObservedUtc));
            Field(w, "EncountersParticipated", p.EncountersParticipated); Field(w, "TotalDamage", p.TotalDamage);
            Numbers(w, "DamageByType", p.DamageByType); Defense(w, p.Defense);
            Field(w, "Deaths", p.Deaths); Field(w, "TotalKills", p.TotalKills); Kills(w, p.KillsByEnemyType);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        Enemies(w, day.Enemies, false);
        w.WriteEndObject();
    }

    internal static DailySummary ReadDaily(JObject o)
    {
        var players = new List<DailyPlayer>();
        foreach (JToken token in Array(o, "Players"))
        {
            JObject p = Object(token);
            var player = new DailyPlayer(Long(p, "PlayerId"), String(p, "LastKnownPlayerName"), Timestamp(p, "NameObservedUtc"), Long(p, "EncountersParticipated"), Number(p["TotalDamage"]),
                Numbers(p, "DamageByType"), ReadDefense(Object(p["Defense"])), Long(p, "Deaths"), ReadKills(p));
            // TotalKills is derived from the kill list; a stated total that disagrees is damage.
            if (player.TotalKills != Long(p, "TotalKills")) throw new InvalidDataException("DailyTotalKills");
            players.Add(player);
        }
        // The enemy list sits beside the players in the same object, which is why ReadEnemies
        // takes the summary object itself.
        return new DailySummary(String(o, "DayKey"), Long(o, "EncounterCount"), Number(o["TotalCombatDuration"]), players, ReadEnemies(o));
    }

    /// <summary>
    /// SHA-256 of the details' JSON form as 64 uppercase hex digits. With withoutKills the kill
    /// lists and killed counts are left out, so two versions that differ only in kills (a terminal
    /// death revision) share that fingerprint.
    /// </summary>
    internal static string Fingerprint(CombatDetailsEncounter details, bool withoutKills)
    {
        // The hash covers the exact bytes from Write: compact formatting, invariant culture and
        // this property order. Fingerprints stored in revision receipts were computed from this
        // layout and change if it changes.
        byte[] bytes = Write(w => WriteDetails(w, details, withoutKills));
        using var sha = System.Security.Cryptography.SHA256.Create();
        // BitConverter.ToString gives uppercase pairs joined by dashes, such as "AB-CD"; removing
        // the dashes leaves 64 hex digits for the 32-byte hash.
        return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static void WriteDetails(JsonWriter w, CombatDetailsEncounter e, bool withoutKills)
    {
        w.WriteStartObject();
        // State goes out as its integer value, and ReadDetails accepts only 0 through
        // EncounterState.Finished.
        Field(w, "HostEpoch", e.HostEpoch.ToString("N")); Field(w, "EncounterId", e.EncounterId); Field(w, "State", (int)e.State);
        Field(w, "Duration", e.Duration); Field(w, "MissingEnemyMetadata", e.MissingEnemyMetadata);
        w.WritePropertyName("Players"); w.WriteStartArray();
        foreach (DetailsPlayer p in e.Players)
        {
            w.WriteStartObject();
            Field(w, "PlayerId", p.PlayerId); Field(w, "PlayerName", p.PlayerName); Field(w, "TotalDamage", p.TotalDamage); Field(w, "Dps", p.Dps);
            Field(w, "LargestHit", p.LargestHit); Field(w, "PolicyScaledDamage", p.PolicyScaledDamage); Field(w, "Deaths", p.Deaths);
            Numbers(w, "DamageByType", p.DamageByType); Defense(w, p.Defense);
            // With withoutKills the Kills array is left out here and Killed is left out of each
            // enemy, so the hash ignores every kill figure.
            if (!withoutKills) Kills(w, p.KillsByEnemyType);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        Enemies(w, e.Enemies, withoutKills);
        w.WriteEndObject();
    }

    private static CombatDetailsEncounter ReadDetails(JObject o)
    {
        // The range is checked before the cast, so an out-of-range number never becomes an
        // undefined EncounterState.
        long state = Long(o, "State"); if (state < 0 || state > (long)EncounterState.Finished) throw new InvalidDataException("HistoryState");
        // The token type is checked here so the bool cast in the constructor call below only ever
        // sees a JSON boolean.
        if (o["MissingEnemyMetadata"]?.Type != JTokenType.Boolean) throw new InvalidDataException("HistoryBoolean");
        var players = new List<DetailsPlayer>();
        foreach (JToken token in Array(o, "Players"))
        {
            // Deaths is stored as a JSON integer but DetailsPlayer takes an int, so values above
            // int.MaxValue are refused before the narrowing cast.
            JObject p = Object(token); long deaths = Long(p, "Deaths"); if (deaths > int.MaxValue) throw new InvalidDataException("HistoryCounter");
            // The constructor's argument order differs from the write order: deaths comes before
            // DamageByType here.
            players.Add(new DetailsPlayer(Long(p, "PlayerId"), String(p, "PlayerName"), Number(p["TotalDamage"]), Number(p["Dps"]), Number(p["LargestHit"]), (int)deaths,
                Numbers(p, "DamageByType"), Number(p["PolicyScaledDamage"]), ReadDefense(Object(p["Defense"])), ReadKills(p)));
        }
        return new CombatDetailsEncounter(GuidValue(o, "HostEpoch"), Long(o, "EncounterId"), (EncounterState)state, Number(o["Duration"]), (bool)o["MissingEnemyMetadata"], players, ReadEnemies(o));
    }

    private static void Defense(JsonWriter w, DetailsDefense d)
    {
        w.WritePropertyName("Defense"); w.WriteStartObject();
        Field(w, "DamageTaken", d.DamageTaken); Field(w, "DamageBlocked", d.DamageBlocked); Field(w, "SuccessfulBlocks", d.SuccessfulBlocks); Field(w, "SuccessfulParries", d.SuccessfulParries);
        Field(w, "SuccessfulDodges", d.SuccessfulDodges); Field(w, "BarrierAbsorbed", d.BarrierAbsorbed); Field(w, "BarrierBreaks", d.BarrierBreaks);
        w.WriteEndObject();
    }
    /// <summary>
    /// Blocks, parries, dodges and breaks must be JSON integers; damage and barrier amounts may be
    /// integer or float tokens.
    /// </summary>
    private static DetailsDefense ReadDefense(JObject d) => new DetailsDefense(Number(d["DamageTaken"]), Number(d["DamageBlocked"]), Long(d, "SuccessfulBlocks"), Long(d, "SuccessfulParries"), Long(d, "SuccessfulDodges"), Number(d["BarrierAbsorbed"]), Long(d, "BarrierBreaks"));
    private static void Kills(JsonWriter w, IReadOnlyList<DetailsKill> kills)
    {
        w.WritePropertyName("Kills"); w.WriteStartArray();
        foreach (DetailsKill k in kills) { w.WriteStartObject(); Field(w, "PrefabId", k.PrefabId); Field(w, "Count", k.Count); w.WriteEndObject(); }
        w.WriteEndArray();
    }
    private static List<DetailsKill> ReadKills(JObject o)
    {
        // The Kills array is required, so only the full details form written with withoutKills
        // false can be read back.
        var kills = new List<DetailsKill>(); foreach (JToken token in Array(o, "Kills")) { JObject k = Object(token); kills.Add(new DetailsKill(String(k, "PrefabId"), Long(k, "Count"))); }
        return kills;
    }
    private static void Enemies(JsonWriter w, IReadOnlyList<DetailsEnemy> enemies, bool withoutKills)
    {
        w.WritePropertyName("Enemies"); w.WriteStartArray();
        // The property is spelled "Encountered", not after EncounteredCount, and ReadEnemies reads
        // that same name.
        foreach (DetailsEnemy e in enemies) { w.WriteStartObject(); Field(w, "PrefabId", e.PrefabId); Field(w, "Encountered", e.EncounteredCount); if (!withoutKills) Field(w, "Killed", e.KilledCount); w.WriteEndObject(); }
        w.WriteEndArray();
    }
    private static List<DetailsEnemy> ReadEnemies(JObject o)
    {
        // Killed is always required, so fingerprint JSON, which omits it, cannot be read back.
        var enemies = new List<DetailsEnemy>(); foreach (JToken token in Array(o, "Enemies")) { JObject e = Object(token); enemies.Add(new DetailsEnemy(String(e, "PrefabId"), Long(e, "Encountered"), Long(e, "Killed"))); }
        return enemies;
    }
    private static void Numbers(JsonWriter w, string name, IReadOnlyList<double> values)
    { w.WritePropertyName(name); w.WriteStartArray(); foreach (double v in values) w.WriteValue(v); w.WriteEndArray(); }
    private static double[] Numbers(JObject o, string key)
    {
        // Each element passes through Number, so a string or null inside the array makes the whole
        // read fail.
        JArray a = Array(o, key); var values = new double[a.Count]; for (int i = 0; i < a.Count; i++) values[i] = Number(a[i]); return values;
    }

    private static byte[] Write(System.Action<JsonWriter> action)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the StreamWriter is disposed, and the
        // flush inside the block moves buffered text into it before ToArray.
        using (var sw = new StreamWriter(ms, Utf8, 4096, true))
        using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.None, Culture = CultureInfo.InvariantCulture })
        { action(writer); writer.Flush(); }
        return ms.ToArray();
    }
    private static void Field(JsonWriter w, string name, object value) { w.WritePropertyName(name); w.WriteValue(value); }
    /// <summary>
    /// The "O" round-trip form keeps the offset and full tick precision, and Timestamp parses
    /// exactly this form.
    /// </summary>
    private static string Time(System.DateTimeOffset t) => t.ToString("O", CultureInfo.InvariantCulture);
    private static JObject Object(JToken? t) => t as JObject ?? throw new InvalidDataException("HistoryObject");
    private static JArray Array(JObject o, string key) => o[key] as JArray ?? throw new InvalidDataException("HistoryArray");
    private static string String(JObject o, string key) => o[key]?.Type == JTokenType.String ? (string)o[key]! : throw new InvalidDataException("HistoryString");
    /// <summary>
    /// Only Integer tokens pass, so 3.0, a float token, is refused where a counter or id is
    /// expected.
    /// </summary>
    private static long Long(JObject o, string key) => o[key]?.Type == JTokenType.Integer ? (long)o[key]! : throw new InvalidDataException("HistoryInteger");
    /// <summary>
    /// Integer and float tokens are both accepted, so 5 and 5.0 both read as 5.0.
    /// </summary>
    private static double Number(JToken? t) => t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (double)t : throw new InvalidDataException("HistoryNumber");
    /// <summary>
    /// The "N" form is 32 hex digits without hyphens; a hyphenated or braced GUID fails.
    /// </summary>
    private static System.Guid GuidValue(JObject o, string key) => System.Guid.TryParseExact(String(o, key), "N", out System.Guid value) ? value : throw new InvalidDataException("HistoryGuid");
    private static System.DateTimeOffset Timestamp(JObject o, string key) => System.DateTimeOffset.TryParseExact(String(o, key), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTimeOffset value) ? value : throw new InvalidDataException("HistoryTimestamp");
}
