/*
 * Tracks one combat session's merged encounter totals and per-player largest hits under a fixed
 * host epoch, and hands out read-only snapshots. Accept adds a new encounter or applies a kill
 * correction to a recent one. A validation, argument or overflow failure makes the session
 * unavailable for good. End clears everything and is also final.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using DiagnosticDamageProbe.Snapshot;
namespace DiagnosticDamageProbe.History;
/// <summary>
/// Exposes one player's merged totals and adds the largest hit taken from the session's own map.
/// </summary>
internal sealed class CombatSessionPlayer{private readonly DailyPlayer _totals;internal long PlayerId=>_totals.PlayerId;internal string LastKnownPlayerName=>_totals.LastKnownPlayerName;internal long EncounterParticipationCount=>_totals.EncountersParticipated;internal long EncountersParticipated=>EncounterParticipationCount;internal double TotalDamage=>_totals.TotalDamage;internal long Deaths=>_totals.Deaths;internal long TotalKills=>_totals.TotalKills;internal IReadOnlyList<double> DamageByType=>_totals.DamageByType;internal DetailsDefense Defense=>_totals.Defense;internal IReadOnlyList<DetailsKill> KillsByEnemyType=>_totals.KillsByEnemyType;internal double LargestHit{get;}internal CombatSessionPlayer(DailyPlayer totals,double largest){_totals=totals;LargestHit=largest;}}
internal sealed class CombatSessionSummary{internal Guid SessionId{get;}internal DateTimeOffset StartedUtc{get;}internal DailySummary Totals{get;}
    internal long EncounterCount => Totals?.EncounterCount??0;
    internal double TotalCombatDuration => Totals?.TotalCombatDuration??0;
    internal IReadOnlyList<CombatSessionPlayer> Players{get;}
    internal IReadOnlyDictionary<long,double> LargestHits{get;}
    internal IReadOnlyList<DetailsEnemy> Enemies => Totals?.Enemies ?? Array.Empty<DetailsEnemy>();
    internal IReadOnlyList<DetailsKill> GroupKillsByEnemyType{get;}
    /// <summary>
    /// The sum is checked, so an overflowing total throws OverflowException instead of wrapping.
    /// With no totals the sum is 0.
    /// </summary>
    internal long TotalEnemiesKilled{get{long n=0;foreach(DetailsEnemy r in Enemies)n=checked(n+r.KilledCount);return n;}}
    /// <summary>
    /// Copies the largest-hit map so later session changes leave this snapshot alone. Every player
    /// in totals needs an entry in that map, because the indexer lookup has no fallback.
    /// </summary>
    internal CombatSessionSummary(Guid id,DateTimeOffset start,DailySummary? totals,IDictionary<long,double> largest){SessionId=id;StartedUtc=start;Totals=totals;LargestHits=new ReadOnlyDictionary<long,double>(new Dictionary<long,double>(largest));var list=new List<CombatSessionPlayer>();if(totals is not null)foreach(DailyPlayer p in totals.Players)list.Add(new CombatSessionPlayer(p,LargestHits[p.PlayerId]));Players=list.AsReadOnly();var kills=new List<DetailsKill>();foreach(DetailsEnemy e in Enemies)kills.Add(new DetailsKill(e.PrefabId,e.KilledCount));GroupKillsByEnemyType=kills.AsReadOnly();}}
internal sealed class CombatSessionAccumulator
{
    /// <summary>
    /// MaxReceipts caps the distinct encounter IDs per session. MaxCorrections caps how many recent
    /// encounters keep a fingerprint and can still be corrected.
    /// </summary>
    internal const int MaxReceipts=65536;internal const int MaxCorrections=512;private readonly Action<string>? _log;private DailySummary? _totals;
    internal Guid SessionId{get;} = Guid.NewGuid();
    internal DateTimeOffset StartedUtc{get;}
    internal long Revision{get;private set;}
    internal bool Available{get;private set;} = true;
    internal bool Ended{get;private set;}
    /// <summary>
    /// _seen keeps every ID, so an encounter whose fingerprint was dropped from _order is still
    /// treated as a duplicate.
    /// </summary>
    private readonly Guid _epoch;private readonly HashSet<long> _seen = new();private readonly Dictionary<long,string> _corrections=new();private readonly Queue<long> _order=new();private Dictionary<long,double> _largest=new();
    internal CombatSessionAccumulator(Guid epoch,DateTimeOffset start,Action<string>? log=null){
        _epoch=epoch;StartedUtc=start;HistoryValidation.Utc(start);_log=log;
        Log("CombatSessionStarted");
    }
    internal CombatSessionSummary Read(){if(!Available||Ended)throw new InvalidDataException("SessionUnavailable");return new CombatSessionSummary(SessionId,StartedUtc,_totals,_largest);}
    internal void Accept(HistoryEncounter? record,CombatDetailsEncounter? before,CombatDetailsEncounter after){
        // Input from another host epoch is dropped silently, as is anything after End or after the
        // session became unavailable.
        if(Ended||!Available||after.HostEpoch!=_epoch)return;
        // Only the three exception types caught below mark the session unavailable. Any other
        // exception reaches the caller.
        try{
            if(before is null){
                if(_seen.Contains(after.EncounterId))return;
                if(_seen.Count>=MaxReceipts)throw new InvalidDataException("SessionReceiptCapacity");
                HistoryValidation.Encounter(record);
                // New values go into locals and are assigned together below, so a throw here
                // leaves the previous totals intact.
                DailySummary next=DailySummaryAggregator.Merge(_totals,record!);
                Dictionary<long,double> largest=new Dictionary<long,double>(_largest);
                // An unseen player starts from 0, so the stored value is never below 0. For
                // example, a stored 40 and a new hit of 55 give 55.
                foreach(DetailsPlayer p in after.Players){double current; largest.TryGetValue(p.PlayerId,out current);largest[p.PlayerId]=Math.Max(current,p.LargestHit);}
                string fingerprint=HistoryJson.Fingerprint(after,false);
                _totals=next;_largest=largest;_seen.Add(after.EncounterId);_corrections.Add(after.EncounterId,fingerprint);_order.Enqueue(after.EncounterId);
                // After the 513th encounter, the first one loses its fingerprint, and correcting
                // it throws SessionCorrectionCapacity.
                if(_order.Count>MaxCorrections)_corrections.Remove(_order.Dequeue());
                Revision++;Log("CombatSessionEncounterAdded");
            }else{
                if(!_seen.Contains(after.EncounterId))return;
                if(!_corrections.TryGetValue(after.EncounterId,out string? previousFingerprint))throw new InvalidDataException("SessionCorrectionCapacity");
                string currentFingerprint=HistoryJson.Fingerprint(after,false);
                // A repeated correction changes nothing.
                if(previousFingerprint==currentFingerprint)return;
                // The stored fingerprint must match the supplied before state, and both encounters
                // must agree on the fingerprint computed with true.
                if(previousFingerprint!=HistoryJson.Fingerprint(before,false)||HistoryJson.Fingerprint(before,true)!=HistoryJson.Fingerprint(after,true))throw new InvalidDataException("SessionCorrectionMismatch");
                _totals=DailySummaryAggregator.ReviseKills(_totals,before,after);_corrections[after.EncounterId]=currentFingerprint;Revision++;Log("CombatSessionEncounterCorrected");
            }
        }catch(Exception error) when (error is InvalidDataException or ArgumentException or OverflowException){Available=false;Log("CombatSessionUnavailable reason="+error.GetType().Name);}
    }
    internal void End(){if(Ended)return;Ended=true;Log("CombatSessionEnded");_totals=null;_largest.Clear();_seen.Clear();_corrections.Clear();_order.Clear();}
    /// <summary>
    /// Failures from the log callback are swallowed so that logging cannot break session tracking.
    /// </summary>
    private void Log(string marker){try{Action<string>? log=_log;if(log is null)return;log(marker+" session="+SessionId.ToString("N")+" revision="+Revision.ToString()+" count="+(_totals?.EncounterCount??0).ToString());}catch{}}
}
