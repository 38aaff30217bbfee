namespace DiagnosticDamageProbe.Snapshot
{
    internal static class CombatSnapshotBuilder
    {
        /// <summary>
        /// True for a finite value of zero or more; NaN, infinities and negatives fail.
        /// </summary>
        internal static bool FiniteNonnegative(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }
    }
}
