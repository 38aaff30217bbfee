/*
 * Defines the nine damage type slots, how a hit's damage was assigned to them, and the kinds of
 * defense observation.
 */
namespace DiagnosticDamageProbe.Analytics
{
    internal enum AnalyticsDamageType
    { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit, Unclassified }

    internal enum TypeCreditPolicy
    { ObservedComponents, SingleTypeHpClamp, LethalProportionalPolicy, Unclassified }

    internal enum DefenseKind
    { Block, Dodge, BarrierHit, BarrierDone, BarrierRefresh }
}
