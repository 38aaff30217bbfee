/*
 * Health lost between two readings, negatives as zero: 50 then -10 gives 50.
 */
namespace CombatMeter.Core;

public static class ResolvedHealthDamage{public static double Between(double before,double after)=>double.IsFinite(before)&&double.IsFinite(after)?Math.Max(0,Math.Max(0,before)-Math.Max(0,after)):0;}
