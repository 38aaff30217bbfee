using CombatMeter.Shared;
using UnityEngine;

public class ConnectionTests
{
    [Fact]
    public void RegistersEveryFiveSecondsUntilAcceptedShowsRejectionAndDropsAllWhenTheWorldIsLost()
    {
        using var game = new ClientHarness();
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
        game.Frame(60);
        Assert.Equal(2, game.Received.Count(x => x is RegistrationPacket));
        game.Press(KeyCode.F8);
        Assert.True(game.Window("CombatMeter Review").activeSelf);
        game.World.Dispose();
        game.Frame();
        Assert.False(game.Window("CombatMeter Review").activeSelf);
        Assert.Equal("Waiting for server tracking", game.Texts("CombatMeter HUD")[0]);
    }
}
