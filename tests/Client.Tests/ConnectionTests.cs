/*
 * Tests the client's link to the server through chat frames. The first test times registration
 * retries, shows a rejection and stops retrying after acceptance, then checks that losing the
 * world clears the UI. The second joins a real server plug-in through a second world that relays
 * frames both ways, and checks that the client recovers after the server plug-in reloads.
 */
using CombatMeter.Runtime;
using CombatMeter.Shared;
using ProjectM.Network;
using ProjectM.Scripting;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class ConnectionTests
{
    [Fact]
    public void RegistersEveryFiveSecondsUntilAcceptedShowsRejectionAndDropsAllWhenTheWorldIsLost()
    {
        using var game = new ClientHarness();
        // The first frame sends a registration; the next 49 frames, reaching 4.9 s later, send
        // none, and two more frames cross the 5 s mark and send the second.
        game.Frame();
        Assert.IsType<RegistrationPacket>(Assert.Single(game.Received));
        game.Frame(49);
        Assert.Single(game.Received);
        game.Frame(2);
        Assert.Equal(2, game.Received.Count(x => x is RegistrationPacket));
        game.Send(new PolicyPacket { Accepted = false, ServerSessionId = "s1", Reason = "Tracking is off on this server" });
        Assert.Contains("Tracking is off on this server", game.Texts("CombatMeter HUD"));
        game.Accept(EncounterKind.Boss);
        game.Encounter(ClientHarness.Fight("Alpha", EncounterKind.Boss, 1, players: new PlayerTotals { PlayerId = 1, Name = "Ana", Damage = 50 }));
        // Sixty frames, 6 s, after acceptance bring no third registration.
        game.Frame(60);
        Assert.Equal(2, game.Received.Count(x => x is RegistrationPacket));
        game.Press(KeyCode.F8);
        Assert.True(game.Window("CombatMeter Review").activeSelf);
        // Disposing the client world stands for losing it; one frame later the review window is
        // closed and the HUD is back to waiting.
        game.World.Dispose();
        game.Frame();
        Assert.False(game.Window("CombatMeter Review").activeSelf);
        Assert.Equal("Waiting for server tracking", game.Texts("CombatMeter HUD")[0]);
    }

    [Fact]
    public void AfterTheServerPlugInReloadsTheNextRegistrationIsAnsweredAndTheMeterShowsAgain()
    {
        using var game = new ClientHarness();
        // The server game beside it: its clock and the same user, joined to the client by chat frames both ways.
        var server = new World("Server");
        var sm = server.EntityManager;
        var clock = sm.CreateEntity(ComponentType.ReadWrite<ServerTime>());
        var user = sm.CreateEntity(ComponentType.ReadWrite<User>());
        sm.SetComponentData(user, new User { PlatformId = 7, IsConnected = true });
        // Each client frame becomes a chat event from the server's user with PlatformId 7 and is
        // processed at once by the message bridge.
        game.Outgoing = frame =>
        {
            var e = sm.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>(), ComponentType.ReadWrite<FromCharacter>());
            sm.SetComponentData(e, new ChatMessageEvent { MessageText = new FixedString512Bytes(frame) });
            sm.SetComponentData(e, new FromCharacter { User = user });
            MessageBridge.Receive(sm, true);
        };
        void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                // The server clock is set to the client's real time every frame, so both ends
                // share one clock.
                sm.SetComponentData(clock, new ServerTime { Time = Time.realtimeSinceStartupAsDouble });
                // Messages the server addressed to the user are copied into the client world as
                // server chat events and removed from the server.
                var query = sm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendEventToUser>());
                foreach (var e in query.ToEntityArray(Allocator.Temp).ToArray())
                {
                    game.World.EntityManager.AddComponentData(game.World.EntityManager.CreateEntity(), sm.GetComponentData<ChatMessageServerEvent>(e));
                    sm.DestroyEntity(e);
                }
                game.Frame();
            }
        }
        var plugin = new CombatMeter.Server.Plugin();
        plugin.Load();
        Frames(5);
        Assert.Contains("Connected", game.Texts("CombatMeter HUD"));
        // After the unload the client shows the reloading notice within two frames.
        plugin.Unload();
        Frames(2);
        Assert.Contains("CombatMeter collector reloading", game.Texts("CombatMeter HUD"));
        plugin = new CombatMeter.Server.Plugin();
        plugin.Load();
        // Fifty-five frames, 5.5 s, go past the 5 s registration interval of the first test, so a
        // new registration reaches the reloaded plug-in.
        Frames(55);
        Assert.DoesNotContain("CombatMeter collector reloading", game.Texts("CombatMeter HUD"));
        Assert.Contains("Connected", game.Texts("CombatMeter HUD"));
        plugin.Unload();
        server.Dispose();
    }
}
