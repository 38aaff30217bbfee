/*
 * Keeps one world's combat history, recent encounters plus daily summaries, in a JSON file,
 * guarded by a lock file held for the object's lifetime. The constructor clamps retention limits,
 * creates the world directory and takes the lock. It then loads the main file, falls back to the
 * .bak copy, and moves unreadable files aside as .corrupt. Adding a finished encounter or applying
 * a kill revision builds a candidate copy, changes and validates it, then swaps it in, marks it
 * dirty, saves through Flush and notifies subscribers. Flush writes a temp file and replaces the
 * main file, keeping the previous one as .bak; Dispose flushes a last time and releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DiagnosticDamageProbe.History;

internal sealed class EncounterHistoryStore : IDisposable
{
    /// <summary>
    /// Replaced only by a candidate that has passed Validate, never left half-changed by a failed
    /// update.
    /// </summary>
    private HistoryState _state;
    private readonly Action<string>? _log;
    private readonly Action? _beforeReplace;
    /// <summary>
    /// Opened with FileShare.None, so a second store on the same world directory cannot open it
    /// while this one lives.
    /// </summary>
    private readonly FileStream _lock;
    private readonly int _maxEncounters;
    private readonly int _maxDays;
    private bool _disposed;
    internal string FilePath { get; }
    internal string WorldIdentity => _state.World;
    internal int Count => _state.Encounters.Count;
    /// <summary>
    /// Set whenever the in-memory state differs from disk; only a successful Flush clears it.
    /// </summary>
    internal bool Dirty { get; private set; }
    /// <summary>
    /// Incremented on each Notify, meaning once per stored encounter or applied revision.
    /// </summary>
    internal long Revision { get; private set; }
    /// <summary>
    /// A new encounter is raised as (record, null, details); a revision is raised as (null, before,
    /// after).
    /// </summary>
    internal event Action<HistoryEncounter?, Snapshot.CombatDetailsEncounter?, Snapshot.CombatDetailsEncounter>? Accepted;

    /// <summary>
    /// Calls each subscriber on its own and swallows its exceptions, so one failing handler neither
    /// stops the others nor fails the store.
    /// </summary>
    private void Notify(HistoryEncounter? record, Snapshot.CombatDetailsEncounter? before, Snapshot.CombatDetailsEncounter after)
    {
        Revision++;
        if (Accepted is null) return;
        foreach (var subscriber in Accepted.GetInvocationList())
        {
            try { ((Action<HistoryEncounter?, Snapshot.CombatDetailsEncounter?, Snapshot.CombatDetailsEncounter>)subscriber)(record, before, after); }
            catch { }
        }
    }

    /// <summary>
    /// Reads the signed id as unsigned and prints 16 lowercase hex digits: 255 gives
    /// "world-00000000000000ff" and -1 gives "world-ffffffffffffffff".
    /// </summary>
    internal static string WorldKey(long uid) => "world-" + unchecked((ulong)uid).ToString("x16", CultureInfo.InvariantCulture);

    internal EncounterHistoryStore(string root, string world, int maxEncounters = HistoryLimits.DefaultEncounters, int maxDays = HistoryLimits.DefaultDays, Action<string>? log = null, Action? beforeReplace = null)
    {
        _state = new HistoryState(world); _state.Validate();
        _log = log;
        _beforeReplace = beforeReplace;
        _maxEncounters = Math.Max(HistoryLimits.MinEncounters, Math.Min(HistoryLimits.MaxEncounters, maxEncounters));
        _maxDays = Math.Max(HistoryLimits.MinDays, Math.Min(HistoryLimits.MaxDays, maxDays));
        string directory = Path.GetFullPath(Path.Combine(root, world)); Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "state.json");
        // The lock is taken before Load; if Load throws, it is released and the exception is
        // rethrown.
        _lock = new FileStream(Path.Combine(directory, "state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try { Load(); }
        catch { _lock.Dispose(); throw; }
    }

    internal IReadOnlyList<HistoryEncounter> GetRecentEncounters(int count = 100)
    {
        // Encounters are appended at the end, so walking backwards returns newest first; count is
        // clamped to 0 through the number stored.
        count = Math.Max(0, Math.Min(count, _state.Encounters.Count)); var result = new List<HistoryEncounter>(count);
        for (int i = _state.Encounters.Count - 1; i >= 0 && result.Count < count; i--) result.Add(_state.Encounters[i]);
        return result.AsReadOnly();
    }

    internal IReadOnlyList<HistoryEncounter> GetEncountersForDay(string day)
    {
        var result = new List<HistoryEncounter>(); for (int i = _state.Encounters.Count - 1; i >= 0; i--) if (_state.Encounters[i].DayKey == day) result.Add(_state.Encounters[i]);
        return result.AsReadOnly();
    }

    internal HistoryEncounter? GetEncounter(string identity)
    {
        foreach (var encounter in _state.Encounters) if (encounter.Identity == identity) return encounter;
        return null;
    }

    internal IReadOnlyList<string> GetAvailableDays()
    {
        // Day keys come out in reverse of their stored order.
        var result = new List<string>(_state.Days.Count); for (int i = _state.Days.Count - 1; i >= 0; i--) result.Add(_state.Days[i].DayKey);
        return result.AsReadOnly();
    }

    internal DailySummary? GetDailySummary(string day)
    {
        foreach (var summary in _state.Days) if (summary.DayKey == day) return summary; return null;
    }

    internal HistoryAddResult AddCompletedEncounter(HistoryEncounter record)
    {
        if (_disposed) return HistoryAddResult.Rejected;
        try
        {
            HistoryValidation.Encounter(record);
            // Duplicates are detected by host epoch and encounter id, not by fingerprint.
            if (_state.Seen(record.Details.HostEpoch, record.Details.EncounterId))
            { Log("CombatHistoryEncounterDuplicateIgnored", record.Identity, record.DayKey); return HistoryAddResult.Duplicate; }
            // A day key that compares ordinally at or below PrunedThroughDay has a summary that
            // was already pruned, so the encounter is turned away.
            if (StringComparer.Ordinal.Compare(record.DayKey, _state.PrunedThroughDay) <= 0)
            { Log("CombatHistoryEncounterDuplicateIgnored", record.Identity, record.DayKey, "Reason=ClosedDay"); return HistoryAddResult.ClosedDay; }

            HistoryState candidate = _state.Copy();
            candidate.Encounters.Add(record);
            int index = candidate.Days.FindIndex(d => d.DayKey == record.DayKey);
            DailySummary merged = DailySummaryAggregator.Merge(index < 0 ? null : candidate.Days[index], record);
            if (index < 0) candidate.Days.Add(merged); else candidate.Days[index] = merged;
            // Stores this encounter's fingerprint under its identity and day;
            // ApplyTerminalRevision later looks this receipt up to check what was first stored.
            candidate.Record(record.DayKey, record.Details.HostEpoch, record.Details.EncounterId);
            candidate.Fingerprint(record.Identity, record.DayKey, HistoryJson.Fingerprint(record.Details, false));
            // Counts are taken before pruning so the log can report how many items were removed.
            int encounters = candidate.Encounters.Count, days = candidate.Days.Count;
            candidate.Prune(_maxEncounters, _maxDays);
            candidate.Validate();
            _state = candidate; Dirty = true;
            Log("CombatHistoryEncounterStored", record.Identity, record.DayKey);
            Log("CombatDailySummaryUpdated", record.Identity, record.DayKey);
            if (encounters > candidate.Encounters.Count) Log("CombatHistoryRetentionPruned", extra: "Removed=" + (encounters - candidate.Encounters.Count));
            if (days > candidate.Days.Count) Log("CombatDailySummaryPruned", extra: "Removed=" + (days - candidate.Days.Count));
            // The result is not checked: a failed write leaves Dirty set and the encounter stored
            // in memory, so a later Flush or Dispose tries again.
            Flush();
            Notify(record, null, record.Details);
            return HistoryAddResult.Stored;
        }
        catch (Exception ex) when (DataError(ex))
        {
            Log("CombatHistoryEncounterRejected", record?.Identity ?? "", record?.DayKey ?? "", "Reason=" + ex.GetType().Name + ":" + ex.Message);
            return HistoryAddResult.Rejected;
        }
    }

    internal HistoryAddResult ApplyTerminalRevision(Snapshot.CombatDetailsEncounter before, Snapshot.CombatDetailsEncounter after)
    {
        if (_disposed) return HistoryAddResult.Rejected;
        try
        {
            // Builds the receipt identity from the epoch in "N" format and the encounter id.
            string id = after.HostEpoch.ToString("N") + ":" + after.EncounterId.ToString(CultureInfo.InvariantCulture);
            RevisionReceipt? receipt = _state.Revisions.Find(item => item.Identity == id);
            if (receipt is null) return HistoryAddResult.Rejected;
            string fingerprint = HistoryJson.Fingerprint(after, false);
            // The same fingerprint as the receipt means this revision was already applied.
            if (fingerprint == receipt.Fingerprint) return HistoryAddResult.Duplicate;
            // before must match what was stored, and the two versions must agree under the
            // true-flag fingerprint; otherwise the revision is refused.
            if (HistoryJson.Fingerprint(before, false) != receipt.Fingerprint || HistoryJson.Fingerprint(before, true) != HistoryJson.Fingerprint(after, true))
                return HistoryAddResult.Rejected;
            // The codec snapshot built below needs a player id, which is taken from the first
            // player.
            if (after.Players.Count == 0) return HistoryAddResult.Rejected;
            Snapshot.CombatDetailsCodec.Validate(new Snapshot.CombatDetailsSnapshot(1, after.HostEpoch, 1, after.Players[0].PlayerId, null, after));
            HistoryState candidate = _state.Copy();
            int index = candidate.Days.FindIndex(day => day.DayKey == receipt.Day);
            // The day's summary has been pruned, so there is nothing left to revise.
            if (index < 0) return HistoryAddResult.ClosedDay;
            candidate.Days[index] = DailySummaryAggregator.ReviseKills(candidate.Days[index], before, after);
            int encounterIndex = candidate.Encounters.FindIndex(e => e.Identity == id);
            // The encounter itself may already be pruned while its day survives; then only the
            // summary changes.
            if (encounterIndex >= 0) candidate.Encounters[encounterIndex] = candidate.Encounters[encounterIndex].Revised(after);
            candidate.Fingerprint(id, receipt.Day, fingerprint);
            candidate.Validate();
            _state = candidate; Dirty = true;
            Log("CombatHistoryEncounterStored", id, receipt.Day, "Revision=TerminalDeath");
            Log("CombatDailySummaryUpdated", id, receipt.Day, "Revision=TerminalDeath");
            Flush();
            Notify(null, before, after);
            return HistoryAddResult.Revised;
        }
        catch (Exception ex) when (DataError(ex)) { Log("CombatHistoryEncounterRejected", extra: "Reason=TerminalRevision:" + ex.Message); return HistoryAddResult.Rejected; }
    }

    private void Load()
    {
        bool mainExists = File.Exists(FilePath);
        HistoryState? loaded = null;
        if (mainExists) loaded = TryLoad(FilePath);
        if (loaded is null && File.Exists(FilePath + ".bak"))
        {
            loaded = TryLoad(FilePath + ".bak");
            // Loading from the backup marks the state dirty so the next Flush rewrites the main
            // file.
            if (loaded is not null) { Dirty = true; Log("CombatHistoryLoaded", extra: "Source=Backup"); }
        }
        if (loaded is not null)
        {
            int encounters = loaded.Encounters.Count, days = loaded.Days.Count;
            // Loaded data is trimmed to the current limits, and any removal means the file on disk
            // is out of date.
            loaded.Prune(_maxEncounters, _maxDays); loaded.Validate();
            if (loaded.Encounters.Count != encounters || loaded.Days.Count != days) Dirty = true;
            // If neither file loaded, the empty state from the constructor stays in place and
            // Dirty stays false.
            _state = loaded;
        }
        Log("CombatHistoryLoaded", extra: "File=" + FilePath + " FileBytes=" + (File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0L).ToString());
    }

    private HistoryState? TryLoad(string path)
    {
        try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return HistoryJson.Decode(stream, _state.World); }
        catch (Exception ex) when (DataError(ex) || ex is IOException || ex is UnauthorizedAccessException)
        {
            Log("CombatHistoryLoadFailed", extra: "Reason=" + ex.GetType().Name + ":" + ex.Message);
            try
            {
                // The preserved name is based on the main path even when the backup failed; one
                // earlier copy survives as .corrupt.previous and anything older is deleted.
                string corrupt = FilePath + ".corrupt"; string previous = corrupt + ".previous";
                if (File.Exists(corrupt)) { if (File.Exists(previous)) File.Delete(previous); File.Move(corrupt, previous); }
                File.Move(path, corrupt); Log("CombatHistoryCorruptFilePreserved", extra: "File=" + corrupt);
            }
            catch (Exception preserveEx) when (preserveEx is IOException || preserveEx is UnauthorizedAccessException)
            {
                Log("CombatHistoryLoadFailed", extra: "Reason=Preserve:" + preserveEx.GetType().Name);
            }
            return null;
        }
    }

    internal bool Flush()
    {
        // After disposal nothing is written; the result only says whether unsaved changes remain.
        if (_disposed) return !Dirty;
        if (!Dirty) return true;
        try
        {
            byte[] bytes = HistoryJson.Encode(_state);
            string temp = FilePath + ".tmp";
            // Flush(true) forces the temp file's bytes to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            _beforeReplace?.Invoke();
            // The previous main file becomes .bak; true ignores metadata merge errors.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak", true);
            else File.Move(temp, FilePath);
            Dirty = false; Log("CombatHistorySaved", extra: "FileBytes=" + bytes.Length.ToString());
            return true;
        }
        catch (Exception ex) when (DataError(ex) || ex is IOException || ex is UnauthorizedAccessException) { Log("CombatHistorySaveFailed", extra: "Reason=" + ex.GetType().Name + ":" + ex.Message); return false; }
    }

    /// <summary>
    /// These exception types count as bad data to reject or log; any other exception propagates to
    /// the caller.
    /// </summary>
    private static bool DataError(Exception ex) => ex is InvalidDataException || ex is EndOfStreamException || ex is ArgumentException || ex is OverflowException || ex is Newtonsoft.Json.JsonException;

    private void Log(string marker, string identity = "", string day = "", string extra = "")
    {
        // Errors from the log callback are swallowed so logging cannot break a store operation.
        try { _log?.Invoke(marker + " WorldIdentity=" + _state.World + " EncounterIdentity=" + identity + " DayKey=" + day + " EncounterCount=" + Count.ToString() + " DailySummaryCount=" + _state.Days.Count.ToString() + " DayEncounterCount=" + (GetDailySummary(day)?.EncounterCount ?? 0L).ToString() + " SchemaVersion=" + HistoryLimits.SchemaVersion.ToString() + " " + extra); }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Even if Flush throws, the store is marked disposed and the lock is released.
        try { Flush(); }
        finally { _disposed = true; _lock.Dispose(); }
    }
}
