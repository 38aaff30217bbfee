/*
 * Turns StatisticsState into display strings. StatisticsStrings supplies Russian text when the
 * language is exactly "Russian" and English otherwise, plus day labels and pluralized counts. The
 * row classes format their raw numbers once, in their constructors. StatisticsPresenter.Build
 * chooses session or encounter data by tab, groups history rows by day, and fills either metric
 * rows or enemy rows for one selected player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DiagnosticDamageProbe.History;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.UI;

internal static class StatisticsStrings
{
    /// <summary>
    /// Index 0 of each entry is English and index 1 is Russian.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,string[]> Words = new Dictionary<string,string[]>{
    ["title"]=new string[]{"Combat Statistics","Боевая статистика"}, ["summary"]=new string[]{"Summary","Сводка"}, ["history"]=new string[]{"Combat History","История боёв"}, ["current"]=new string[]{"Current Session","Текущая сессия"}, ["encounters"]=new string[]{"Encounters","Бои"}, ["time"]=new string[]{"Combat Time","Время в бою"}, ["killed"]=new string[]{"Enemies Killed","Убито врагов"}, ["session_encounters"]=new string[]{"Encounters","Боёв"}, ["deaths"]=new string[]{"Deaths","Смерти"}, ["DPS"]=new string[]{"DPS","DPS"}, ["absorbed"]=new string[]{"Barrier Absorbed","Поглощено барьером"}, ["enemy_killed"]=new string[]{"Killed","Убито"}, ["loading"]=new string[]{"Loading…","Загрузка…"}, ["empty_session"]=new string[]{"","" }, ["empty_history"]=new string[]{"Combat history is empty.","История боёв пока пуста."}, ["not_found"]=new string[]{"This encounter is no longer available.","Данные этого боя больше недоступны."}, ["error"]=new string[]{"Unable to load combat statistics.","Не удалось получить статистику."}, ["retry"]=new string[]{"Retry","Повторить"}, ["refresh"]=new string[]{"Refresh","Обновить"}, ["more"]=new string[]{"Load more","Загрузить ещё"}, ["today"]=new string[]{"Today","Сегодня"}, ["yesterday"]=new string[]{"Yesterday","Вчера"}, ["select"]=new string[]{"","" }, ["close"]=new string[]{"Close","Закрыть"}};
    /// <summary>
    /// Keys missing from Words fall back to the DetailsStrings token lookup.
    /// </summary>
    internal static string T(string key,string language) => Words.TryGetValue(key, out var v) ? v[language=="Russian"?1:0] : DetailsStrings.Resolve(DetailsStrings.Token(key),language);
    /// <summary>
    /// The day passes through HistoryValidation.Day and is then parsed strictly as yyyy-MM-dd. The
    /// same day as today gives "Today", the day before gives "Yesterday", and any other day is
    /// formatted in the ru-RU or en-US culture.
    /// </summary>
    internal static string Date(string day,DateTime today,string language) { HistoryValidation.Day(day); var date=DateTime.ParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture); return date.Date==today.Date?T("today",language):date.Date==today.Date.AddDays(-1)?T("yesterday",language):date.ToString(language=="Russian"?"dd.MM.yyyy":"MMM d, yyyy",CultureInfo.GetCultureInfo(language=="Russian"?"ru-RU":"en-US"));}
    /// <summary>
    /// English uses the singular only for 1, so 0 reads "0 kills". Russian picks its form from the
    /// last two digits: 1 and 21 take form 0; 2, 3, 4 and 22 take form 1; and 11 to 14, 5 to 20,
    /// and 0 take form 2. For example, 12 has n%10=2 but n%100=12, so it takes form 2.
    /// </summary>
    internal static string Plural(long n,bool players,string language) => language!="Russian"?n+" "+(players?n==1?"player":"players":n==1?"kill":"kills"):n+" "+( new[]{players?"игрок":"убийство",players?"игрока":"убийства",players?"игроков":"убийств"}[(n%10==1&&n%100!=11)?0:(n%10>=2&&n%10<=4&&!(n%100>=12&&n%100<=14))?1:2]);
}

internal sealed class StatisticsScoreRow { internal long Id{get;} internal string Name{get;} internal string Damage{get;} internal string Dps{get;} internal string Kills{get;} internal string Deaths{get;} internal string Encounters{get;}
 /// <summary>
 /// A blank name becomes a dash before formatting with limit 32. A null dps leaves Dps null, which
 /// is what the session summary passes.
 /// </summary>
 internal StatisticsScoreRow(long id,string name,double damage,double? dps,long kills,long deaths,long participation){Id=id;Name=DetailsFormat.Name(string.IsNullOrWhiteSpace(name)?"—":name,32);Damage=DetailsFormat.Amount(damage);Dps=dps.HasValue?DetailsFormat.Dps(dps.Value):null;Kills=DetailsFormat.Count(kills);Deaths=DetailsFormat.Count(deaths);Encounters=DetailsFormat.Count(participation);}}

internal sealed class StatisticsEnemyRow { internal string Name{get;} internal string Killed{get;} internal IReadOnlyList<string> PrefabIds{get;}
 internal StatisticsEnemyRow(DetailsEnemyRow row){Name=row.Name;Killed=row.PersonalKills;PrefabIds=row.PrefabIds;}}

internal sealed class StatisticsHistoryRow { internal string Identity{get;} internal string DayKey{get;} internal string DateLabel{get;} internal string Caption{get;} internal string Time{get;} internal string Duration{get;} internal string PlayerCount{get;} internal string Kills{get;}
 /// <summary>
 /// group is true only for a row that starts a new day. Caption joins the same time, duration and
 /// counts shown in the separate fields, separated by three spaces.
 /// </summary>
 internal StatisticsHistoryRow(HistoryListItem row,bool group,string language,DateTime today){Identity=row.Identity;DayKey=row.DayKey;DateLabel=group?StatisticsStrings.Date(row.DayKey,today,language):"";Time=row.FinishedUtc.ToLocalTime().ToString("HH:mm",CultureInfo.InvariantCulture);Duration=DetailsFormat.Duration(row.Duration);PlayerCount=StatisticsStrings.Plural(row.PlayerCount,true,language);Kills=StatisticsStrings.Plural(row.TotalEnemiesKilled,false,language);Caption=row.FinishedUtc.ToLocalTime().ToString("HH:mm",CultureInfo.InvariantCulture)+"   "+DetailsFormat.Duration(row.Duration)+"   "+StatisticsStrings.Plural(row.PlayerCount,true,language)+"   "+StatisticsStrings.Plural(row.TotalEnemiesKilled,false,language);}}

internal sealed class StatisticsViewModel { internal string Header{get;} internal string Status{get;} internal long Selected{get;} internal IReadOnlyList<StatisticsScoreRow> Players{get;} internal IReadOnlyList<DetailsMetricRow> Metrics{get;} internal IReadOnlyList<StatisticsEnemyRow> Enemies{get;} internal IReadOnlyList<StatisticsHistoryRow> History{get;}
 /// <summary>
 /// The lists are exposed through read-only wrappers, and Build creates fresh lists for each call.
 /// </summary>
 internal StatisticsViewModel(string header,string status,long selected,List<StatisticsScoreRow> players,List<DetailsMetricRow> metrics,List<StatisticsEnemyRow> enemies,List<StatisticsHistoryRow> history){Header=header;Status=status;Selected=selected;Players=players.AsReadOnly();Metrics=metrics.AsReadOnly();Enemies=enemies.AsReadOnly();History=history.AsReadOnly();}}

internal static class StatisticsPresenter
{
    /// <summary>
    /// enemyName is handed to EnemyPresentation for enemy labels, and today anchors the Today and
    /// Yesterday labels.
    /// </summary>
    internal static StatisticsViewModel Build(StatisticsState state,string language,Func<string,string> enemyName,DateTime today)
    {
        string T(string key)=>StatisticsStrings.T(key,language);
        var scores=new List<StatisticsScoreRow>();var metrics=new List<DetailsMetricRow>();var enemies=new List<StatisticsEnemyRow>();var history=new List<StatisticsHistoryRow>();
        // Because previous starts as null, the first row always gets a date label. After that, a
        // label appears whenever DayKey differs from the row before, so the grouping follows the
        // order of state.Rows.
        string previous=null;foreach(var row in state.Rows){history.Add(new StatisticsHistoryRow(row,previous!=row.DayKey,language,today));previous=row.DayKey;}
        // The status reflects the load state of the active tab only; Ready yields an empty status.
        bool summary=state.Tab==StatisticsTab.Summary;var load=summary?state.SessionLoad:state.DetailLoad;string status=load==StatisticsLoad.NotFound?T("not_found"):load==StatisticsLoad.Failed?T("error"):load==StatisticsLoad.Loading?T("loading"):"";string header="";
        long selected=summary?state.SummaryPlayer:state.DetailPlayer;double damage=0,largest=0;double? dps=null;IReadOnlyList<double> types=null;DetailsDefense defense=null;IReadOnlyList<DetailsKill> kills=null;IReadOnlyList<DetailsEnemy> details=null;
        if(summary&&load==StatisticsLoad.Ready&&state.Session is CombatSessionSummary session)
        {
            header=T("current")+" — "+T("session_encounters")+": "+DetailsFormat.Count(session.EncounterCount)+"    "+T("time")+": "+DetailsFormat.Duration(session.TotalCombatDuration)+"    "+T("killed")+": "+DetailsFormat.Count(session.TotalEnemiesKilled);
            // Rows are sorted by damage in descending order, with ties broken by player id.
            // Summary rows carry no DPS.
            var players=session.Players.OrderByDescending(p=>p.TotalDamage).ThenBy(p=>p.PlayerId).ToArray();foreach(var p in players)scores.Add(new StatisticsScoreRow(p.PlayerId,p.LastKnownPlayerName,p.TotalDamage,null,p.TotalKills,p.Deaths,p.EncounterParticipationCount));
            // If the remembered player is absent, the top-damage player is used instead, and the
            // returned Selected reflects that fallback.
            if(players.Length>0){var selectedPlayer=players.FirstOrDefault(p=>p.PlayerId==selected)??players[0];selected=selectedPlayer.PlayerId;damage=selectedPlayer.TotalDamage;largest=selectedPlayer.LargestHit;types=selectedPlayer.DamageByType;defense=selectedPlayer.Defense;kills=selectedPlayer.KillsByEnemyType;details=session.Enemies;}
        }
        else if(!summary&&load==StatisticsLoad.Ready&&state.Detail is HistoryEncounter encounter)
        {
            header=encounter.FinishedUtc.ToLocalTime().ToString("g",CultureInfo.GetCultureInfo(language=="Russian"?"ru-RU":"en-US"))+"    "+DetailsFormat.Duration(encounter.Details.Duration);
            // Encounter rows pass 0 for participation.
            var players=encounter.Details.Players.OrderByDescending(p=>p.TotalDamage).ThenBy(p=>p.PlayerId).ToArray();foreach(var p in players)scores.Add(new StatisticsScoreRow(p.PlayerId,p.PlayerName,p.TotalDamage,p.Dps,p.TotalKills,p.Deaths,0));
            if(players.Length>0){var selectedPlayer=players.FirstOrDefault(p=>p.PlayerId==selected)??players[0];selected=selectedPlayer.PlayerId;damage=selectedPlayer.TotalDamage;dps=selectedPlayer.Dps;largest=selectedPlayer.LargestHit;types=selectedPlayer.DamageByType;defense=selectedPlayer.Defense;kills=selectedPlayer.KillsByEnemyType;details=encounter.Details.Enemies;}
        }
        else if(!summary&&load==StatisticsLoad.Ready&&state.PageLoad==StatisticsLoad.Ready&&state.Rows.Count==0)status=T("empty_history");
        // Metrics or enemy rows are built only after a player was chosen, which is the case when
        // types is set. The Enemies section shows enemy rows instead of metrics.
        if(types!=null)if(state.Section!=DetailsSection.Enemies)metrics=DetailsMetricSections.Build(state.Section,damage,dps,largest,types,defense,T);else foreach(var row in EnemyPresentation.Build(details,kills,enemyName,false))enemies.Add(new StatisticsEnemyRow(row));
        return new StatisticsViewModel(header,status,selected,scores,metrics,enemies,history);
    }
}
