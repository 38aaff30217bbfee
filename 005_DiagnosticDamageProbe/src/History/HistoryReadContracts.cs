/*
 * Numbers the history query kinds from 1 and lists the statuses a history read can return, both
 * stored as bytes.
 */
namespace DiagnosticDamageProbe.History
{
    internal enum HistoryQuery : byte
    {
        Metadata = 1,
        Session = 2,
        Page = 3,
        Detail = 4,
        Days = 5,
        Daily = 6
    }

    internal enum HistoryReadStatus : byte
    {
        Ok,
        NotFound,
        InvalidRequest,
        StaleSession,
        Unavailable,
        PayloadTooLarge,
        Unauthorized
    }
}
