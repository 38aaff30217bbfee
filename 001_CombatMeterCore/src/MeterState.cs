/*
 * Tracks server-reported encounters for one server session. A policy packet must be accepted
 * first, because it sets the session id that every encounter packet has to match. Each encounter
 * packet is then validated as a whole and checked against a per-id sequence. Accepted encounters
 * are kept either as active fights keyed by id or in a bounded, newest-first history.
 */
using CombatMeter.Shared;
namespace CombatMeter.Core;
public sealed record RankedPlayer(ulong Id,string Name,int Team,double Damage,double Dps,double Share);
public sealed class MeterState
{
 readonly Dictionary<string,EncounterSnapshot> _active=new();
 readonly LinkedList<EncounterSnapshot> _history=new();
 readonly Dictionary<string,long> _sequences=new();
 public PolicyPacket? Policy{get;private set;}
 public IReadOnlyCollection<EncounterSnapshot> Active=>_active.Values;
 public IEnumerable<EncounterSnapshot> History=>_history;
 /// <summary>
 /// The newest active fight by start time wins; with none active, the front of history, the most
 /// recently finished fight, is used.
 /// </summary>
 public EncounterSnapshot? Latest=>_active.Values.OrderByDescending(x=>x.StartedAt).FirstOrDefault()??_history.First?.Value;
 public string SessionId{get;private set;}="";
 public string StatusMessage{get;private set;}="Waiting for server tracking";
 public bool Apply(PolicyPacket packet)
 {
  // A rejected policy drops all encounter state and the session; the packet's reason is shown when
  // it is non-empty.
  if(packet.ProtocolVersion!=Protocol.Version||!packet.Accepted||string.IsNullOrEmpty(packet.ServerSessionId)){Disconnect();StatusMessage=packet.Reason.Length>0?packet.Reason:"Incompatible server tracking protocol";return false;}
  // A changed session id clears the old session's fights and sequences, while the same id keeps
  // them.
  if(packet.ServerSessionId!=SessionId){Disconnect();SessionId=packet.ServerSessionId;}
  Policy=packet;StatusMessage="Connected";return true;
 }
 public bool Apply(EncounterPacket packet)
 {
  // One bad field rejects the whole packet: no policy yet, wrong version or session, over 256
  // players or 2048 creatures, duplicate player or creature ids, undefined enum values, or any
  // non-finite or negative amount.
  var e=packet.Encounter;if(Policy is null||packet.ProtocolVersion!=Protocol.Version||packet.ServerSessionId!=SessionId||e is null||string.IsNullOrEmpty(e.Id)||e.Players is null||e.Players.Length>256||e.Creatures is null||e.Creatures.Length>2048||e.Creatures.Any(c=>c is null||string.IsNullOrEmpty(c.EntityId)||string.IsNullOrWhiteSpace(c.Name)||!Enum.IsDefined(typeof(CreatureKind),c.Kind)||!double.IsFinite(c.Damage)||c.Damage<0)||e.Creatures.Select(c=>c.EntityId).Distinct().Count()!=e.Creatures.Length||!Enum.IsDefined(typeof(EncounterKind),e.Kind)||!Enum.IsDefined(typeof(EncounterStatus),e.Status)||!double.IsFinite(e.StartedAt)||!double.IsFinite(e.EndedAt)||!double.IsFinite(e.UnknownDamage)||e.UnknownDamage<0||!double.IsFinite(e.UnknownBossDamage)||e.UnknownBossDamage<0||!double.IsFinite(e.DurationSeconds)||e.DurationSeconds<0||e.Players.Any(p=>p is null||!double.IsFinite(p.Damage)||p.Damage<0||!double.IsFinite(p.BossDamage)||p.BossDamage<0||!double.IsFinite(p.SummonDamage)||p.SummonDamage<0)||e.Players.Select(p=>p.PlayerId).Distinct().Count()!=e.Players.Length)return false;
  // Sequences must rise strictly per encounter id: after 5 is stored, 5 and 4 are refused and 6 is
  // accepted.
  if(_sequences.TryGetValue(e.Id,out var last)&&e.Sequence<=last)return false;_sequences[e.Id]=e.Sequence;
  // A finished fight replaces any older copy in history and goes to the front; merged ones are
  // only removed. History keeps 20. Above 4096 tracked sequences, up to 2048 ids not active or in
  // history are forgotten, so a late update for one could be accepted again.
  if(e.Status==EncounterStatus.Active)_active[e.Id]=e;else{_active.Remove(e.Id);for(var n=_history.First;n is not null;){var next=n.Next;if(n.Value.Id==e.Id)_history.Remove(n);n=next;}if(e.Status!=EncounterStatus.Merged)_history.AddFirst(e);while(_history.Count>Protocol.HistoryLimit)_history.RemoveLast();if(_sequences.Count>4096){var keep=_active.Keys.Concat(_history.Select(x=>x.Id)).ToHashSet();foreach(var key in _sequences.Keys.Where(x=>!keep.Contains(x)).Take(2048).ToArray())_sequences.Remove(key);}}
  return true;
 }
 public void Disconnect(){_active.Clear();_history.Clear();_sequences.Clear();SessionId="";Policy=null;StatusMessage="Waiting for server tracking";}
 public static RankedPlayer[] Rank(EncounterSnapshot encounter,MeterMetric metric,BossTargetFilter filter)
 {
  // Unresolved damage counts toward the total, so player shares sum below one when it exists:
  // players with 60 and 20, plus 20 unresolved, get 0.6 and 0.2.
  var total=encounter.Players.Sum(x=>x.ForFilter(encounter.Kind,filter))+(encounter.Kind==EncounterKind.Boss&&filter==BossTargetFilter.BossOnly?encounter.UnknownBossDamage:encounter.UnknownDamage);
  // Ties break by ordinal name, then id; DPS is 0 for zero duration and share 0 for zero total.
  return encounter.Players.Select(x=>{double d=x.ForFilter(encounter.Kind,filter);return new RankedPlayer(x.PlayerId,x.Name,x.Team,d,encounter.DurationSeconds>0?d/encounter.DurationSeconds:0,total>0?d/total:0);}).OrderByDescending(x=>metric==MeterMetric.Damage?x.Damage:x.Dps).ThenBy(x=>x.Name,StringComparer.Ordinal).ThenBy(x=>x.Id).ToArray();
 }
}
