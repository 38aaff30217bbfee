/*
 * Merges an encounter's header snapshot with its damage analytics into per-encounter detail
 * records, and keeps, per player, the details of their latest completed encounter. Build takes the
 * header from CombatSnapshotBuilder and uses the finished analytics once the encounter is
 * Finished, or a fresh analytics snapshot otherwise. CombatDetailsRetention stores entries through
 * Completed or Unavailable, and rebuilds a stored snapshot when its source's LastFinishedAnalytics
 * reference changes, raising CompletedSnapshot with the old and new details. ForPlayer pairs the
 * player's active-cluster details with the retained completed ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiagnosticDamageProbe.Analytics;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Snapshot;
namespace DiagnosticDamageProbe.Snapshot{
/// <summary>
/// The damage array has nine slots, filled by casting 0..8 to AnalyticsDamageType. A player with no
/// analytics entry keeps the header totals. For example, DamageDone 500 gives damage[8]=500, total
/// 500, adjusted 0, and a defense that holds only DamageTaken. More than 256 enemy types or kill
/// types throws InvalidDataException. Kills and enemies are sorted by ordinal PrefabId, so the
/// output order does not depend on dictionary order.
/// </summary>
internal static class CombatDetailsBuilder{internal static CombatDetailsEncounter Build(Guid epoch,EncounterManager encounter,double now){var header=CombatSnapshotBuilder.Build(1,epoch,1,encounter,now);var analytics=encounter.State==EncounterState.Finished?encounter.LastFinishedAnalytics:encounter.Analytics.Snapshot();if(analytics.Enemies.Count>256)throw new InvalidDataException("EnemyTypeLimit");var players=new List<DetailsPlayer>(header.Players.Count);foreach(var live in header.Players){var damage=new double[9];var kills=new List<DetailsKill>();double adjusted=0;double total=live.DamageDone;var defense=new DetailsDefense(live.DamageTaken,0,0,0,0,0,0);PlayerAnalyticsSnapshot player;if(analytics.Players.TryGetValue(live.PlayerId,out player)){if(player.KillsByEnemyType.Count>256)throw new InvalidDataException("KillTypeLimit");for(int i=0;i<9;i++)damage[i]=player.DamageByType[(AnalyticsDamageType)i];total=player.TotalDamage;adjusted=player.PolicyScaledDamage;foreach(var kill in player.KillsByEnemyType)kills.Add(new DetailsKill(kill.Key,kill.Value));var d=player.Defense;defense=new DetailsDefense(d.DamageTaken,d.DamageBlocked,d.SuccessfulBlocks,d.SuccessfulParries,d.SuccessfulDodges,d.BarrierAbsorbed,d.BarrierBreaks);}else damage[8]=live.DamageDone;kills.Sort(delegate(DetailsKill a,DetailsKill b){return StringComparer.Ordinal.Compare(a.PrefabId,b.PrefabId);});players.Add(new DetailsPlayer(live.PlayerId,live.DisplayName,total,live.Dps,live.LargestHit,live.Deaths,damage,adjusted,defense,kills));}var enemies=new List<DetailsEnemy>(analytics.Enemies.Count);foreach(var enemy in analytics.Enemies)enemies.Add(new DetailsEnemy(enemy.Key,enemy.Value.Encountered,enemy.Value.Killed));enemies.Sort(delegate(DetailsEnemy a,DetailsEnemy b){return StringComparer.Ordinal.Compare(a.PrefabId,b.PrefabId);});return new CombatDetailsEncounter(epoch,encounter.EncounterId,encounter.State,header.EncounterElapsedSeconds,analytics.HasMissingEnemyMetadata,players,enemies);}
}
internal sealed class CombatDetailsRetention{
/// <summary>
/// A null Snapshot marks an entry recorded by Unavailable. Revision holds the analytics reference
/// the Snapshot was built from, and it is compared by reference to detect a rebuild.
/// </summary>
private sealed class Entry{internal EncounterManager Source;internal EncounterAnalyticsSnapshot Revision;internal CombatDetailsEncounter? Snapshot;}
/// <summary>
/// _order records each player key in first-insertion order, so eviction drops the oldest key
/// inserted, not the least recently used one.
/// </summary>
private readonly Dictionary<long,Entry>_last=new Dictionary<long,Entry>();private readonly Queue<long>_order=new Queue<long>();internal const int MaxPlayers=256;
/// <summary>
/// The arguments are the source encounter, the previous details (null on first completion) and the
/// new details.
/// </summary>
internal event Action<EncounterManager,CombatDetailsEncounter?,CombatDetailsEncounter>? CompletedSnapshot;
/// <summary>
/// An existing entry is replaced only by a later EndTime, or by an equal EndTime with a higher
/// EncounterId. For example, old (EndTime 100, id 5) beats new (100, 4), so an older encounter
/// reported late does not overwrite a newer one.
/// </summary>
private void Set(long player,Entry entry){if(!_last.ContainsKey(player)){if(_last.Count>=MaxPlayers)_last.Remove(_order.Dequeue());_order.Enqueue(player);}if(!_last.TryGetValue(player,out var old)||old.Source.EndTime<entry.Source.EndTime||(old.Source.EndTime==entry.Source.EndTime&&old.Source.EncounterId<entry.Source.EncounterId))_last[player]=entry;}
/// <summary>
/// One Entry is shared by all listed players. A later ForPlayer for any of them throws
/// "CompletedDetailsUnavailable".
/// </summary>
internal void Unavailable(CombatCluster cluster){var entry=new Entry{Source=cluster.Encounter};foreach(var player in cluster.Encounter.Statistics.Players)Set(player.PlayerId,entry);}
/// <summary>
/// The entry is built at EndTime, so later ForPlayer calls reproduce the same elapsed time.
/// </summary>
internal void Completed(Guid epoch,CombatCluster cluster){var snapshot=CombatDetailsBuilder.Build(epoch,cluster.Encounter,cluster.Encounter.EndTime);var entry=new Entry{Source=cluster.Encounter,Revision=cluster.Encounter.LastFinishedAnalytics,Snapshot=snapshot};foreach(var player in snapshot.Players)Set(player.PlayerId,entry);var completed=CompletedSnapshot;if(completed!=null)completed(cluster.Encounter,null,snapshot);}
/// <summary>
/// With no player, the result carries player 0 and no details. Because entries are shared, a lazy
/// rebuild here updates every player that points to that entry.
/// </summary>
internal CombatDetailsSnapshot ForPlayer(long host,Guid epoch,long sequence,CombatClusterManager clusters,long? player,double now){if(!player.HasValue)return new CombatDetailsSnapshot(host,epoch,sequence,0,null,null);CombatDetailsEncounter? active=null;CombatCluster cluster;if(clusters.TryGetClusterForPlayer(player.Value,out cluster))active=CombatDetailsBuilder.Build(epoch,cluster.Encounter,now);CombatDetailsEncounter? last=null;Entry entry;if(_last.TryGetValue(player.Value,out entry)){if(entry.Snapshot==null)throw new InvalidDataException("CompletedDetailsUnavailable");var revision=entry.Source.LastFinishedAnalytics;if(!object.ReferenceEquals(revision,entry.Revision)){var completed=entry.Snapshot;entry.Snapshot=CombatDetailsBuilder.Build(epoch,entry.Source,entry.Source.EndTime);entry.Revision=revision;var handler=CompletedSnapshot;if(handler!=null)handler(entry.Source,completed,entry.Snapshot);}last=entry.Snapshot;}return new CombatDetailsSnapshot(host,epoch,sequence,player.Value,active,last);}
/// <summary>
/// Entries recorded by Unavailable are skipped. A shared entry is rebuilt on its first visit, and
/// later visits find a matching Revision, so the event fires once per entry.
/// </summary>
internal void RefreshCompletedRevisions(Guid epoch){foreach(var entry in _last.Values){if(entry.Snapshot==null)continue;var revision=entry.Source.LastFinishedAnalytics;if(!object.ReferenceEquals(revision,entry.Revision)){var completed=entry.Snapshot;entry.Snapshot=CombatDetailsBuilder.Build(epoch,entry.Source,entry.Source.EndTime);entry.Revision=revision;var handler=CompletedSnapshot;if(handler!=null)handler(entry.Source,completed,entry.Snapshot);}}}
/// <summary>
/// Both collections are cleared together so the eviction queue never names keys that are missing
/// from _last.
/// </summary>
internal void Clear(){_last.Clear();_order.Clear();}
}
}
