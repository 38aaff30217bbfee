/*
 * Tests the server-side encounter tracker: scripted boss fights, open-world fights that are found
 * and merged by overlapping entities, idle timeouts, deduplication of resent events, and who may
 * read an encounter's damage sources.
 */
using CombatMeter.Core;
using CombatMeter.Shared;

public class EncounterTrackerTests
{
    static readonly Participant Ana = new(1, "Ana", 1), Bo = new(2, "Bo", 2), Cy = new(3, "Cy", 3);
    static readonly EntityKey A = new(10, 1), B = new(20, 1), C = new(30, 1), Boss = new(99, 1), Add = new(98, 1);
    static CombatEvent Hit(string id, double at, EntityKey src, EntityKey dst, Participant? from, Participant? to, double dmg, EncounterKind kind, string? key = null, DamageTarget target = DamageTarget.Other, CreatureParticipant? creature = null)
        => new(id, at, src, dst, from, to, dmg, kind, key, target, creature, new DamageSource("w", "Sword", DamageSourceKind.Weapon));

    /// <summary>
    /// Ana's 140 splits into 100 on the boss and 40 on its summon. The boss's 25 against her counts
    /// as creature damage. A hit keyed "other" matches no started boss fight and returns null.
    /// </summary>
    [Fact]
    public void BossFightCollectsBossSummonAndCreatureDamageAndCompletesIntoHistory()
    {
        var tracker = new EncounterTracker(); EncounterSnapshot? done = null; tracker.Finished += x => done = x;
        Assert.NotNull(tracker.Begin(EncounterKind.Boss, "boss", "Alpha", 0, [Ana]));
        tracker.Record(Hit("1", 1, A, Boss, Ana, null, 100, EncounterKind.Boss, "boss", DamageTarget.Boss));
        tracker.Record(Hit("2", 2, A, Add, Ana, null, 40, EncounterKind.Boss, "boss", DamageTarget.BossSummon));
        tracker.Record(Hit("3", 3, Boss, A, null, Ana, 25, EncounterKind.Boss, "boss", creature: new(Boss, "Alpha", CreatureKind.Boss)));
        Assert.Null(tracker.Record(Hit("4", 3, A, Boss, Ana, null, 5, EncounterKind.Boss, "other", DamageTarget.Boss)));
        tracker.End(EncounterKind.Boss, "boss", 10);
        Assert.Equal(EncounterStatus.Completed, done!.Status);
        var ana = Assert.Single(done.Players);
        Assert.Equal((140d, 100d, 40d), (ana.Damage, ana.BossDamage, ana.SummonDamage));
        Assert.Equal(25, Assert.Single(done.Creatures).Damage);
        Assert.Equal(done.Id, Assert.Single(tracker.History(1)).Id);
        Assert.Equal(0, tracker.ActiveCount);
        // Ending again, now with Merged status, throws because the fight is already closed.
        Assert.Throws<ArgumentOutOfRangeException>(() => tracker.End(EncounterKind.Boss, "boss", 11, EncounterStatus.Merged));
    }

    /// <summary>
    /// Hits 1 and 2 share no entity, so they start two fights. Hit 3 joins the first, and hit 4
    /// links A and C, folding the newer fight into the older. Ana ends with 10 + 7 = 17.
    /// </summary>
    [Fact]
    public void OpenWorldFightsAreFoundByOverlapAndMergedIntoTheOlder()
    {
        var tracker = new EncounterTracker(); var merged = new List<EncounterSnapshot>(); tracker.Finished += merged.Add;
        var first = tracker.Record(Hit("1", 10, A, B, Ana, Bo, 10, EncounterKind.PvP));
        var second = tracker.Record(Hit("2", 12, C, new(40, 1), Cy, null, 10, EncounterKind.PvP));
        Assert.NotEqual(first, second);
        Assert.Equal(first, tracker.Record(Hit("3", 13, B, A, Bo, Ana, 5, EncounterKind.PvP)));
        Assert.Equal(first, tracker.Record(Hit("4", 14, A, C, Ana, Cy, 7, EncounterKind.PvP)));
        var gone = Assert.Single(merged);
        Assert.Equal((EncounterStatus.Merged, first), (gone.Status, gone.MergedInto));
        // A merged fight is reported through Finished but kept out of history.
        Assert.Empty(tracker.History(3));
        var live = Assert.Single(tracker.Active(15));
        Assert.Equal(3, live.Players.Length);
        Assert.Equal(17, live.Players.Single(x => x.PlayerId == 1).Damage);
    }

