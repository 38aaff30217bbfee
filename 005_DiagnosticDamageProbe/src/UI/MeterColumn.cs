/*
 * Lists the meter's columns in declaration order, Player through Deaths.
 */
namespace DiagnosticDamageProbe.UI
{
    internal enum MeterColumn
    {
        Player,
        Damage,
        Percent,
        Dps,
        LargestHit,
        Taken,
        Deaths
    }
}
