/*
 * Tracks whether the statistics screen is open and runs its asynchronous loads through injected
 * request delegates: a snapshot fetch that resets all data, paged history reads, and
 * single-encounter detail reads. Every request goes through Send, which records the current
 * generation so that replies arriving after Close or a newer Refresh are dropped. Send also stores
 * the connection, session, world and epoch from the first successful reply, and closes the screen
 * if a later reply differs. Changed fires after every visible state change.
 */
using System;
using System.Collections.Generic;
using DiagnosticDamageProbe.History;

namespace DiagnosticDamageProbe.UI;

internal sealed class StatisticsState
{
 private readonly Func<Action<StatisticsSnapshot,string>,long> _snapshotRequest;
 /// <summary>
 /// Called with query kind, row offset, page size, encounter identity and a completion callback;
 /// the returned id is what _cancel later receives.
 /// </summary>
 private readonly Func<HistoryQuery,int,int,string,Action<HistoryReadResult,string>,long> _request;
 private readonly Action<long> _cancel;private readonly Func<double> _now;private readonly HashSet<long> _pending=new();private readonly Action<string> _log;
 /// <summary>
 /// Close and Refresh bump _generation to invalidate in-flight replies. The two revision fields
 /// hold the highest revisions seen, with -1 meaning none yet.
 /// </summary>
 private int _generation;private long _newestHistory=-1,_newestSession=-1;
 private bool _snapshotPending,_pagePending,_detailPending,_manualQueued;private double _nextManualRefresh;
 private Guid _session,_epoch,_connection;private string _world;
 internal event Action Changed;
    internal bool Open{get;private set;}internal bool Stale{get;private set;} = true;internal StatisticsTab Tab{get;private set;}internal DetailsSection Section{get;private set;}internal long SummaryPlayer{get;private set;}internal long DetailPlayer{get;private set;}
    internal StatisticsSnapshot Snapshot{get;private set;}internal CombatSessionSummary Session=>Snapshot?.SessionSummary;internal HistoryEncounter Detail{get;private set;}internal string SelectedEncounter{get;private set;}
    private readonly List<HistoryListItem> _rows=new();internal IReadOnlyList<HistoryListItem> Rows=>_readRows;private readonly IReadOnlyList<HistoryListItem> _readRows;
    internal StatisticsLoad SessionLoad{get;private set;}internal StatisticsLoad PageLoad{get;private set;}internal StatisticsLoad DetailLoad{get;private set;}
    /// <summary>
    /// Paging stops once the loaded rows reach either the retained encounter total or the read
    /// offset limit.
    /// </summary>
    internal int Total=>Snapshot?.RetainedEncounterCount??0;internal bool CanLoadMore=>Open&&!_snapshotPending&&PageLoad==StatisticsLoad.Ready&&!_pagePending&&_rows.Count<Total&&_rows.Count<HistoryReadLimits.MaxOffset;

