/*
 * Exercises the per-actor damage-source breakdown. SourceAccumulator records damage by source and
 * target kind and pools sources beyond a cap into one row. SourceDetailState polls the server for
 * the selected actor and validates each reply against the latest request and the revision it
 * already holds. It also stops polling once the encounter completes.
 */
using CombatMeter.Core;
using CombatMeter.Shared;

public class SourceDetailTests
{
    [Fact]
    public void AccumulatorPoolsSourcesPast128IntoOther()
    {
        var sources = new SourceAccumulator();
        // 130 distinct ids: the first 128 keep their own rows and s128 and s129 pool into "other"
        // with damage 2. The blank-id record becomes "unknown", so the snapshot has 128 + 1 + 1 =
        // 130 rows.
        for (var i = 0; i < 130; i++) sources.Record(new($"s{i}", $"Source {i}", DamageSourceKind.Ability), 1, DamageTarget.Boss);
        // s0 now has one boss hit and one summon hit, so its row reads 2 total, 1 boss and 1
        // summon.
        sources.Record(new("s0", "Source 0", DamageSourceKind.Ability), 1, DamageTarget.BossSummon);
        sources.Record(new("", "Blank", DamageSourceKind.Weapon), 3, DamageTarget.Other);
        var rows = sources.Snapshot();
        Assert.Equal(130, rows.Length);
        Assert.Equal(2, rows.Single(x => x.Id == "other").Damage);
        Assert.Equal(3, rows.Single(x => x.Id == "unknown").Damage);
        Assert.Equal((2d, 1d, 1d), rows.Single(x => x.Id == "s0") is var s0 ? (s0.Damage, s0.BossDamage, s0.SummonDamage) : default);
    }

    /// <summary>
    /// Echoes the request's session, encounter, actor and request id so the reply matches. Total
    /// damage equals the single source's damage so that the sum check passes, and BossDamage is 4.
    /// </summary>
    static SourceResponsePacket Reply(SourceRequestPacket q, EncounterStatus status, long revision = 1, double damage = 10) => new() { ServerSessionId = q.ServerSessionId, EncounterId = q.EncounterId, ActorKind = q.ActorKind, PlayerId = q.PlayerId, RequestId = q.RequestId, Available = true, Revision = revision, ActorName = "Ana", Kind = EncounterKind.Boss, Status = status, Damage = damage, BossDamage = 4, Sources = [new() { Id = "a", Name = "Slash", Kind = DamageSourceKind.Weapon, Damage = damage, BossDamage = 4 }] };

    [Fact]
    public void PollingRefusalsAndStop()
    {
        var state = new SourceDetailState(); var pick = new DetailSelection("e1", DetailActorKind.Player, 1);
        state.Select("s", pick, 0);
        // The test expects a request at time 0, none 0.4 s later and a new one with a higher id at
        // 0.5 s.
        var q1 = state.Poll(0)!; Assert.Null(state.Poll(.4)); var q2 = state.Poll(.5)!;
        Assert.True(q2.RequestId > q1.RequestId);
        // While no reply has arrived the message reads as loading, and after polling at 5 s it
        // turns to unavailable.
        Assert.Equal("Loading damage sources…", state.Message); state.Poll(5); Assert.Equal("Source details unavailable", state.Message);
        // A reply is refused if its session is foreign, if it is for another player, or if its
        // total damage (11) differs from the sum of its sources (10).
        var foreign = Reply(q2, EncounterStatus.Active); foreign.ServerSessionId = "x"; Assert.False(state.Apply(foreign));
        var wrongActor = Reply(q2, EncounterStatus.Active); wrongActor.PlayerId = 2; Assert.False(state.Apply(wrongActor));
        var badSum = Reply(q2, EncounterStatus.Active); badSum.Damage = 11; Assert.False(state.Apply(badSum));
        Assert.True(state.Apply(Reply(q2, EncounterStatus.Active, 2)));
        // A reply to the older request q1 is refused even though it has a higher revision, and a
        // reply to q3 with revision 2, the one already held, is refused too.
        Assert.False(state.Apply(Reply(q1, EncounterStatus.Active, 3)));
        var q3 = state.Poll(6)!; Assert.False(state.Apply(Reply(q3, EncounterStatus.Active, 2)));
        var q4 = state.Poll(7)!; Assert.True(state.Apply(Reply(q4, EncounterStatus.Completed, 5, 12)));
        // Once a Completed reply has been accepted, polling yields no further request.
        Assert.Null(state.Poll(20));
        // With the boss filter the lone source counts only its BossDamage of 4, which is the whole
        // of that total and so has share 1. With all targets it counts the full 12.
        var bossOnly = SourceDetailState.Rank(state.Current!, BossTargetFilter.BossOnly);
        Assert.Equal((4d, 1d), (bossOnly[0].Damage, bossOnly[0].Share));
        Assert.Equal(12, SourceDetailState.Rank(state.Current!, BossTargetFilter.BossAndSummons)[0].Damage);
    }
}
