/*
 * Exercises the combat meter server end to end through a ServerHost test double, which builds
 * players, bosses, creatures, contests and buffs as entities and then feeds hits, ticks and client
 * packets into the runtime. Each test sets up the entities, drives the host with Hit, Tick, Send
 * or Frame, and then reads h.Active, h.History and h.Received to check what was opened, counted or
 * sent. The host's clock, h.Now, moves forward only through Tick or direct assignment, so
 * timeouts, snapshot intervals and rate limits are checked in exact steps. Every test disposes its
 * host with using.
 */
using CombatMeter.Shared;
using ProjectM;
using ProjectM.Behaviours;
using ProjectM.Contest;
using ProjectM.Network;
using Stunlock.Core;

namespace CombatMeter.Server.Tests;

public class ServerTests
{
    [Fact]
    public void BossFightCountsSummonsAndCreaturesAndCompletesOnDeath()
    {
        using var h = new ServerHost();
        var (_, ada) = h.Player(1, "Ada");
        var boss = h.Boss("Solarus", 1000);
        // The summon's EntityOwner points at the boss, so its damage to Ada is filed under the
        // boss fight as a BossSummon creature, and Ada's 30 damage to it counts as SummonDamage.
        var summon = h.Creature(100, new EntityOwner { Owner = boss });
        h.Hit(ada, boss, 100); h.Hit(ada, summon, 30); h.Hit(summon, ada, 20);
        var fight = Assert.Single(h.Active);
        Assert.Equal((EncounterKind.Boss, "Solarus"), (fight.Kind, fight.Label));
        var player = Assert.Single(fight.Players);
        // Total damage is the sum of the two hits on the boss and the summon: 100 + 30 = 130.
        Assert.Equal((130d, 100d, 30d), (player.Damage, player.BossDamage, player.SummonDamage));
        var creature = Assert.Single(fight.Creatures);
        Assert.Equal((CreatureKind.BossSummon, "Boss summon", 20d), (creature.Kind, creature.Name, creature.Damage));
        // The killing blow counts only the health that was left.
        h.Hit(ada, boss, 5000);
        Assert.Empty(h.Active);
        var done = Assert.Single(h.History(1));
        // The boss had 1000 − 100 = 900 health left, so the 5000 hit adds only 900, which brings
        // BossDamage to exactly 1000.
        Assert.Equal((EncounterStatus.Completed, 1000d), (done.Status, done.Players[0].BossDamage));
    }

    [Fact]
    public void BossInCombatWithPlayerAggroOpensByPollingAndResetsAtItsStart()
    {
        using var h = new ServerHost();
        var (_, ada) = h.Player(1, "Ada");
        var boss = h.Boss("Solarus", 1000);
        // The boss is never hit here, so the encounter can only open through the Tick poll, which
        // reads the combat state, the change time and the aggro list.
        h.Add(boss, new BehaviourTreeState { Value = GenericEnemyState.Combat });
        h.Add(boss, new BehaviourTreeStateMetadata { LastChangeTime = 98 });
        h.M.AddBuffer<AggroBuffer>(boss).Add(new AggroBuffer { Entity = ada });
        h.Tick();
        var fight = Assert.Single(h.Active);
        // StartedAt takes the state's LastChangeTime of 98, not the tick time, and the player
        // comes from the aggro buffer.
        Assert.Equal((EncounterKind.Boss, 98d, 1ul), (fight.Kind, fight.StartedAt, Assert.Single(fight.Players).PlayerId));
        // Creatures hitting the boss neither open nor feed its encounter.
        h.Hit(h.Creature(50), boss, 10);
        Assert.Equal(0, h.Active[0].UnknownDamage);
        // A return-to-start state on the next poll closes the fight as Reset rather than
        // Completed.
        h.M.SetComponentData(boss, new BehaviourTreeState { Value = GenericEnemyState.ReturnToStartPosition });
        h.Tick();
        Assert.Empty(h.Active);
        Assert.Equal(EncounterStatus.Reset, h.History(1)[0].Status);
    }

    [Fact]
    public void PlayersOutsideContestsFightPvPAndASelfHitIsDropped()
    {
        using var h = new ServerHost();
        var a = h.Player(1, "Ada").Character; var b = h.Player(2, "Bo").Character;
        // An attacker hitting itself opens no encounter.
        h.Hit(a, a, 10);
        Assert.Empty(h.Active);
        h.Hit(a, b, 10);
        Assert.Equal(EncounterKind.PvP, Assert.Single(h.Active).Kind);
    }

