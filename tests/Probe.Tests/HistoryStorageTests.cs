/*
 * Exercises EncounterHistoryStore, a store of finished encounters and daily summaries kept on disk
 * for each world. HistoryData builds one-player encounters, and each test opens stores under its
 * own temp root, which Dispose deletes. The tests check that data and duplicate receipts survive a
 * reopen, that a damaged file or another world's file is set aside as .corrupt, that a world is
 * locked to one open store, that retention limits are clamped and that terminal revisions may only
 * change kills.
 */
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.History;
using DiagnosticDamageProbe.Snapshot;

namespace Probe.Tests;

/// <summary>Finished encounters as the host's encounter engine would hand them to the store.</summary>
internal static class HistoryData
{
    /// <summary>
    /// The fixed finish time in UTC that all other encounters are offset from. Its zero offset also
    /// fixes the day key produced in Encounter.
    /// </summary>
    internal static readonly DateTimeOffset Day1 = new(2026, 3, 7, 18, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Player 7 carries damage − 20 in type 0 and 20 in type 3. It kills 2 of the first enemy kind
    /// and the given number of trolls. The start time is finish − seconds, the third time is finish
    /// + 1 s, and the day key is the finish date as yyyy-MM-dd.
    /// </summary>
    internal static HistoryEncounter Encounter(Guid epoch, long id, DateTimeOffset finished, double seconds = 30, string name = "Ragnar", long trolls = 1, double damage = 120)
    {
        var types = new double[9]; types[0] = damage - 20; types[3] = 20;
        var player = new DetailsPlayer(7, name, damage, damage / seconds, 40, 1, types, damage, new DetailsDefense(30, 10, 2, 1, 1, 5, 0),
            new[] { new DetailsKill("Greydwarf", 2), new DetailsKill("Troll", trolls) });
        var details = new CombatDetailsEncounter(epoch, id, EncounterState.Finished, seconds, false, new[] { player },
            new[] { new DetailsEnemy("Greydwarf", 3, 2), new DetailsEnemy("Troll", 2, trolls) });
        return new HistoryEncounter(details, finished.AddSeconds(-seconds), finished, finished.AddSeconds(1), finished.ToString("yyyy-MM-dd"));
    }
}

public sealed class HistoryStorageTests : IDisposable
{
    /// <summary>
    /// A fresh root for each test instance keeps the tests from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "probe-history-" + Guid.NewGuid().ToString("N"));
    private readonly string _world = EncounterHistoryStore.WorldKey(42);
    private readonly Guid _epoch = Guid.NewGuid();

    /// <summary>
    /// IOException is swallowed so that a file still held by a store does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    private EncounterHistoryStore Open(int encounters = 100, int days = 30) => new(_root, _world, encounters, days);

    [Fact]
    public void EncountersAndDailySummariesSurviveARestart()
    {
        // The store must be disposed before it is reopened, because a second store cannot open the
        // same world while the first is open.
        using (var store = Open())
        {
            Assert.Equal(HistoryAddResult.Stored, store.AddCompletedEncounter(HistoryData.Encounter(_epoch, 1, HistoryData.Day1)));
            Assert.Equal(HistoryAddResult.Stored, store.AddCompletedEncounter(HistoryData.Encounter(_epoch, 2, HistoryData.Day1.AddHours(1), 45, "Astrid")));
            Assert.Equal(HistoryAddResult.Stored, store.AddCompletedEncounter(HistoryData.Encounter(_epoch, 3, HistoryData.Day1.AddDays(1))));
            Assert.True(store.Flush());
        }
        using var reopened = Open();
        Assert.Equal(3, reopened.Count);
        // Available days are listed newest first.
        Assert.Equal(new[] { "2026-03-08", "2026-03-07" }, reopened.GetAvailableDays());
        // An identity is the epoch as 32 hex digits, a colon, then the encounter id.
        HistoryEncounter second = reopened.GetEncounter(_epoch.ToString("N") + ":2");
        Assert.Equal("Astrid", second.Details.Players[0].PlayerName);
        Assert.Equal(45, second.Details.Duration);
        Assert.Equal(HistoryData.Day1.AddHours(1), second.FinishedUtc);
        DailySummary day = reopened.GetDailySummary("2026-03-07");
        Assert.Equal(2, day.EncounterCount);
        // 30 s + 45 s = 75 s of combat on that day.
        Assert.Equal(75, day.TotalCombatDuration);
        // The later encounter's name wins; kills and damage add up over the day.
        Assert.Equal("Astrid", day.Players[0].LastKnownPlayerName);
        // Both encounters use player id 7, so they merge into one row: 120 + 120 = 240 damage and
        // (2 + 1) × 2 = 6 kills.
        Assert.Equal(240, day.Players[0].TotalDamage);
        Assert.Equal(6, day.Players[0].TotalKills);
        // The receipts are kept too, so a replayed encounter stays a duplicate after the restart.
        Assert.Equal(HistoryAddResult.Duplicate, reopened.AddCompletedEncounter(HistoryData.Encounter(_epoch, 1, HistoryData.Day1)));
    }

