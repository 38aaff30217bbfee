/*
 * Checks the HUD meter's rows and display settings, and dragging the meter when it is unlocked.
 */
using CombatMeter.Shared;
using UnityEngine;
using UnityEngine.UI;
using static ClientHarness;

public class MeterTests
{
    /// <summary>
    /// Shares are taken over 1000, the players' 900 plus 100 unresolved: 600 gives 60 % and 300
    /// gives 30 %, with DPS over the 10 s duration. Enemy rows are listed after, and the settings
    /// then hide enemies and change the background, scale and offset.
    /// </summary>
    [Fact]
    public void RanksPlayersWithTeamTagsAndSharesThenUnresolvedAndEnemiesAndAppliesDisplaySettings()
    {
        using var game = new ClientHarness();
        game.Frame();
        Assert.Equal(["Waiting for server tracking"], game.Texts("CombatMeter HUD"));
        game.Accept(EncounterKind.Boss);
        var fight = Fight("Alpha", EncounterKind.Boss, 1, EncounterStatus.Active, Player(2, "Bo", 300, 2), Player(1, "Ana", 600, 1));
        fight.UnknownDamage = 100;
        fight.Creatures = [new() { EntityId = "9:1", Name = "Alpha", Kind = CreatureKind.Boss, Damage = 80 }];
        game.Encounter(fight);
        Assert.Equal(["Alpha · 00:10", "1. [1] Ana", "600 · 60.0 DPS · 60 %", "2. [2] Bo", "300 · 30.0 DPS · 30 %",
            "3. Unresolved source", "100 · 10.0 DPS", "1. Alpha", "80 · 8.0 DPS"], game.Texts("CombatMeter HUD"));
        var runtime = CombatMeter.Client.Plugin.Runtime;
        runtime.ShowEnemies.Value = false;
        runtime.BackgroundOpacity.Value = .4f;
        runtime.Scale.Value = 1.5f;
        runtime.OffsetX.Value = -100;
        // Three frames give the changed settings time to reach the meter.
        game.Frame(3);
        Assert.DoesNotContain("1. Alpha", game.Texts("CombatMeter HUD"));
        var meter = game.Window("CombatMeter HUD");
        Assert.Equal(.4f, meter.GetComponent<Image>().color.a);
        var rect = meter.GetComponent<RectTransform>();
        Assert.Equal((new Vector3(1.5f, 1.5f, 1.5f), new Vector2(-100, -944)), (rect.localScale, rect.anchoredPosition));
        Assert.Equal(new Vector3(1820, 136), rect.position);
    }

    /// <summary>
    /// While the button is held the saved offsets keep their starting values (-8, -944); on release
    /// they become (0, -844).
    /// </summary>
    [Fact]
    public void UnlockedMeterFollowsTheDragInsideTheCanvasAndSavesItsOffsetsOnRelease()
    {
        using var game = new ClientHarness();
        var runtime = CombatMeter.Client.Plugin.Runtime;
        runtime.Locked.Value = false;
        game.Frame();
        game.Point(game.Window("CombatMeter HUD").transform.Find("Drag strip")!.Cast<RectTransform>());
        Input.SetKey(KeyCode.Mouse0, true); game.Frame();
        // x stops at 0 although the pointer moved 500 right, keeping the meter inside the canvas,
        // while y moves the full 100.
        Input.mousePosition += new Vector3(500, 100); game.Frame();
        Assert.Equal((-8f, -944f), (runtime.OffsetX.Value, runtime.OffsetY.Value));
        Input.SetKey(KeyCode.Mouse0, false); game.Frame();
        Assert.Equal((0f, -844f), (runtime.OffsetX.Value, runtime.OffsetY.Value));
        runtime.Locked.Value = true;
        // Once the meter is locked, a drag leaves its position unchanged.
        Input.SetKey(KeyCode.Mouse0, true); game.Frame();
        Input.mousePosition -= new Vector3(300, 0); game.Frame(3);
        Assert.Equal(new Vector2(0, -844), game.Window("CombatMeter HUD").GetComponent<RectTransform>().anchoredPosition);
        Input.SetKey(KeyCode.Mouse0, false); game.Frame();
    }
}