    [Fact]
    public void CreaturesThatMoveFightInTheOpenWorldButStructuresAndResourcesDoNot()
    {
        using var h = new ServerHost();
        h.Prefabs.SpawnableNameToPrefabGuidDictionary["CHAR_Forest_Wolf"] = new PrefabGUID(41);
        var ada = h.Player(1, "Ada").Character;
        var wolf = h.Creature(100, new PrefabGUID(41));
        // An entity with only Health stands in for a structure, and one with
        // YieldResourcesOnDamageTaken for a resource node; hitting either must not open a fight.
        h.Hit(ada, h.Spawn(new Health { Value = 500 }), 10);
        h.Hit(ada, h.Creature(500, new YieldResourcesOnDamageTaken()), 10);
        Assert.Empty(h.Active);
        h.Hit(wolf, ada, 7); h.Hit(ada, wolf, 20);
        var fight = Assert.Single(h.Active);
        Assert.Equal((EncounterKind.OpenWorld, 20d), (fight.Kind, Assert.Single(fight.Players).Damage));
        var creature = Assert.Single(fight.Creatures);
        // The prefab name CHAR_Forest_Wolf shows up as "Forest Wolf", and the wolf's 7 damage to
        // Ada is credited to it as a creature.
        Assert.Equal((CreatureKind.Monster, "Forest Wolf", 7d), (creature.Kind, creature.Name, creature.Damage));
    }

    [Fact]
    public void DuelCountsOnlyItsMembersWithTeamsAndEndsWhenTheContestVanishes()
    {
        using var h = new ServerHost();
        var a = h.Player(1, "Ada").Character; var b = h.Player(2, "Bo").Character; var outsider = h.Player(3, "Cy").Character;
        // Contest 7 holds Ada on team 1 and Bo on team 2; the flag passed as true makes this the
        // duel, while the arena test passes false.
        var duel = h.Contest(7, true, (a, 1), (b, 2));
        h.Tick();
        // Cy is not a contest member, so the hit on Ada is ignored; only Ada's 15 on Bo is
        // counted, and Bo shows up with 0 damage.
        h.Hit(outsider, a, 10); h.Hit(a, b, 15);
        var fight = Assert.Single(h.Active);
        Assert.Equal((EncounterKind.Duel, "Duel", 95d), (fight.Kind, fight.Label, fight.StartedAt));
        Assert.Equal([(1ul, 1, 15d), (2ul, 2, 0d)], fight.Players.OrderBy(x => x.PlayerId).Select(x => (x.PlayerId, x.Team, x.Damage)));
        // The duel has no end event, so destroying the contest entity and polling is enough to
        // complete it; in the test the history is read for player 2.
        h.M.DestroyEntity(duel);
        h.Tick();
        Assert.Equal(EncounterStatus.Completed, Assert.Single(h.History(2)).Status);
    }

    [Fact]
    public void ArenaObserversReceiveItAndACancelEventEndsIt()
    {
        using var h = new ServerHost();
        var observerBuff = new PrefabGUID(900);
        h.Prefabs.RootPrefabs.ContestObserverBuffPrefabGuid = observerBuff;
        var a = h.Player(1, "Ada").Character; var b = h.Player(2, "Bo").Character;
        var watcher = h.Player(5, "Eve").Character; var elsewhere = h.Player(6, "Fay").Character;
        var arena = h.Contest(3, false, (a, 1), (b, 2));
        // Eve's buff uses the configured observer buff prefab and is owned by the arena, which
        // lets her observe; Fay's identical buff is owned by an unrelated entity, so she is
        // refused.
        h.Spawn(new Buff { Target = watcher }, observerBuff, new EntityOwner { Owner = arena });
        h.Spawn(new Buff { Target = elsewhere }, observerBuff, new EntityOwner { Owner = h.Spawn() });
        h.Tick();
        var fight = Assert.Single(h.Active);
        Assert.Equal((EncounterKind.Arena, "Castle arena"), (fight.Kind, fight.Label));
        Assert.True(h.Runtime.Tracker.CanObserve(fight.Id, 5));
        Assert.False(h.Runtime.Tracker.CanObserve(fight.Id, 6));
        // The cancel event names contest 3 and is spawned before the arena is destroyed, so the
        // next tick records Cancelled instead of the Completed seen in the duel test.
        h.Spawn(new ContestInstance.CancelledEvent { ContestId = 3 });
        h.M.DestroyEntity(arena);
        h.Tick();
        Assert.Equal(EncounterStatus.Cancelled, Assert.Single(h.History(5)).Status);
    }