    [Fact]
    public void ADamagedStateFileIsSetAsideAndTheStoreStartsEmpty()
    {
        // The store is disposed without Flush, yet state.json exists afterwards. The test cuts the
        // file to half its length and deletes the .bak file so that there is no backup to recover
        // from.
        using (var store = Open()) store.AddCompletedEncounter(HistoryData.Encounter(_epoch, 1, HistoryData.Day1));
        string file = Path.Combine(_root, _world, "state.json");
        byte[] saved = File.ReadAllBytes(file);
        File.WriteAllBytes(file, saved[..(saved.Length / 2)]);
        File.Delete(file + ".bak");
        using var reopened = Open();
        Assert.Equal(0, reopened.Count);
        Assert.Empty(reopened.GetAvailableDays());
        // The damaged bytes are moved unchanged to state.json.corrupt, and no state.json is left
        // behind.
        Assert.Equal(saved[..(saved.Length / 2)], File.ReadAllBytes(file + ".corrupt"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void AStateFileOfAnotherWorldIsNotLoaded()
    {
        using (var store = Open()) store.AddCompletedEncounter(HistoryData.Encounter(_epoch, 1, HistoryData.Day1));
        string other = EncounterHistoryStore.WorldKey(43);
        Directory.CreateDirectory(Path.Combine(_root, other));
        // The file is copied as is into world 43's folder. The store refuses it because it belongs
        // to another world and sets it aside as .corrupt.
        File.Copy(Path.Combine(_root, _world, "state.json"), Path.Combine(_root, other, "state.json"));
        using var store2 = new EncounterHistoryStore(_root, other);
        Assert.Equal(0, store2.Count);
        Assert.True(File.Exists(Path.Combine(_root, other, "state.json.corrupt")));
    }

    [Fact]
    public void ASecondStoreCannotOpenTheSameWorld()
    {
        using (var first = Open())
        {
            // While the first store is open, opening a second one on the same world throws an
            // IOException. Once it is disposed, the world opens again, and since nothing was
            // added, it is empty.
            Assert.ThrowsAny<IOException>(() => Open());
        }
        using var again = Open();
        Assert.Equal(0, again.Count);
    }

    [Fact]
    public void LimitsKeepTheNewestEncountersAndDays()
    {
        // Twelve encounters, one a day for twelve days, are stored with limits of 5 and 2, which
        // are raised to 10 and 7.
        using (var store = Open(encounters: 5, days: 2))
            for (int i = 0; i < 12; i++)
                store.AddCompletedEncounter(HistoryData.Encounter(_epoch, i + 1, HistoryData.Day1.AddDays(i)));
        // Limits are clamped to at least 10 encounters and 7 days.
        using var reopened = Open(encounters: 5, days: 2);
        Assert.Equal(10, reopened.Count);
        Assert.Equal(7, reopened.GetAvailableDays().Count);
        // The newest ten encounters, ids 3 to 12, remain, so id 2 is gone. The seven newest days
        // remain, and the oldest of them is the sixth day, listed last.
        Assert.Equal(_epoch.ToString("N") + ":12", reopened.GetRecentEncounters(1)[0].Identity);
        Assert.Null(reopened.GetEncounter(_epoch.ToString("N") + ":2"));
        Assert.Equal("2026-03-12", reopened.GetAvailableDays()[^1]);
        // A pruned day is closed: a late encounter for it is refused.
        Assert.Equal(HistoryAddResult.ClosedDay, reopened.AddCompletedEncounter(HistoryData.Encounter(_epoch, 40, HistoryData.Day1.AddDays(3))));
    }

    [Fact]
    public void ATerminalRevisionMayOnlyChangeKills()
    {
        HistoryEncounter stored = HistoryData.Encounter(_epoch, 1, HistoryData.Day1);
        using (var store = Open())
        {
            store.AddCompletedEncounter(stored);
            CombatDetailsEncounter moreDamage = HistoryData.Encounter(_epoch, 1, HistoryData.Day1, damage: 150).Details;
            // A revision that adds damage is rejected. One that raises the troll kills from 1 to 2
            // is accepted, and applying that same revision again reports Duplicate.
            Assert.Equal(HistoryAddResult.Rejected, store.ApplyTerminalRevision(stored.Details, moreDamage));
            CombatDetailsEncounter lateKill = HistoryData.Encounter(_epoch, 1, HistoryData.Day1, trolls: 2).Details;
            Assert.Equal(HistoryAddResult.Revised, store.ApplyTerminalRevision(stored.Details, lateKill));
            Assert.Equal(HistoryAddResult.Duplicate, store.ApplyTerminalRevision(stored.Details, lateKill));
        }
        using var reopened = Open();
        // After the revision the day's kills are 2 + 2 = 4, and the troll entry of the stored
        // encounter shows 2 killed.
        Assert.Equal(4, reopened.GetDailySummary("2026-03-07").Players[0].TotalKills);
        Assert.Equal(2, reopened.GetEncounter(stored.Identity).Details.Enemies[1].KilledCount);
    }
}
