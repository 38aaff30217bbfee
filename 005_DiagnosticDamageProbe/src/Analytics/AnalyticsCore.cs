/*
 * Defines the value types and accumulators behind per-encounter player damage analytics. Hits
 * arrive as AnalyticsDamageEvidence, and DamageTypeAccounting.Credit splits the observed HP loss
 * across eight damage components plus a ninth remainder slot. PlayerAccumulator sums those credits
 * with the defense counters and can be merged with another accumulator. The snapshot classes then
 * freeze the totals into read-only views per player and per enemy type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;

namespace DiagnosticDamageProbe.Analytics;

/// <summary>
/// Identifies an actor by a creator/object pair; equality and hashing use both fields.
/// </summary>
internal readonly struct ActorId : IEquatable<ActorId>
{
    internal readonly long Creator; internal readonly uint Object;
    internal ActorId(long creator, uint obj){Creator=creator;Object=obj;}
    /// <summary>
    /// A zero in either part marks the id as unset, which is what default(ActorId) produces.
    /// </summary>
    internal bool IsValid=>Creator!=0&&Object!=0;
    public bool Equals(ActorId other)=>Creator==other.Creator&&Object==other.Object;
    public override bool Equals(object other)=>other is ActorId actor&&Equals(actor);
    public override int GetHashCode()=>Creator.GetHashCode()^Object.GetHashCode();
    public override string ToString()=>Creator.ToString(CultureInfo.InvariantCulture)+":"+Object.ToString(CultureInfo.InvariantCulture);
}

internal sealed class ActorEvidence
{
    internal readonly ActorId Id; internal readonly string Prefab;
    internal readonly bool Player,Tamed,HostileToPlayers,PlayerSummon,Utility;
    internal ActorEvidence(ActorId id,string prefab,bool player=false,bool tamed=false,bool hostile=false,bool summon=false,bool utility=false)
    {
        Id=id;Prefab=prefab;Player=player;Tamed=tamed;HostileToPlayers=hostile;PlayerSummon=summon;Utility=utility;
    }
    /// <summary>
    /// Only hostile, non-player, untamed, non-summon, non-utility actors with a valid id and a
    /// prefab count; the named prefab is excluded outright. knownSummon receives the id in
    /// "creator:object" form, and the actor passes when the callback is null or returns false.
    /// </summary>
    internal bool Eligible(Func<string,bool>? knownSummon=null)=>Id.IsValid&&!string.IsNullOrEmpty(Prefab)&&!Player&&!Tamed&&HostileToPlayers&&!PlayerSummon&&!Utility&&Prefab!="staff_greenroots_tentaroot"&&knownSummon?.Invoke(Id.ToString())!=true;
}

internal readonly struct DamageComponents
{
    internal readonly double Blunt,Slash,Pierce,Fire,Frost,Lightning,Poison,Spirit;
    internal DamageComponents(double blunt=0,double slash=0,double pierce=0,double fire=0,double frost=0,double lightning=0,double poison=0,double spirit=0)
    { Blunt=blunt;Slash=slash;Pierce=pierce;Fire=fire;Frost=frost;Lightning=lightning;Poison=poison;Spirit=spirit; }
    /// <summary>
    /// The array order (blunt, slash, pierce, fire, frost, lightning, poison, spirit) fixes slots
    /// 0–7 of every credit array.
    /// </summary>
    internal double[] Values()=>new[]{Blunt,Slash,Pierce,Fire,Frost,Lightning,Poison,Spirit};
}

internal sealed class TypeCredit
{
    internal readonly double[] Values; internal readonly TypeCreditPolicy Policy;
    internal TypeCredit(double[] values,TypeCreditPolicy policy){Values=values;Policy=policy;}
}

internal static class DamageTypeAccounting
{
    /// <summary>
    /// Absolute floor of 0.0001, otherwise relative: a total of 50 gives 0.0005 and 1,000,000 gives
    /// 10.
    /// </summary>
    internal static double Tolerance(double total)=>Math.Max(0.0001,Math.Abs(total)*0.00001);
    internal static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
    /// <summary>
    /// The whole amount goes into slot 8, the remainder slot, and slots 0–7 stay zero.
    /// </summary>
    internal static TypeCredit Unknown(double credited)=>new(new[]{0,0,0,0,0,0,0,0,credited},TypeCreditPolicy.Unclassified);
    /// <summary>
    /// Returns nine values summing to hpLoss, or to postTotal when that matches hpLoss within
    /// tolerance. Example: blunt 30, slash 10, postTotal 50, hpLoss 50, hpAfter 20 gives 30, 10,
    /// 0…, and 10 in slot 8 under ObservedComponents.
    /// </summary>
    internal static TypeCredit Credit(DamageComponents components,double postTotal,double hpLoss,double hpAfter)
    {
        // A non-positive or non-finite HP loss is a caller error and throws, unlike the
        // bad-component cases, which fall back to Unknown.
        if(!Finite(hpLoss)||hpLoss<=0)throw new ArgumentOutOfRangeException(nameof(hpLoss));
        var values=components.Values();double positiveSum=0;
        foreach(var n in values)
        {
            if(!Finite(n)||n<0)return Unknown(hpLoss);
            positiveSum+=n;
        }
        // Components may sum below postTotal, with the gap going to slot 8, but not above it
        // beyond tolerance.
        if(!Finite(postTotal)||!Finite(hpAfter)||postTotal<=0||positiveSum>postTotal+Tolerance(postTotal))return Unknown(hpLoss);
        var credit=new double[9];Array.Copy(values,credit,8);
        credit[8]=Math.Max(0,postTotal-positiveSum);
        // A killing blow can overshoot the remaining HP, so the credit is cut down to hpLoss
        // instead of being rejected for mismatch.
        if(hpAfter==0&&postTotal>hpLoss+Tolerance(hpLoss))
        {
            int index=-1;
            // index ends as −1 for no positive slot, as 0–8 for exactly one, or as −2 for several.
            for(int i=0;i<9;i++)if(credit[i]>0){if(index==-1)index=i;else{index=-2;break;}}
            if(index==8)return Unknown(hpLoss);
            // Example: blunt 80 alone, postTotal 80, hpLoss 25 gives blunt 25.
            if(index>=0){credit[index]=hpLoss;return new TypeCredit(credit,TypeCreditPolicy.SingleTypeHpClamp);}
            // Example: blunt 60, fire 20, postTotal 80, hpLoss 20 gives scale 0.25, so blunt 15
            // and fire 5.
            var scale=hpLoss/postTotal;for(int i=0;i<9;i++)credit[i]*=scale;return new TypeCredit(credit,TypeCreditPolicy.LethalProportionalPolicy);
        }
        // On a non-lethal hit, postTotal must equal hpLoss within tolerance, otherwise the
        // breakdown is not trusted.
        if(Math.Abs(postTotal-hpLoss)>Tolerance(hpLoss))return Unknown(hpLoss);
        return new TypeCredit(credit,TypeCreditPolicy.ObservedComponents);
    }
}

internal sealed class AnalyticsDamageEvidence
{
    internal readonly Guid Invocation; internal readonly ActorEvidence Victim; internal readonly ActorEvidence Attacker;
    internal readonly DamageComponents Components; internal readonly double PostTotal,HpAfter;
    bool _death; Action? _listener;
    internal AnalyticsDamageEvidence(Guid invocation,ActorEvidence victim,ActorEvidence attacker,DamageComponents components,double postTotal,double hpAfter)
    { Invocation=invocation;Victim=victim;Attacker=attacker;Components=components;PostTotal=postTotal;HpAfter=hpAfter; }
    internal bool DeathConfirmed=>_death;
    /// <summary>
    /// Holds one listener, and each call replaces the previous one. If death is already confirmed,
    /// the new listener runs at once.
    /// </summary>
    internal void WhenDeath(Action listener){_listener=listener;if(_death)_listener?.Invoke();}
    /// <summary>
    /// Idempotent, so the listener fires at most once per confirmation.
    /// </summary>
    internal void ConfirmDeath(){if(_death)return;_death=true;_listener?.Invoke();}
}

internal sealed class DefenseObservation
{
    internal readonly Guid Event,EffectOrAttack; internal readonly DefenseKind Kind;
    internal readonly ActorId Attacker,Victim; internal readonly bool Applied,Parry,Rejected;
    internal readonly double Removed,Incoming,Outgoing,Consumed,Capacity;
    internal readonly ActorEvidence? ActivityAttacker; internal readonly double? ActivityTime;
    internal DefenseObservation(Guid evt,DefenseKind kind,Guid effectOrAttack=default,ActorId attacker=default,ActorId victim=default,bool applied=false,bool parry=false,bool rejected=false,double removed=0,double incoming=0,double outgoing=0,double consumed=0,double capacity=0,ActorEvidence? activityAttacker=null,double? activityTime=null)
    {Event=evt;Kind=kind;EffectOrAttack=effectOrAttack;Attacker=attacker;Victim=victim;Applied=applied;Parry=parry;Rejected=rejected;Removed=removed;Incoming=incoming;Outgoing=outgoing;Consumed=consumed;Capacity=capacity;ActivityAttacker=activityAttacker;ActivityTime=activityTime;}
}
/// <summary>
/// Keys a dodge by invocation, attacker and victim, so repeats of the same triple collapse into one
/// entry.
/// </summary>
internal readonly struct DodgeKey : IEquatable<DodgeKey>
{
    internal readonly Guid Invocation;internal readonly ActorId Attacker,Victim;
    internal DodgeKey(Guid invocation,ActorId attacker,ActorId victim){Invocation=invocation;Attacker=attacker;Victim=victim;}
    public bool Equals(DodgeKey other)=>Invocation==other.Invocation&&Attacker.Equals(other.Attacker)&&Victim.Equals(other.Victim);
    public override bool Equals(object other)=>other is DodgeKey key&&Equals(key);
    public override int GetHashCode()=>Invocation.GetHashCode()^Attacker.GetHashCode()^Victim.GetHashCode();
}

internal sealed class DefenseAnalyticsSnapshot
{
    /// <summary>
    /// Copies the scalar defense totals at construction, so later changes to the accumulator do not
    /// show here.
    /// </summary>
    internal DefenseAnalyticsSnapshot(PlayerAccumulator p){DamageTaken=p.Taken;DamageBlocked=p.Blocked;SuccessfulBlocks=p.Blocks;SuccessfulParries=p.Parries;SuccessfulDodges=p.Dodges;BarrierAbsorbed=p.Absorbed;BarrierBreaks=p.Breaks;}
    internal double DamageTaken{get;} internal double DamageBlocked{get;} internal long SuccessfulBlocks{get;}
    internal long SuccessfulParries{get;} internal long SuccessfulDodges{get;} internal double BarrierAbsorbed{get;} internal long BarrierBreaks{get;}
}
internal sealed class PlayerAnalyticsSnapshot
{
    internal PlayerAnalyticsSnapshot(long id,PlayerAccumulator p,Dictionary<string,long> kills)
    {
        PlayerId=id;TotalDamage=p.Total;PolicyScaledDamage=p.Scaled;
        // Copies the nine type slots into a new dictionary, with slot i keyed as
        // (AnalyticsDamageType)i.
        var types=new Dictionary<AnalyticsDamageType,double>();for(int i=0;i<9;i++)types[(AnalyticsDamageType)i]=p.Types[i];
        // ReadOnlyDictionary wraps the kills dictionary rather than copying it, so later changes
        // to the passed dictionary remain visible.
        DamageByType=new ReadOnlyDictionary<AnalyticsDamageType,double>(types);KillsByEnemyType=new ReadOnlyDictionary<string,long>(kills);
        Defense=new DefenseAnalyticsSnapshot(p);
    }
    internal long PlayerId{get;} internal double TotalDamage{get;} internal IReadOnlyDictionary<AnalyticsDamageType,double> DamageByType{get;}
    internal IReadOnlyDictionary<string,long> KillsByEnemyType{get;} internal double PolicyScaledDamage{get;} internal double UnclassifiedDamage=>DamageByType[AnalyticsDamageType.Unclassified];
    internal DefenseAnalyticsSnapshot Defense{get;}
}
internal sealed class EnemyTypeAnalyticsSnapshot{internal EnemyTypeAnalyticsSnapshot(long encountered,long killed){Encountered=encountered;Killed=killed;}internal long Encountered{get;}internal long Killed{get;}}
internal sealed class EncounterAnalyticsSnapshot
{
    internal EncounterAnalyticsSnapshot(Dictionary<long,PlayerAnalyticsSnapshot> players,Dictionary<string,EnemyTypeAnalyticsSnapshot> enemies,bool missingEnemyMetadata,long encounterId,bool finished)
    {Players=new ReadOnlyDictionary<long,PlayerAnalyticsSnapshot>(players);Enemies=new ReadOnlyDictionary<string,EnemyTypeAnalyticsSnapshot>(enemies);HasMissingEnemyMetadata=missingEnemyMetadata;EncounterId=encounterId;Finished=finished;}
    internal IReadOnlyDictionary<long,PlayerAnalyticsSnapshot> Players{get;}
    internal IReadOnlyDictionary<string,EnemyTypeAnalyticsSnapshot> Enemies{get;}
    internal bool HasMissingEnemyMetadata{get;} internal long EncounterId{get;} internal bool Finished{get;}
}

internal sealed class PlayerAccumulator
{
    internal readonly double[] Types=new double[9];
    internal double Total,Scaled,Taken,Blocked,Absorbed;
    internal long Blocks,Parries,Dodges,Breaks;
    /// <summary>
    /// Adds every total, counter and type slot from source; source itself is left unchanged.
    /// </summary>
    internal void Merge(PlayerAccumulator source)
    {
        Total+=source.Total;Scaled+=source.Scaled;Taken+=source.Taken;Blocked+=source.Blocked;Absorbed+=source.Absorbed;
        Blocks+=source.Blocks;Parries+=source.Parries;Dodges+=source.Dodges;Breaks+=source.Breaks;
        for(int i=0;i<9;i++)Types[i]+=source.Types[i];
    }
}