    [Fact]
    public void DamageSourcesAreNamedFromPrefabsAndRememberedForDespawnedEffects()
    {
        using var h = new ServerHost();
        var names = h.Prefabs.SpawnableNameToPrefabGuidDictionary;
        string[] raw = ["AB_Blood_BloodRite_AbilityGroup", "AB_Vampire_Sword_Primary_Hit", "Buff_Vampire_Frenzy", "AB_Chaos_Ignite_Debuff", "CHAR_Wolf_Minion", "AB_Frost_Bolt_Projectile"];
        // The six prefab names get GUIDs 11 through 16 in order, which the spawns below refer to.
        for (int i = 0; i < raw.Length; i++) names[raw[i]] = new PrefabGUID(11 + i);
        var ada = h.Player(1, "Ada").Character;
        var owned = new EntityOwner { Owner = ada };
        var target = h.Creature(10000);
        var group = h.Spawn(new PrefabGUID(11));
        // The spell is owned by Ada and points at the ability group entity, so the hit is named
        // after the group's prefab and the AbilityGroup suffix is dropped.
        var spell = h.Spawn(new AbilityOwner { AbilityGroup = new NetworkedEntity(group) }, owned);
        h.Hit(ada, target, 10, h.Spawn(new DealDamageEvent { SpellSource = spell }));
        h.Hit(h.Spawn(new PrefabGUID(12), owned), target, 10);
        h.Hit(h.Spawn(new Buff { BuffEffectType = BuffEffectType.Buff }, new PrefabGUID(13), owned), target, 10);
        h.Hit(h.Spawn(new Buff { BuffEffectType = BuffEffectType.Debuff, Target = target }, new PrefabGUID(14), owned), target, 10);
        h.Hit(h.Creature(100, new PrefabGUID(15), owned), target, 10);
        // The bolt is ticked once while it is alive so its prefab and owner are on record; after
        // it is destroyed, its hit is still named "Frost Bolt Projectile".
        var bolt = h.Spawn(new PrefabGUID(16), owned, new SpawnTag());
        h.Tick();
        h.M.DestroyEntity(bolt);
        h.Hit(bolt, target, 10);
        var fight = Assert.Single(h.Active);
        // The details query needs the current session id, the encounter id and the player id, and
        // it is answered at the host's current time.
        var details = h.Runtime.Tracker.Details(1, new SourceRequestPacket { ServerSessionId = h.Runtime.Tracker.SessionId, EncounterId = fight.Id, PlayerId = 1, RequestId = 1 }, h.Now);
        Assert.Equal(new[] {
            ("Blood Blood Rite", DamageSourceKind.Ability), ("Vampire Sword Primary Hit", DamageSourceKind.Weapon), ("Vampire Frenzy", DamageSourceKind.Proc),
            ("Chaos Ignite Debuff", DamageSourceKind.Debuff), ("Wolf Minion attacks", DamageSourceKind.Summon), ("Frost Bolt Projectile", DamageSourceKind.Ability) },
            details.Sources.Select(x => (x.Name, x.Kind)));
    }

    [Fact]
    public void RegistrationOfProtocol4GetsPolicyAndHistoryAndOtherVersionsAReason()
    {
        using var h = new ServerHost();
        var (user, ada) = h.Player(1, "Ada");
        var (other, _) = h.Player(2, "Bo");
        h.Hit(ada, h.Creature(100), 10);
        // After 11 seconds with no hits, the open-world fight passes the 10 second timeout that
        // the policy reports, so it is already in history when Ada registers.
        h.Tick(11);
        h.Send(user, new RegistrationPacket());
        var got = h.Received(user);
        var policy = Assert.IsType<PolicyPacket>(got[0]);
        Assert.Equal((true, h.Runtime.Tracker.SessionId, 10d), (policy.Accepted, policy.ServerSessionId, policy.CombatTimeoutSeconds));
        // After the accepted policy, registration replays finished history, which here is a single
        // completed encounter.
        Assert.Equal(EncounterStatus.Completed, Assert.IsType<EncounterCompletedPacket>(Assert.Single(got.Skip(1))).Encounter.Status);
        // Bo's packet asks for protocol version 3 and gets a refusal with a reason, and nothing
        // else.
        h.Send(other, new RegistrationPacket { ProtocolVersion = 3 });
        var rejected = Assert.IsType<PolicyPacket>(Assert.Single(h.Received(other)));
        Assert.Equal((false, "CombatMeter protocol version does not match the server"), (rejected.Accepted, rejected.Reason));
    }

    [Fact]
    public void LiveSnapshotsGoToParticipantsEveryQuarterSecondAndFinalsToTheAudience()
    {
        using var h = new ServerHost();
        var (user, ada) = h.Player(1, "Ada");
        var (bystander, _) = h.Player(2, "Bo");
        h.Send(user, new RegistrationPacket()); h.Send(bystander, new RegistrationPacket());
        // Reading Received empties the queues, so later asserts see only new packets.
        h.Received(user); h.Received(bystander);
        var boss = h.Boss("Solarus", 100);
        h.Hit(ada, boss, 10);
        h.Tick();
        Assert.Equal(EncounterStatus.Active, Assert.IsType<EncounterPacket>(Assert.Single(h.Received(user))).Encounter.Status);
        h.Tick(.1);
        Assert.Empty(h.Received(user));
        // After the first snapshot, 0.1 s gives none, but 0.1 + 0.15 = 0.25 s gives the next one.
        h.Tick(.15);
        Assert.Single(h.Received(user));
        h.Hit(ada, boss, 100);
        Assert.Equal(EncounterStatus.Completed, Assert.IsType<EncounterCompletedPacket>(Assert.Single(h.Received(user))).Encounter.Status);
        // Bo is registered but never took part in the fight, so he gets neither the snapshots nor
        // the final packet.
        Assert.Empty(h.Received(bystander));
    }

