/*
 * Wraps a history read response in a versioned packet that also carries each list item's day key.
 * The layout is an int32 schema 1, an int32 body length, the HistoryReadCodec body, an int32 item
 * count, and then 10 ASCII bytes per day key. Decode checks every length against the packet before
 * reading and rebuilds the items with those day keys. StatisticsSnapshot exposes a read result for
 * a statistics view, and StatisticsRevision groups identity and revision values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiagnosticDamageProbe.History
{
    internal static class StatisticsReadCodec
    {
        internal static byte[] Encode(HistoryReadResult result)
        {
            byte[] body = HistoryReadCodec.EncodeBoundedResponse(result);
            // The 12 bytes cover the three int32 headers, plus 10 bytes per item day key. For
            // example, 50 items need body+12+500 to fit; otherwise a PayloadTooLarge failure body
            // is sent instead.
            if (body.Length + 12 + result.Items.Count * 10 > HistoryReadLimits.MaxResponseBytes)
            {
                result = result.Failure(HistoryReadStatus.PayloadTooLarge);
                body = HistoryReadCodec.EncodeResponse(result);
            }
            // The body is decoded again to learn the status actually sent, so day keys follow only
            // an Ok body; this matches Decode's check that the day count equals the item count.
            int itemCount = HistoryReadCodec.DecodeResponse(body).Status ==
                HistoryReadStatus.Ok ? result.Items.Count : 0;
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, System.Text.Encoding.ASCII))
            {
                writer.Write(1);
                writer.Write(body.Length);
                writer.Write(body);
                writer.Write(itemCount);
                for (int i = 0; i < itemCount; i++)
                {
                    // Validation runs before writing because Decode reads exactly 10 bytes per
                    // key.
                    HistoryValidation.Day(result.Items[i].DayKey);
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(result.Items[i].DayKey));
                }
                return memory.ToArray();
            }
        }

        internal static HistoryReadResult Decode(byte[] bytes)
        {
            // The whole packet is size-checked before any field is parsed.
            if (bytes == null || bytes.Length > HistoryReadLimits.MaxResponseBytes)
                throw new InvalidDataException("StatisticsPacketSize");
            using (var memory = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(memory, System.Text.Encoding.ASCII))
            {
                if (reader.ReadInt32() != 1) throw new InvalidDataException("IncompatibleSchema");
                int bodyLength = reader.ReadInt32();
                // The body must fit in the remaining bytes, so ReadBytes cannot return a short
                // body.
                if (bodyLength < 1 || bodyLength > HistoryReadLimits.MaxResponseBytes ||
                    bodyLength > memory.Length - memory.Position)
                    throw new InvalidDataException("StatisticsBodySize");
                HistoryReadResult result = HistoryReadCodec.DecodeResponse(
                    reader.ReadBytes(bodyLength));
                int dayCount = reader.ReadInt32();
                // Exactly 10 bytes must remain per day, so 3 items need 30 trailing bytes. The 10L
                // keeps the product in long arithmetic.
                if (dayCount != result.Items.Count || dayCount > HistoryReadLimits.MaxPage ||
                    memory.Length - memory.Position != dayCount * 10L)
                    throw new InvalidDataException("StatisticsDayCount");
                // Each decoded item is copied with its day key replaced by the one read from the
                // packet.
                var decorated = new List<HistoryListItem>(dayCount);
                foreach (var item in result.Items)
                {
                    string day = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(10));
                    HistoryValidation.Day(day);
                    decorated.Add(new HistoryListItem(
                        item.Identity, item.EncounterId, item.StartedUtc, item.FinishedUtc,
                        item.Duration, item.PlayerCount, item.TotalEnemiesKilled, day));
                }
                return new HistoryReadResult(result.Request, result.Status,
                    result.WorldIdentity, result.HostEpoch, result.SessionId,
                    result.HistoryRevision, result.SessionRevision, result.TotalEncounterCount,
                    result.Days, decorated, result.Session, result.Detail, result.Daily);
            }
        }
    }
    /// <summary>
    /// Read-only view of a HistoryReadResult for statistics. Its fields come straight from the
    /// result, and its page size is the fixed DefaultPage.
    /// </summary>
    internal sealed class StatisticsSnapshot
    {
        internal HistoryReadResult Data { get; }
        internal string WorldIdentity => Data.WorldIdentity;
        internal Guid SessionId => Data.SessionId;
        internal long SessionRevision => Data.SessionRevision;
        internal long HistoryRevision => Data.HistoryRevision;
        internal CombatSessionSummary SessionSummary => Data.Session;
        internal int RetainedEncounterCount => Data.TotalEncounterCount;
        internal System.Collections.Generic.IReadOnlyList<HistoryListItem> FirstHistoryPage => Data.Items;
        internal int PageSize => HistoryReadLimits.DefaultPage;
        /// <summary>
        /// True when the retained count exceeds the page length; for results whose
        /// TotalEncounterCount is 0, it is false.
        /// </summary>
        internal bool HasMore => FirstHistoryPage.Count < RetainedEncounterCount;
        internal StatisticsSnapshot(HistoryReadResult data) { Data = data; }
    }
    /// <summary>
    /// Immutable set of the world, epoch, session, connection and history and summary revision
    /// values, set once by the constructor.
    /// </summary>
    internal sealed class StatisticsRevision
    {
        internal string World { get; }
        internal Guid Epoch { get; }
        internal Guid Session { get; }
        internal Guid Connection { get; }
        internal long History { get; }
        internal long Summary { get; }
        internal StatisticsRevision(string world, Guid epoch, Guid session,
            Guid connection, long history, long summary)
        {
            World = world; Epoch = epoch; Session = session; Connection = connection;
            History = history; Summary = summary;
        }
    }
}
