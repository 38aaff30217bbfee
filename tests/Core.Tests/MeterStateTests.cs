/*
 * Exercises MeterState, which takes policy and encounter packets for one server session, keeps
 * live fights and a bounded history, and ranks players. Connected must run first, because
 * encounter packets are refused until an accepted policy fixes the session id. Fight builds a
 * one-player encounter for a given session, id, sequence and status. The tests cover a rejection
 * that clears all state, rising sequences and history trimming, and how the boss filter changes
 * both ranking and the presentation rows.
 */
using CombatMeter.Core;
using CombatMeter.Shared;

public class MeterStateTests
{
    /// <summary>
    /// Applies an accepted policy for session "s1" and hands that id back, since later encounter
    /// packets must carry the same session id to be accepted.
    /// </summary>
    static MeterState Connected(out string session)
    { var state = new MeterState(); session = "s1"; Assert.True(state.Apply(new PolicyPacket { Accepted = true, ServerSessionId = session })); return state; }
    static EncounterPacket Fight(string session, string id, long seq, EncounterStatus status = EncounterStatus.Active) => new() { ServerSessionId = session, Encounter = new() { Id = id, Sequence = seq, Status = status, Players = [new() { PlayerId = 1, Name = "Ana", Damage = 10 }] } };

    [Fact]
    public void PolicyRejectionShowsReasonAndDropsState()
    {
        var state = Connected(out var session);
        Assert.True(state.Apply(Fight(session, "a", 1)));
        // A rejection for the same session returns false, shows the server's own reason and drops
        // both the live fights and the policy, so the next encounter is refused as well.
        Assert.False(state.Apply(new PolicyPacket { Accepted = false, ServerSessionId = session, Reason = "Server runs protocol 3" }));
        Assert.Equal("Server runs protocol 3", state.StatusMessage);
        Assert.Empty(state.Active); Assert.Null(state.Policy);
        Assert.False(state.Apply(Fight(session, "b", 1)));
        // The test expects a policy with protocol version 3 to be refused even though Accepted is
        // set, and the status then shows a fixed incompatibility text, not a reason.
        Assert.False(state.Apply(new PolicyPacket { ProtocolVersion = 3, Accepted = true, ServerSessionId = "x" }));
        Assert.Equal("Incompatible server tracking protocol", state.StatusMessage);
    }

    [Fact]
    public void SequencesRiseAndFinishedFightsGoToHistory()
    {
        var state = Connected(out var session);
        Assert.True(state.Apply(Fight(session, "a", 2)));
        // Each refused packet leaves sequence 3 unused: a repeat of sequence 2, a foreign session
        // and NaN damage all return false, so the Completed packet at sequence 3 is still taken.
        Assert.False(state.Apply(Fight(session, "a", 2)));
        Assert.False(state.Apply(Fight("other", "a", 3)));
        var bad = Fight(session, "a", 3); bad.Encounter.Players[0].Damage = double.NaN; Assert.False(state.Apply(bad));
        Assert.True(state.Apply(Fight(session, "a", 3, EncounterStatus.Completed)));
        // The Completed fight "a" leaves Active and enters history, while the Merged fight "m" is
        // not added to history, so "a" is its only entry.
        Assert.True(state.Apply(Fight(session, "m", 1, EncounterStatus.Merged)));
        Assert.Empty(state.Active); Assert.Equal("a", Assert.Single(state.History).Id);
        // After 25 more completed fights the history holds 20 entries, newest first, so the last
        // one added, "h24", comes first.
        for (var i = 0; i < 25; i++) state.Apply(Fight(session, "h" + i, 1, EncounterStatus.Completed));
        Assert.Equal(20, state.History.Count()); Assert.Equal("h24", state.History.First().Id);
    }

    [Fact]
    public void RankAndPresentationFollowTheBossFilter()
    {
        // All targets: 300 + 100 + 100 unresolved = 500, so the first player has share 300 / 500 =
        // .6 and 300 / 10 s = 30 dps. Boss only: 60 + 120 + 20 = 200, so the second player leads
        // with 120 / 200 = .6.
        var fight = new EncounterSnapshot { Kind = EncounterKind.Boss, DurationSeconds = 10, UnknownDamage = 100, UnknownBossDamage = 20, Players = [new() { PlayerId = 1, Name = "Ana", Damage = 300, BossDamage = 60 }, new() { PlayerId = 2, Name = "Bo", Damage = 100, BossDamage = 120 }] };
        var all = MeterState.Rank(fight, MeterMetric.Damage, BossTargetFilter.BossAndSummons);
        Assert.Equal(["Ana", "Bo"], all.Select(x => x.Name)); Assert.Equal(.6, all[0].Share, 6); Assert.Equal(30, all[0].Dps);
        var boss = MeterState.Rank(fight, MeterMetric.Damage, BossTargetFilter.BossOnly);
        Assert.Equal(["Bo", "Ana"], boss.Select(x => x.Name)); Assert.Equal(.6, boss[0].Share, 6);
        // With the boss filter, the presentation appends the unresolved damage as a last row,
        // using its boss part of 20, not the full 100.
        var rows = MeterPresentation.Players(fight, BossTargetFilter.BossOnly);
        Assert.Equal(("Unresolved source", 20d), (rows[^1].Name, rows[^1].Damage));
        // For a PvP fight the boss filter has no effect and ranking uses full damage, so the top
        // value is 300. A single player then gets a null share.
        fight.Kind = EncounterKind.PvP;
        Assert.Equal(300, MeterState.Rank(fight, MeterMetric.Damage, BossTargetFilter.BossOnly)[0].Damage);
        fight.Players = [fight.Players[0]];
        Assert.Null(MeterPresentation.Players(fight, BossTargetFilter.BossOnly)[0].Share);
    }
}