    [Fact]
    public void RequestsNeedTheCurrentSessionTheRegisteredChannelAndRespectRateLimits()
    {
        using var h = new ServerHost();
        var (user, ada) = h.Player(1, "Ada");
        h.Send(user, new RegistrationPacket());
        h.Hit(ada, h.Boss("Solarus", 1000), 10);
        h.Received(user);
        string session = h.Runtime.Tracker.SessionId, id = h.Active[0].Id;
        h.Send(user, new HistoryRequestPacket { ServerSessionId = session });
        Assert.IsType<EncounterPacket>(Assert.Single(h.Received(user)));
        // A repeat half a second later is dropped.
        h.Now += .5; h.Send(user, new HistoryRequestPacket { ServerSessionId = session });
        Assert.Empty(h.Received(user));
        h.Now += .5; h.Send(user, new HistoryRequestPacket { ServerSessionId = "old" });
        // One second after the first request, a stale session id and a send with a different
        // channel argument are both dropped.
        h.Send(user, new HistoryRequestPacket { ServerSessionId = session }, "fedcba9876543210fedcba9876543210");
        Assert.Empty(h.Received(user));
        var details = new SourceRequestPacket { ServerSessionId = session, EncounterId = id, PlayerId = 1, RequestId = 1 };
        h.Send(user, details);
        var response = Assert.IsType<SourceResponsePacket>(Assert.Single(h.Received(user)));
        Assert.Equal((true, 10d), (response.Available, response.Damage));
        // Source requests 0.3 s apart are dropped, but 0.5 s after the answered one the same
        // request goes through again.
        h.Now += .3; h.Send(user, details);
        Assert.Empty(h.Received(user));
        h.Now += .2; h.Send(user, details);
        Assert.Single(h.Received(user));
    }

    [Fact]
    public void FramesPastTwelveASecondAreDroppedAndUnloadTellsSubscribers()
    {
        using var h = new ServerHost();
        var (user, ada) = h.Player(1, "Ada");
        h.Hit(ada, h.Boss("Solarus", 1000), 10);
        h.Send(user, new RegistrationPacket());
        Assert.Equal(2, h.Received(user).Count);
        var history = new HistoryRequestPacket { ServerSessionId = h.Runtime.Tracker.SessionId };
        // The registration frame and these 11 junk frames make 12 in the same second, so the
        // history request is the 13th and is dropped; one second later it is answered.
        for (int i = 0; i < 11; i++) h.Frame(user, "~CM4|junk");
        h.Send(user, history);
        Assert.Empty(h.Received(user));
        h.Now += 1; h.Send(user, history);
        Assert.IsType<EncounterPacket>(Assert.Single(h.Received(user)));
        // Unloading the plugin tells each registered client that it is not accepted for now, with
        // a reloading reason.
        h.Plugin.Unload();
        var reload = Assert.IsType<PolicyPacket>(Assert.Single(h.Received(user)));
        Assert.Equal((false, "CombatMeter collector reloading"), (reload.Accepted, reload.Reason));
    }

    [Fact]
    public void ConfigSwitchesKindsOffClampsTheTimeoutAndLogsResolvedDamage()
    {
        var log = new StringWriter(); var console = Console.Out;
        Console.SetOut(log);
        // The console is restored in finally, so a failing assert does not leave later tests
        // writing into this StringWriter.
        try
        {
            using var h = new ServerHost("[Tracking]\nPvP = false\nCombatTimeoutSeconds = 500\n[Diagnostics]\nLogResolvedDamage = true\n");
            var a = h.Player(1, "Ada").Character; var b = h.Player(2, "Bo").Character;
            h.Hit(a, b, 10);
            Assert.Empty(h.Active);
            // A configured timeout of 500 is clamped down to 120 seconds.
            Assert.Equal(120, h.Runtime.Tracker.Policy.TimeoutSeconds);
            // With PvP switched off, the player-versus-player hit is ignored, but open-world
            // tracking still works.
            h.Hit(a, h.Creature(100), 10);
            Assert.Equal(EncounterKind.OpenWorld, Assert.Single(h.Active).Kind);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("[CombatMeter:ResolvedDamage]", log.ToString());
    }
}
