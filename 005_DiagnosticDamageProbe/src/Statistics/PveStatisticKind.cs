namespace DiagnosticDamageProbe.Statistics
{
    /// <summary>Pure contextual PvE statistics projection.</summary>
    internal enum PveStatisticKind
    {
        /// <summary>
        /// Ignored covers commits that are neither player damage done nor taken.
        /// </summary>
        Ignored,
        DamageDone,
        DamageTaken
    }
}
