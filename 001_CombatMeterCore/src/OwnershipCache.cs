/*
 * Resolves an entity to its player, either directly or through a chain of owner links. Each entry
 * carries a last-seen time that Prune uses to age it out.
 */
using CombatMeter.Shared;
namespace CombatMeter.Core;
public sealed class OwnershipCache
{
 readonly Dictionary<EntityKey,(Participant Player,double Seen)> _players=new();
 readonly Dictionary<EntityKey,(EntityKey Owner,double Seen)> _owners=new();
 public int Count=>_players.Count+_owners.Count;
 public void ObservePlayer(EntityKey entity,Participant player,double now)=>_players[entity]=(player,now);
 public void ObserveOwner(EntityKey entity,EntityKey owner,double now=0)=>_owners[entity]=(owner,now);
 public Participant? Resolve(EntityKey entity,double now)
 {
  var seen=new HashSet<EntityKey>();var current=entity;
  // The walk stops after 32 steps or on revisiting an entity, so an owner cycle returns null.
  for(var i=0;i<32&&seen.Add(current);i++)
  {
   // On a hit, every entity walked is cached as a direct entry with a fresh time, so the next
   // lookup takes one step.
   if(_players.TryGetValue(current,out var player)){foreach(var alias in seen)_players[alias]=(player.Player,now);return player.Player;}
   if(!_owners.TryGetValue(current,out var owner))return null;current=owner.Owner;
  }
  return null;
 }
 public void Prune(double now,double retentionSeconds=120)
 {
  foreach(var key in _players.Where(x=>now-x.Value.Seen>retentionSeconds).Select(x=>x.Key).ToArray())_players.Remove(key);
  foreach(var key in _owners.Where(x=>now-x.Value.Seen>retentionSeconds).Select(x=>x.Key).ToArray())_owners.Remove(key);
 }
 public void Clear(){_players.Clear();_owners.Clear();}
}
