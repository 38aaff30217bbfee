/*
 * Plays one scripted fight between a troll and the local player, then checks two outputs of the
 * plug-in's hooks. The first is the probe lines written to the log, which appear only when
 * ProbeLogging is on. The second is the defence observations raised through
 * Plugin.DefensePublished. Fight subscribes a recorder only for the length of the fight, so each
 * test sees just its own events, in the order they were published. Every count and value asserted
 * follows from the order of blows in Fight.
 */
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Analytics;
using UnityEngine;

namespace Probe.Tests;

public sealed class ProbeEvidenceTests
{
    /// <summary>
    /// A troll's blows on the local player: a plain block, a timed block, two dodged blows (a hit and an
    /// area attack), two hits on a barrier that break it, then a killing blow.
    /// </summary>
    private static List<(long Player, DefenseObservation Observation)> Fight(ProbeWorld world)
    {
        // Observations are kept in publish order; the second test compares them position by
        // position.
        var seen = new List<(long, DefenseObservation)>();
        void Record(long player, DefenseObservation observation) => seen.Add((player, observation));
        // Subscribing to the static event before the first blow catches every observation. The
        // finally block unsubscribes even when an assertion inside the fight fails, so no handler
        // is left behind for later tests.
        Plugin.DefensePublished += Record;
        try
        {
            var troll = world.Spawn<Humanoid>("Troll");
            var player = world.Local;
            player.m_blockItem = new ItemDrop.ItemData { m_shared = { m_blockPower = 25, m_timedBlockBonus = 2 } };
            // Holding the block across a half-second update makes the first blow a plain block.
            // Worked example: block power 25 removes 25 of the 40 slash, so 15 reaches ApplyDamage
            // and leaves HP at 85, as asserted below.
            player.UpdateBlocking(true, 0); player.UpdateBlocking(true, .5f);
            player.Damage(ProbeWorld.Hit(troll, 40));
            // Releasing and raising the block with no time passed makes the next blow a timed
            // block. Worked example: 25 × 2 = 50 is at least 40, so all 40 is removed and this
            // blow never reaches ApplyDamage.
            player.UpdateBlocking(false, 0); player.UpdateBlocking(true, 0);
            player.Damage(ProbeWorld.Hit(troll, 40));
            player.UpdateBlocking(false, 0);
            // While dodge invincibility is on, both the direct hit and the area attack are
            // rejected. The two are recorded as separate dodges.
            player.m_dodgeInvincible = true;
            player.Damage(ProbeWorld.Hit(troll, 30));
            new Attack { m_area = true, m_targets = { player }, m_damage = { m_slash = 30 } }.Start(troll);
            player.m_dodgeInvincible = false;
            var shield = ScriptableObject.CreateInstance<SE_Shield>();
            // Worked example: the first 20 is fully absorbed (20 in, 0 out). The second finds only
            // 10 of the 30 left, so 10 gets through. Together they consume 40 against a capacity
            // of 30, which breaks the barrier.
            shield.m_absorbDamage = 30;
            shield.Setup(player);
            shield.SetLevel(1, 0);
            player.Damage(ProbeWorld.Hit(troll, 20));
            player.Damage(ProbeWorld.Hit(troll, 20));
            Assert.True(shield.IsDone());
            // Removing the finished shield means the killing blow meets no barrier.
            player.m_statusEffects.Remove(shield);
            player.Damage(ProbeWorld.Hit(troll, 500));
            player.FixedUpdate();
            Assert.True(player.IsDead());
        }
        finally { Plugin.DefensePublished -= Record; }
        return seen;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EachHookWritesItsProbeLineOnlyWithProbeLoggingOn(bool on)
    {
        using var world = new ProbeWorld(probeLogging: on);
        Fight(world);
        // n multiplies each expected count, so with logging off the same assertions demand exactly
        // zero lines.
        int n = on ? 1 : 0;
        // Every blow that is not dodged passes BlockAttack; a fully blocked one never reaches ApplyDamage.
        Assert.Equal(5 * n, world.Lines("CombatAnalyticsBlock Probe").Length);
        Assert.Equal(4 * n, world.Lines("CombatAnalyticsDamageType Probe").Length);
        Assert.Equal(2 * n, world.Lines("CombatAnalyticsDodge Probe").Length);
        Assert.Equal(4 * n, world.Lines("CombatAnalyticsBarrier Probe").Length);
        Assert.Equal(n, world.Lines("CombatAnalyticsDeath Probe").Length);
        // With logging off only the zero counts are checked.
        if (!on) return;
        Assert.Single(world.Lines("BlockDamageRemoved=25 TimedBlockCandidate=false"));
        Assert.Single(world.Lines("BlockDamageRemoved=40 TimedBlockCandidate=true SuccessfulTimedBlock=true"));
        Assert.Single(world.Lines("Hook=Attack.<DoAreaAttack>g__checkHits|27_0"));
        Assert.Single(world.Lines("Hook=Character.RPC_Damage"), l => l.Contains("RejectedByIFrames=true") && l.Contains("AttackerPrefab=Troll"));
        Assert.Single(world.Lines("Hook=Character.ApplyDamage"), l => l.Contains("SlashBefore=15") && l.Contains("HPAfter=85"));
        Assert.Single(world.Lines("Hook=SE_Shield.IsDone"), l => l.Contains("Consumed=40 Capacity=30 CapacityBreak=true"));
        Assert.Contains("HP=0 FinalDamageCallId=", world.Lines("CombatAnalyticsDeath Probe")[0]);
    }

    [Fact]
    public void DefenceObservationsReachPublishDefenseForTheOwningPlayer()
    {
        using var world = new ProbeWorld();
        var seen = Fight(world);
        // 77 is the player ID that ProbeWorld gives the local player.
        Assert.All(seen, s => Assert.Equal(77, s.Player));
        var kinds = seen.Select(s => s.Observation).ToArray();
        // Seven observations arrive in fight order. Because the whole sequence is compared, the
        // killing blow must publish none.
        Assert.Equal(new[] { DefenseKind.Block, DefenseKind.Block, DefenseKind.Dodge, DefenseKind.Dodge, DefenseKind.BarrierHit, DefenseKind.BarrierHit, DefenseKind.BarrierDone },
            kinds.Select(o => o.Kind));
        Assert.True(kinds[0].Applied && !kinds[0].Parry && kinds[0].Removed == 25);
        Assert.True(kinds[1].Parry && kinds[1].Removed == 40);
        Assert.All(kinds.Take(4), o => Assert.Equal("Troll", o.ActivityAttacker!.Prefab));
        // The direct hit and the area attack each carry their own EffectOrAttack value.
        Assert.True(kinds[2].Rejected && kinds[3].Rejected && kinds[2].EffectOrAttack != kinds[3].EffectOrAttack);
        Assert.Equal((20.0, 0.0), (kinds[4].Incoming, kinds[4].Outgoing));
        Assert.Equal((20.0, 10.0), (kinds[5].Incoming, kinds[5].Outgoing));
        Assert.Equal((40.0, 30.0), (kinds[6].Consumed, kinds[6].Capacity));
        // The break shares EffectOrAttack with the first barrier hit, which ties both to the same
        // shield.
        Assert.Equal(kinds[4].EffectOrAttack, kinds[6].EffectOrAttack);
    }
}
