/*
 * Drives the combat details panel inside a simulated game world. Snapshot stores one finished
 * eight-player encounter in Plugin.Details, Point places the pointer in panel coordinates and Hold
 * presses or releases LeftAlt and runs one frame. The tests cover the empty panel, the selected
 * row and scrolling, switching tabs by clicking, changing language while the panel is open, how
 * game input is captured while the key is held, and Escape closing the statistics window before it
 * can open the game menu.
 */
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Snapshot;
using UnityEngine;

namespace Probe.Tests;

public sealed class DetailsPanelTests
{
    /// <summary>A finished fight of eight players (the local one, 77, among them) as the host sends it.</summary>
    internal static void Snapshot(ProbeWorld world)
    {
        // One encounter epoch is shared by the snapshot and its encounter.
        var epoch = Guid.NewGuid();
        var players = Enumerable.Range(1, 8).Select(i =>
        {
            // Players 1 to 7 keep their index as id, and the eighth becomes the local player 77.
            // Damage is 1000 − 100 × i, so the players have 900 down to 200, all of it in damage
            // type 1, over 60 s.
            long id = i == 8 ? 77 : i;
            double damage = 1000 - i * 100;
            var types = new double[9]; types[1] = damage;
            return new DetailsPlayer(id, id == 77 ? "Ragnar" : "Viking" + i, damage, damage / 60, 90, i % 2, types, damage,
                new DetailsDefense(250, 40, 3, 1, 2, 15, 1), new[] { new DetailsKill("Troll", 1) });
        }).ToArray();
        var encounter = new CombatDetailsEncounter(epoch, 4, EncounterState.Finished, 60, false, players,
            new[] { new DetailsEnemy("Greydwarf", 6, 0), new DetailsEnemy("Troll", 2, 2) });
        // Applied with the world's session as both expected sessions, the snapshot is expected to
        // be accepted.
        Assert.Equal(SnapshotApplyResult.Accepted,
            Plugin.Details.Apply(new CombatDetailsSnapshot(ProbeWorld.Session, epoch, 1, 77, null, encounter), ProbeWorld.Session, ProbeWorld.Session));
    }

    /// <summary>Moves the pointer to a point of the 1420 x 1000 panel, given from its top-left corner.</summary>
    private static void Point(float x, float top) => Input.mousePosition = new Vector3(x + 250, 1040 - top);

    /// <summary>
    /// The key change takes effect only after a frame runs, so Hold advances one zero-length frame.
    /// </summary>
    private static void Hold(ProbeWorld world, bool held) { world.Press(KeyCode.LeftAlt, held); world.Frame(0); }

    [Fact]
    public void WithNoEncounterTheHeldPanelSaysSoAndReleasingHidesIt()
    {
        using var world = new ProbeWorld();
        world.Frame();
        Hold(world, true);
        var texts = ProbeWorld.Texts("CombatDetailsCanvas");
        Assert.True(texts["NoData"].gameObject.activeInHierarchy);
        Assert.Equal("No combat data available", texts["NoData"].text);
        Assert.False(texts["Score0Cell0"].gameObject.activeSelf);
        Hold(world, false);
        Assert.False(texts["Title"].gameObject.activeInHierarchy);
    }

    [Fact]
    public void HoldingTheKeyShowsTheStoresEncounterWithTabsScrollingAndRussian()
    {
        using var world = new ProbeWorld();
        world.Frame();
        Snapshot(world);
        Point(200, 160);
        Hold(world, true);
        var texts = ProbeWorld.Texts("CombatDetailsCanvas");
        Assert.Equal("COMBAT DETAILS", texts["Title"].text);
        Assert.StartsWith("Encounter — ", texts["Encounter"].text);
        Assert.EndsWith("Completed", texts["Encounter"].text);
        // The local player is selected and scrolled into the six visible rows: Viking3 to Ragnar.
        Assert.Equal(new[] { "Viking3", "700", "11.7", "1", "1" }, Enumerable.Range(0, 5).Select(c => texts["Score0Cell" + c].text));
        Assert.Equal("Ragnar", texts["Score5Cell0"].text);
        Assert.Equal("Ragnar", texts["SelectedPlayer"].text);
        Assert.Equal("Total Damage", texts["MetricLabel1"].text);
        Assert.Equal("Enemies defeated: 2", texts["Defeated"].text);

        // One wheel step up scrolls the list back so that the first player is in the top row.
        world.Wheel(1);
        world.Frame(0);
        Assert.Equal("Viking1", texts["Score0Cell0"].text);
        // The click at (700, 440) switches the metric tab. The second metric becomes damage taken,
        // which is 250, the first value of each player's DetailsDefense.
        Point(700, 440);
        world.Press(KeyCode.Mouse0, true); world.Frame(0);
        Assert.Equal("Damage Taken", texts["MetricLabel1"].text);
        Assert.Equal("250", texts["MetricValue1"].text);

        // The language change takes effect on the next frame while the panel stays open.
        Localization.instance.SetLanguage("Russian");
        world.Frame(0);
        Assert.Equal("СТАТИСТИКА БОЯ", texts["Title"].text);
        Assert.Equal("Полученный урон", texts["MetricLabel1"].text);
        Hold(world, false);
        Assert.False(texts["Title"].gameObject.activeInHierarchy);
    }

    [Fact]
    public void WhileThePanelOwnsInputTheCursorIsFreeAndCombatInputIdleUntilRelease()
    {
        using var world = new ProbeWorld();
        world.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Hold(world, true);
        var camera = GameCamera.instance;
        var hud = Hud.instance;
        // With the panel held, the click and the wheel step are captured: attack does not fire,
        // the wheel reads 0, the camera distance stays at 4 and the crosshair is hidden. The
        // cursor is also unlocked and shown.
        world.Press(KeyCode.Mouse0, true);
        world.Wheel(1);
        world.Frame(0);
        Assert.True(Plugin.DetailsInputCaptured);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Assert.False(ZInput.GetButton("Attack") || ZInput.GetButtonDown("Attack"));
        Assert.False(world.Root.GetComponent<PlayerController>().m_attack);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Assert.Equal(4f, camera.m_distance);
        Assert.False(hud.m_crosshair.gameObject.activeSelf);

        // After release the cursor locks again and the held mouse button reaches the attack input
        // again.
        Hold(world, false);
        Assert.False(Plugin.DetailsInputCaptured);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Assert.True(ZInput.GetButton("Attack"));
        Assert.True(hud.m_crosshair.gameObject.activeSelf);
    }

    [Fact]
    public void EscapeClosesTheStatisticsWindowWithoutOpeningTheGameMenu()
    {
        using var world = new ProbeWorld();
        world.Frame();
        // F7 opens the statistics window, which captures input.
        world.Press(KeyCode.F7, true); world.Frame();
        Assert.True(Plugin.StatisticsInputCaptured);
        Assert.NotNull(GameObject.Find("CombatStatisticsCanvas"));
        // Escape closes the window and is consumed there, so the game menu stays hidden and the
        // cursor locks again.
        world.Press(KeyCode.F7, false); world.Press(KeyCode.Escape, true); world.Frame();
        Assert.False(Plugin.StatisticsInputCaptured);
        Assert.False(Menu.IsVisible());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // With no window open, the same key opens the game menu.
        world.Press(KeyCode.Escape, false); world.Frame();
        world.Press(KeyCode.Escape, true); world.Frame();
        Assert.True(Menu.IsVisible());
    }
}
