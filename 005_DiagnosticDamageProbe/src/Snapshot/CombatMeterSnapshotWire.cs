namespace DiagnosticDamageProbe.Snapshot
{
    /// <summary>Receiver result classes for untrusted statistics.</summary>
    internal enum SnapshotApplyResult
    {
        /// <summary>
        /// Accepted is pinned to zero; later results follow in order.
        /// </summary>
        Accepted = 0,
        Duplicate,
        Stale,
        UnexpectedSender,
        SessionMismatch,
        Invalid
    }

    /// <summary>Version-1 display damage taxonomy.</summary>
    internal enum DetailsDamageType
    {
        /// <summary>
        /// Same eight named types as AnalyticsDamageType, with Other in the final slot.
        /// </summary>
        Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit, Other
    }
}
