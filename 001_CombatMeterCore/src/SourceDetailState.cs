/*
 * Holds the selected encounter actor, whose damage-source breakdown is requested and cached.
 * Callers pass a selection to Select, call Poll to get a throttled request packet to send, and
 * pass each reply to Apply. Current and Message are read from the cache for that selection.
 * Request ids come from one rising serial, which starts at the current UTC ticks. A reply is
 * accepted only if its id falls between the first id sent for this selection and the last one, and
 * is above the last accepted id. A change of session clears all state.
 */
using CombatMeter.Shared;
namespace CombatMeter.Core;
public sealed record DetailSelection(string EncounterId,DetailActorKind Kind,ulong PlayerId=0,string CreatureId="");
public sealed record SourceRow(string Id,string Name,DamageSourceKind Kind,int PrefabHash,double Damage,double Dps,double Share);
public sealed class SourceDetailState
{
    private readonly Dictionary<DetailSelection,SourceResponsePacket> _cache=[];
    private string _session="";
    /// <summary>
    /// Clear never resets _serial, so ids keep rising across selections. _firstRequest is the first
    /// id the current selection will use.
    /// </summary>
    private long _serial=DateTime.UtcNow.Ticks,_firstRequest,_lastSent,_lastAccepted;
    private double _next,_waitingSince;
    public DetailSelection? Selection{get;private set;}
    public SourceResponsePacket? Current=>Selection!=null&&_cache.TryGetValue(Selection,out var value)?value:null;
    public string Message{get;private set;}="Loading damage sources…";
    public void Select(string session,DetailSelection selection,double now){
        if(_session!=session){Clear();_session=session;}
        // Records compare by value, so selecting the same encounter and actor again keeps the
        // current timers and ids.
        if(Selection==selection)return;
        Selection=selection;_next=0;_waitingSince=now;_firstRequest=_serial+1;_lastSent=_lastAccepted=0;Message="Loading damage sources…";
    }
    public SourceRequestPacket? Poll(double now){
        var selection=Selection;if(selection==null||string.IsNullOrEmpty(_session))return null;
        // Polling stops once available data exists for an encounter that is no longer Active.
        var current=Current;if(current is{Available:true,Status:not EncounterStatus.Active})return null;
        // After 5 of the caller's time units with no cached reply, only the message changes.
        // Requests keep going out.
        if(now-_waitingSince>=5&&current==null)Message="Source details unavailable";
        // Sends at most one request per Protocol.DetailInterval. For example, with an interval of
        // 1, a poll at 3.0 sets the next send to 4.0.
        if(now<_next)return null;_next=now+Protocol.DetailInterval;
        return new SourceRequestPacket{ServerSessionId=_session,EncounterId=selection.EncounterId,ActorKind=selection.Kind,PlayerId=selection.PlayerId,CreatureId=selection.CreatureId,RequestId=_lastSent=++_serial};
    }
    public bool Apply(SourceResponsePacket packet){
        var selection=Selection;
        // The id checks drop replies to requests made for an earlier selection, replies that were
        // never sent, and stale replies that arrive out of order.
        if(selection==null||packet.ProtocolVersion!=Protocol.Version||packet.ServerSessionId!=_session||selection!=new DetailSelection(packet.EncounterId,packet.ActorKind,packet.PlayerId,packet.CreatureId)||packet.RequestId<_firstRequest||packet.RequestId>_lastSent||packet.RequestId<=_lastAccepted)return false;
        if(packet.Available){
            // An available reply must have at most 130 sources with unique ids. Every value must
            // be finite and not negative. Each source's boss and summon damage together must not
            // exceed its own damage. The per-source sums must match the packet totals within
            // Close.
            if(!Enum.IsDefined(packet.Kind)||!Enum.IsDefined(packet.Status)||packet.Status==EncounterStatus.Merged||packet.Revision<=0||packet.Sources==null||packet.Sources.Length>130||string.IsNullOrWhiteSpace(packet.ActorName)||!Finite(packet.DurationSeconds)||!Finite(packet.Damage)||!Finite(packet.BossDamage)||!Finite(packet.SummonDamage)||packet.Sources.Any(x=>x==null||string.IsNullOrWhiteSpace(x.Id)||string.IsNullOrWhiteSpace(x.Name)||!Enum.IsDefined(x.Kind)||!Finite(x.Damage)||!Finite(x.BossDamage)||!Finite(x.SummonDamage)||x.BossDamage+x.SummonDamage>x.Damage+1e-6)||packet.Sources.Select(x=>x.Id).Distinct().Count()!=packet.Sources.Length||!Close(packet.Sources.Sum(x=>x.Damage),packet.Damage)||!Close(packet.Sources.Sum(x=>x.BossDamage),packet.BossDamage)||!Close(packet.Sources.Sum(x=>x.SummonDamage),packet.SummonDamage))return false;
            // An unavailable reply skips these checks and may replace an available cached one.
            var current=Current;if(current is{Available:true}&&packet.Revision<=current.Revision)return false;
        }
        _lastAccepted=packet.RequestId;
        // The cache holds at most 512 selections. A new key removes whichever key the dictionary
        // enumerates first.
        if(_cache.Count>=512&&!_cache.ContainsKey(selection))_cache.Remove(_cache.Keys.First());
        _cache[selection]=packet;
        Message=packet.Available?packet.Sources.Length==0?"No damage recorded":"":"Source details unavailable";
        return true;
    }
    public void Clear(){_cache.Clear();Selection=null;_session="";_firstRequest=_lastSent=_lastAccepted=0;_next=0;Message="Loading damage sources…";}
    private static bool Finite(double value)=>double.IsFinite(value)&&value>=0;
    /// <summary>
    /// The tolerance grows with the size of b: for b=1,000,000 it is max(1e-6, 1e-3) = 1e-3.
    /// </summary>
    private static bool Close(double a,double b)=>Math.Abs(a-b)<=Math.Max(1e-6,Math.Abs(b)*1e-9);
    public static SourceRow[] Rank(SourceResponsePacket detail,BossTargetFilter filter){
        // The boss-only view applies only to players in Boss encounters, e.g. 300 boss of 1200
        // total shows a 25% share of boss damage.
        var bossOnly=detail.ActorKind==DetailActorKind.Player&&detail.Kind==EncounterKind.Boss&&filter==BossTargetFilter.BossOnly;
        double Selected(SourceTotals x)=>bossOnly?x.BossDamage:x.Damage;
        double total=bossOnly?detail.BossDamage:detail.Damage;
        // Rows with zero selected damage are dropped. Equal damage is ordered by ordinal id. A
        // zero duration gives a Dps of 0.
        return detail.Sources.Select(x=>{var v=Selected(x);return new SourceRow(x.Id,x.Name,x.Kind,x.PrefabHash,v,detail.DurationSeconds>0?v/detail.DurationSeconds:0,total>0?v/total:0);}).Where(x=>x.Damage>0).OrderByDescending(x=>x.Damage).ThenBy(x=>x.Id,StringComparer.Ordinal).ToArray();
    }
}
