/*
 * Accumulates a count, a total and a peak of tick durations, and converts them to microseconds
 * using a caller-supplied ticks-per-second frequency.
 */
using System;

namespace DiagnosticDamageProbe.Diagnostics
{
    internal struct TimingCounter
    {
        internal long Count, TotalTicks, MaxTicks;
        internal void Record(long ticks)
        {
            // Negative durations are clamped to zero, so they cannot lower the total.
            ticks = Math.Max(0, ticks);
            Count++; TotalTicks += ticks;
            MaxTicks = Math.Max(MaxTicks, ticks);
        }
        internal double AverageMicroseconds(long frequency) => Count == 0 ? 0 : TotalTicks * (1_000_000.0 / frequency) / Count;
        internal double MaxMicroseconds(long frequency) => MaxTicks * (1_000_000.0 / frequency);
    }
}
