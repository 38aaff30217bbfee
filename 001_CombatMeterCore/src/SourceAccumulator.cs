/*
 * Totals positive damage per source id, with boss and boss-summon sub-totals. Sources with a blank
 * Id or Name or an undefined kind become Unknown, and every Unknown or Other source shares one
 * row. Once Protocol.SourceLimit named rows exist, new named sources are counted under Other.
 * Merge sends another accumulator's rows back through Add, so the same folding and cap apply
 * again. Snapshot returns new row objects.
 */
using CombatMeter.Shared;
namespace CombatMeter.Core;
public sealed class SourceAccumulator
{
    private readonly Dictionary<string, SourceTotals> _totals=[];
    private int _named;
    public void Record(DamageSource source,double damage,DamageTarget target){
        // Zero or negative damage is dropped. Only Boss or BossSummon targets feed the matching
        // sub-total, so BossDamage plus SummonDamage never exceeds Damage.
        if(damage<=0)return;Add(source??DamageSource.Unknown,damage,target==DamageTarget.Boss?damage:0,target==DamageTarget.BossSummon?damage:0);
    }
    private void Add(DamageSource source,double damage,double boss,double summon){
        if(string.IsNullOrWhiteSpace(source.Id)||string.IsNullOrWhiteSpace(source.Name)||!Enum.IsDefined(source.Kind))source=DamageSource.Unknown;
        var anonymous=source.Kind is DamageSourceKind.Unknown or DamageSourceKind.Other;
        // Anonymous kinds are replaced by the shared instance so that every such source maps to
        // one row id.
        if(anonymous)source=source.Kind==DamageSourceKind.Unknown?DamageSource.Unknown:DamageSource.Other;
        // Ids that already have a row keep adding to it even after the cap. Only a new named id is
        // sent to Other.
        if(!_totals.ContainsKey(source.Id)&&!anonymous&&_named>=Protocol.SourceLimit)source=DamageSource.Other;
        // _named counts only rows created for named kinds, so the Unknown and Other rows never use
        // up the cap.
        if(!_totals.TryGetValue(source.Id,out var row)){row=new SourceTotals{Id=source.Id,Name=source.Name,Kind=source.Kind,PrefabHash=source.PrefabHash};_totals.Add(source.Id,row);if(source.Kind is not DamageSourceKind.Unknown and not DamageSourceKind.Other)_named++;}
        row.Damage+=damage;row.BossDamage+=boss;row.SummonDamage+=summon;
    }
    public void Merge(SourceAccumulator other){foreach(var x in other._totals.Values)Add(new DamageSource(x.Id,x.Name,x.Kind,x.PrefabHash),x.Damage,x.BossDamage,x.SummonDamage);}
    public SourceTotals[] Snapshot()=>_totals.Values.Select(x=>new SourceTotals{Id=x.Id,Name=x.Name,Kind=x.Kind,PrefabHash=x.PrefabHash,Damage=x.Damage,BossDamage=x.BossDamage,SummonDamage=x.SummonDamage}).ToArray();
}