 internal StatisticsState(Func<Action<StatisticsSnapshot,string>,long> snapshotRequest,Func<HistoryQuery,int,int,string,Action<HistoryReadResult,string>,long> request,Action<long> cancel,Func<double> now,Action<string> log=null)
 {_snapshotRequest=snapshotRequest;_request=request;_cancel=cancel;_now=now;_log=log;_readRows=_rows.AsReadOnly();}
 internal void Toggle(bool ready,bool blocked){if(Open)Close();else if(ready&&!blocked)Show();}
 /// <summary>
 /// Clearing the identity fields to Guid.Empty lets the next successful reply become the reference
 /// identity; Refresh(false) bypasses the manual throttle.
 /// </summary>
 internal void Show(){if(Open)return;Open=true;Tab=StatisticsTab.Summary;Section=DetailsSection.Damage;SummaryPlayer=DetailPlayer=0;SelectedEncounter=null;_session=_epoch=_connection=Guid.Empty;_world=null;_newestHistory=_newestSession=-1;Log("StatisticsUiOpened");Refresh(false);}
 internal void Close(){if(!Open)return;Open=false;_generation++;Cancel();ClearData();Stale=true;Log("StatisticsUiClosed");Changed?.Invoke();}
    internal bool Escape(){if(!Open)return false;Close();return true;}
 private void Cancel(){foreach(var id in _pending)_cancel?.Invoke(id);_pending.Clear();_snapshotPending=_pagePending=_detailPending=_manualQueued=false;}
 private void ClearData(){Snapshot=null;Detail=null;SelectedEncounter=null;_rows.Clear();}
    internal void SelectTab(StatisticsTab tab){Tab=tab;Section=DetailsSection.Damage;Changed?.Invoke();}internal void SelectSection(DetailsSection section){Section=section;Changed?.Invoke();}internal void SelectPlayer(long id){if(Tab==StatisticsTab.Summary)SummaryPlayer=id;else DetailPlayer=id;Changed?.Invoke();}
    internal void PreserveSelection(long id){if(Tab==StatisticsTab.Summary)SummaryPlayer=id;else DetailPlayer=id;}
 /// <summary>
 /// Each accepted call pushes the manual window 1.25 seconds past _now(). While a snapshot is in
 /// flight, a manual request is remembered and replayed after the snapshot finishes, and an
 /// automatic one is dropped.
 /// </summary>
 internal void Refresh(bool manual=true){if(!Open)return;if(manual&&_now()<_nextManualRefresh)return;_nextManualRefresh=_now()+1.25;if(_snapshotPending){if(manual)_manualQueued=true;Log("CombatStatisticsRefreshCoalesced history="+_newestHistory+" session="+_newestSession);return;}
 // The old snapshot and the open detail are captured before clearing so the detail can be restored
 // if the new snapshot still covers it.
 var previous=Snapshot;var detail=Detail;var selected=SelectedEncounter;_generation++;Cancel();Snapshot=null;_rows.Clear();Detail=null;SelectedEncounter=null;PageLoad=SessionLoad=StatisticsLoad.Loading;DetailLoad=StatisticsLoad.Ready;_snapshotPending=true;Stale=true;Log("StatisticsUiRefreshRequested");Changed?.Invoke();
 // delta is the number of new encounters (0 with no previous snapshot). If either revision
 // advanced by more than delta, something besides appended encounters changed, so the old detail
 // is not restored. For example, a previous count of 5 at history revision 10 and a new count of 6
 // at revision 11 keeps it, but revision 12 drops it. Stale stays true when the reply is older
 // than an announced revision, which triggers a follow-up automatic refresh.
 Send((done)=>_snapshotRequest((a,f)=>done?.Invoke(a?.Data,f)),(result,ok)=>{_snapshotPending=false;if(ok){Snapshot=new StatisticsSnapshot(result);_rows.AddRange(result.Items);PageLoad=SessionLoad=StatisticsLoad.Ready;var delta=result.Session.EncounterCount-(previous?.SessionSummary.EncounterCount??result.Session.EncounterCount);bool lost=previous!=null&&(result.HistoryRevision-previous.HistoryRevision>delta||result.SessionRevision-previous.SessionRevision>delta);if(detail!=null&&!lost&&_rows.Exists(r=>r.Identity==selected)){Detail=detail;SelectedEncounter=selected;}Stale=result.HistoryRevision<_newestHistory||result.SessionRevision<_newestSession;_newestHistory=Math.Max(_newestHistory,result.HistoryRevision);_newestSession=Math.Max(_newestSession,result.SessionRevision);Log("StatisticsUiSessionApplied");Log("StatisticsUiHistoryPageApplied");}else{ClearData();DetailLoad=PageLoad=SessionLoad=StatisticsLoad.Failed;Log("StatisticsUiRequestFailed");}bool refresh=(ok&&Stale)||_manualQueued;_manualQueued=false;Changed?.Invoke();if(refresh)Refresh(false);});
 }
 /// <summary>
 /// Ignores notices for another connection, world, epoch or session, older notices, and notices
 /// equal to the newest revisions already recorded.
 /// </summary>
 internal void RevisionChanged(StatisticsRevision revision){if(revision==null||revision.Connection!=_connection||revision.World!=_world||revision.Epoch!=_epoch||revision.Session!=_session||revision.History<_newestHistory||revision.Summary<_newestSession||(revision.History==_newestHistory&&revision.Summary==_newestSession))return;_newestHistory=revision.History;_newestSession=revision.Summary;Stale=true;Log("CombatStatisticsMarkedStale history="+revision.History+" session="+revision.Summary);if(Open)Refresh(false);}
    private void Send(Func<Action<HistoryReadResult,string>,long> request,Action<HistoryReadResult,bool> apply)
    {
        // Done acts at most once. It drops the request from _pending by the id in the reply, or by
        // the id the request returned. Replies after Close or from an older generation change
        // nothing.
        bool completed=false;long id=0;var generation=_generation;void Done(HistoryReadResult result,string failure){if(completed)return;completed=true;_pending.Remove(result?.Request.RequestId??id);if(!Open||generation!=_generation)return;var ok=failure==null&&result?.Status==HistoryReadStatus.Ok;if(ok){if(_session!=Guid.Empty&&(_connection!=result.Request.ConnectionId||_session!=result.SessionId||_world!=result.WorldIdentity||_epoch!=result.HostEpoch)){Close();return;}_connection=result.Request.ConnectionId;_session=result.SessionId;_world=result.WorldIdentity;_epoch=result.HostEpoch;}apply(result,ok);Changed?.Invoke();}
        // The id is tracked only if the callback has not already run synchronously. A throwing
        // request is reported as the failure "Unavailable".
        try{id=request(Done);if(!completed&&Open)_pending.Add(id);}catch{Done(null,"Unavailable");}
    }
 /// <summary>
 /// The page offset is the loaded row count. If the history revision moved since the snapshot, the
 /// rows are thrown away and a full refresh starts. Otherwise new rows are de-duplicated by
 /// Identity and capped at the offset limit.
 /// </summary>
 internal void More(){if(!CanLoadMore)return;_pagePending=true;int offset=_rows.Count;Send(done=>_request(HistoryQuery.Page,offset,HistoryReadLimits.DefaultPage,"",done),(result,ok)=>{_pagePending=false;if(ok&&result.HistoryRevision!=Snapshot.HistoryRevision){_rows.Clear();Refresh(false);return;}if(ok){var seen=new HashSet<string>();foreach(var row in _rows)seen.Add(row.Identity);foreach(var row in result.Items)if(_rows.Count<HistoryReadLimits.MaxOffset&&seen.Add(row.Identity))_rows.Add(row);Log("StatisticsUiHistoryPageApplied");}else{ClearData();DetailLoad=PageLoad=StatisticsLoad.Failed;SessionLoad=StatisticsLoad.Failed;Stale=true;Log("StatisticsUiRequestFailed");}});}
    /// <summary>
    /// Only one detail read runs at a time, and only for an identity present in the loaded rows. A
    /// NotFound reply maps to its own load state, so the UI can tell a missing encounter from an
    /// error.
    /// </summary>
    internal void SelectEncounter(string identity){if(!Open||_snapshotPending||_detailPending||!_rows.Exists(r=>r.Identity==identity))return;SelectedEncounter=identity;Detail=null;DetailLoad=StatisticsLoad.Loading;_detailPending=true;Section=DetailsSection.Damage;Changed?.Invoke();Send(done=>_request(HistoryQuery.Detail,0,HistoryReadLimits.DefaultPage,identity,done),(a,ok)=>{_detailPending=false;Detail=ok?a.Detail:null;DetailLoad=ok?StatisticsLoad.Ready:(a?.Status==HistoryReadStatus.NotFound?StatisticsLoad.NotFound:StatisticsLoad.Failed);Log(ok?"StatisticsUiDetailApplied":"StatisticsUiRequestFailed");});}
    /// <summary>
    /// Exceptions from the logger are swallowed so logging cannot interrupt a state update.
    /// </summary>
    private void Log(string marker){try{_log?.Invoke(marker);}catch{}}
}
