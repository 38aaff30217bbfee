/*
 * Parses a combatmeter_history console command into a history query, sends it through the
 * transport and reports one summary line for the outcome. args[1] picks the query, and only page,
 * detail and daily take further arguments. The local Finish callback is handed to
 * transport.RequestHistory and is also called from the catch block. Its finished flag allows at
 * most one report per Execute call, whichever path calls it first. The report goes to the console,
 * and to the log only when diagnostics is true.
 */
using System;
using System.Globalization;

namespace DiagnosticDamageProbe.History
{
    internal static class HistoryProbeCommand
    {
        internal const string Help =
            "combatmeter_history session|metadata|page [offset=0] [limit=20, max=50]|detail <identity>|days|daily <yyyy-MM-dd>|help";

        internal static void Execute(
            string[] args,
            DamageCommitTransport transport,
            Action<string> console,
            Action<string> log,
            bool diagnostics)
        {
            // Finish captures finished and kind. kind stays Unknown until the query word parses,
            // so syntax failures report kind=Unknown.
            bool finished = false;
            string kind = "Unknown";
            void Finish(HistoryReadResult result, string failure)
            {
                if (finished)
                {
                    return;
                }
                finished = true;
                string message;
                try
                {
                    // A null result means no read result is available, so the failure text
                    // supplied by the caller becomes the reason.
                    if (result == null)
                    {
                        message = "CombatHistoryReadProbe kind=" + kind +
                            " status=Failed reason=" + failure;
                    }
                    else
                    {
                        // Only an Ok status counts as Success, but the raw status is still printed
                        // as the reason.
                        string status = result.Status == HistoryReadStatus.Ok
                            ? "Success" : "Failed";
                        message = "CombatHistoryReadProbe kind=" + kind +
                            " status=" + status +
                            " reason=" + result.Status +
                            " session=" + result.SessionId.ToString("N") +
                            " revision=" + result.SessionRevision +
                            " historyRevision=" + result.HistoryRevision +
                            " world=" + result.WorldIdentity;
                        if (result.Request.Query == HistoryQuery.Session)
                        {
                            message += " encounters=" + (result.Session?.EncounterCount ?? 0);
                        }
                        if (result.Request.Query == HistoryQuery.Metadata ||
                            result.Request.Query == HistoryQuery.Page)
                        {
                            // pages uses ceiling division: 45 encounters with limit 20 gives (45 +
                            // 19) / 20 = 3.
                            message += " total=" + result.TotalEncounterCount +
                                " pages=" + ((result.TotalEncounterCount + result.Request.Limit - 1) / result.Request.Limit);
                        }
                        if (result.Request.Query == HistoryQuery.Page)
                        {
                            message += " offset=" + result.Request.Offset +
                                " limit=" + result.Request.Limit +
                                " returned=" + result.Items.Count +
                                " first=" + (result.Items.Count == 0
                                    ? "none" : result.Items[0].Identity) +
                                " last=" + (result.Items.Count == 0
                                    ? "none" : result.Items[result.Items.Count - 1].Identity);
                        }
                        message += " hash=" + HistoryReadCodec.SemanticHash(result);
                    }
                }
                catch
                {
                    // Any exception while building the message, such as a null Items list, is
                    // replaced by a fixed failure line, so a bad result still produces a report.
                    message = "CombatHistoryReadProbe kind=" + kind +
                        " status=Failed reason=ResultFormatting";
                }
                // The console and log calls are each guarded, so an exception in one neither stops
                // the other nor escapes into the transport's callback.
                try { console?.Invoke(message); }
                catch { }
                if (diagnostics)
                {
                    try { log?.Invoke(message); }
                    catch { }
                }
            }

            try
            {
                if (args == null || args.Length < 2)
                {
                    throw new ArgumentException("Syntax");
                }
                // help counts only when it is the sole argument. help followed by extra words
                // reaches the query switch and fails as Query.
                if (args[1].Equals("help", StringComparison.OrdinalIgnoreCase) &&
                    args.Length == 2)
                {
                    console?.Invoke(Help);
                    return;
                }
                HistoryQuery query;
                // The query word is matched case-insensitively through ToLowerInvariant.
                switch (args[1].ToLowerInvariant())
                {
                    case "session": query = HistoryQuery.Session; break;
                    case "metadata": query = HistoryQuery.Metadata; break;
                    case "page": query = HistoryQuery.Page; break;
                    case "detail": query = HistoryQuery.Detail; break;
                    case "days": query = HistoryQuery.Days; break;
                    case "daily": query = HistoryQuery.Daily; break;
                    default: throw new ArgumentException("Query");
                }
                kind = query.ToString();
                int offset = 0;
                int limit = HistoryReadLimits.DefaultPage;
                string key = "";
                // page takes up to two optional numbers. NumberStyles.None accepts only plain
                // digits, so signs, spaces and separators are rejected. Omitted values keep 0 and
                // DefaultPage.
                if (query == HistoryQuery.Page)
                {
                    if (args.Length > 4)
                    {
                        throw new ArgumentException("Syntax");
                    }
                    if (args.Length > 2 && !int.TryParse(args[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out offset))
                    {
                        throw new ArgumentException("Offset");
                    }
                    if (args.Length > 3 && !int.TryParse(args[3], NumberStyles.None,
                        CultureInfo.InvariantCulture, out limit))
                    {
                        throw new ArgumentException("Limit");
                    }
                }
                else if (query == HistoryQuery.Detail || query == HistoryQuery.Daily)
                {
                    // detail and daily need exactly one key, which is passed on without checks
                    // here. session, metadata and days take no extra arguments.
                    if (args.Length != 3)
                    {
                        throw new ArgumentException("Syntax");
                    }
                    key = args[2];
                }
                else if (args.Length != 2)
                {
                    throw new ArgumentException("Syntax");
                }
                // A missing transport is reported as ReadUnavailable rather than InvalidCommand,
                // because InvalidOperationException is not an argument error.
                if (transport == null)
                {
                    throw new InvalidOperationException("TransportUnavailable");
                }
                transport.RequestHistory(query, offset, limit, key, Finish);
            }
            catch (Exception ex)
            {
                // Argument and data-format errors map to InvalidCommand and anything else maps to
                // ReadUnavailable, after which help is printed. If the transport already called
                // Finish, this report is suppressed but help still prints.
                Finish(null, ex is ArgumentException || ex is System.IO.InvalidDataException
                    ? "InvalidCommand" : "ReadUnavailable");
                try { console?.Invoke(Help); }
                catch { }
            }
        }
    }
}