    /// <summary>
    /// Event id "1" sent again returns null and is not counted, so Ana keeps 10. The timeout runs
    /// from the last counted hit at 102: at 131, 29 s later, the fight is still open, and at 135 it
    /// ends with EndedAt 102.
    /// </summary>
    [Fact]
    public void IdleFightEndsAtItsLastHitAndResentEventsCountOnce()
    {
        var tracker = new EncounterTracker(new TrackingPolicy { TimeoutSeconds = 30 }); EncounterSnapshot? done = null; tracker.Finished += x => done = x;
        var creature = new CreatureParticipant(B, "Wolf", CreatureKind.Monster);
        tracker.Record(Hit("1", 100, A, B, Ana, null, 10, EncounterKind.OpenWorld));
        Assert.Null(tracker.Record(Hit("1", 101, A, B, Ana, null, 10, EncounterKind.OpenWorld)));
        tracker.Record(Hit("2", 102, B, A, null, Ana, 4, EncounterKind.OpenWorld, creature: creature));
        Assert.Null(tracker.Record(Hit("3", 103, B, A, Bo, Ana, 4, EncounterKind.OpenWorld, creature: creature)));
        tracker.Tick(131); Assert.Null(done);
        tracker.Tick(135);
        Assert.Equal((102d, 10d), (done!.EndedAt, done.Players.Single().Damage));
        // A policy without PvP drops PvP hits, and a NaN timeout is rejected when the tracker is
        // built.
        Assert.Null(new EncounterTracker(new TrackingPolicy { EnabledModes = [EncounterKind.Boss] }).Record(Hit("9", 1, A, B, Ana, Bo, 1, EncounterKind.PvP)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new EncounterTracker(new TrackingPolicy { TimeoutSeconds = double.NaN }));
    }

    /// <summary>
    /// While the fight is live only members and the observer 7 get details. A stale session id,
    /// request id 0 or a player not in the fight give unavailable. Duration is the asked time minus
    /// the start, 2 - 0 = 2.
    /// </summary>
    [Fact]
    public void DetailsAnswerOnlyMembersObserversAndOwnHistory()
    {
        var tracker = new EncounterTracker();
        var id = tracker.Begin(EncounterKind.Arena, "arena", "Arena", 0, [Ana, Bo])!;
        tracker.SetObservers(EncounterKind.Arena, "arena", [7]);
        tracker.Record(Hit("1", 1, A, B, Ana, Bo, 30, EncounterKind.Arena, "arena"));
        SourceRequestPacket Ask(ulong player = 1, string? session = null, long request = 1) => new() { ServerSessionId = session ?? tracker.SessionId, EncounterId = id, ActorKind = DetailActorKind.Player, PlayerId = player, RequestId = request };
        var seen = tracker.Details(7, Ask(), 2);
        Assert.True(seen.Available); Assert.Equal("Sword", Assert.Single(seen.Sources).Name); Assert.Equal(2, seen.DurationSeconds);
        Assert.False(tracker.Details(8, Ask(), 2).Available);
        Assert.False(tracker.Details(1, Ask(session: "old"), 2).Available);
        Assert.False(tracker.Details(1, Ask(request: 0), 2).Available);
        Assert.False(tracker.Details(1, Ask(player: 5), 2).Available);
        // After the end, members and the observer still get details and outsiders do not, and the
        // revision is above the one seen while live.
        tracker.End(EncounterKind.Arena, "arena", 5);
        Assert.True(tracker.Details(2, Ask(), 9).Available);
        Assert.True(tracker.Details(7, Ask(), 9).Available);
        Assert.False(tracker.Details(8, Ask(), 9).Available);
        Assert.True(tracker.Details(1, Ask(), 9).Revision > seen.Revision);
    }
}
