/*
 * Tests the client's review, damage-source and tooltip windows against encounters and source
 * answers sent by the harness.
 */
using CombatMeter.Shared;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using UnityEngine;
using static ClientHarness;

public class WindowTests
{
    static SourceTotals Source(string id, string name, double damage, DamageSourceKind kind = DamageSourceKind.Ability, int prefab = 0) =>
        new() { Id = id, Name = name, Damage = damage, Kind = kind, PrefabHash = prefab };

    /// <summary>
    /// History is newest first by start time (Live 3, Newer 2, Old 1). Modes the server did not
    /// enable read "server off". The clicks set the filter to boss only and the scale from 1.0 to
    /// 1.1. Once the PvP fight Newer is selected, the target filter button disappears, and hiding
    /// PvP takes Newer out of the list.
    /// </summary>
    [Fact]
    public void ReviewListsHistoryNewestFirstSelectsEncountersTogglesSettingsAndClosesOnEscape()
    {
        using var game = new ClientHarness();
        game.Frame();
        game.Accept(EncounterKind.Boss, EncounterKind.PvP, EncounterKind.OpenWorld);
        game.Encounter(Fight("Old", EncounterKind.OpenWorld, 1, EncounterStatus.Completed, Player(1, "Ana", 10)));
        game.Encounter(Fight("Newer", EncounterKind.PvP, 2, EncounterStatus.Completed, Player(1, "Ana", 10), Player(2, "Bo", 5)));
        game.Encounter(Fight("Live", EncounterKind.Boss, 3, EncounterStatus.Active, Player(1, "Ana", 10)));
        game.Press(KeyCode.F8);
        Assert.IsType<HistoryRequestPacket>(game.Received.Last());
        var texts = game.Texts("CombatMeter Review");
        Assert.Equal(["Live · 10s", "Newer · 10s", "Old · 10s"], texts.Where(x => x.EndsWith(" · 10s")));
        Assert.Equal(["Boss: shown", "Arena: server off", "Duel: server off", "PvP: shown", "World: shown"], texts.SkipWhile(x => !x.StartsWith("Boss:")).Take(5));
        Assert.Contains("Live · 1 player · 10.0s", texts);
        game.Click(game.Button("CombatMeter Review", "Targets: boss + summons"));
        game.Click(game.Button("CombatMeter Review", "Enemies: shown"));
        game.Click(game.Button("CombatMeter Review", "Scale +"));
        game.Click(game.Button("CombatMeter Review", "Newer · 10s"));
        texts = game.Texts("CombatMeter Review");
        Assert.Contains("Newer · 2 players · 10.0s", texts);
        Assert.Contains("Enemies: hidden", texts);
        Assert.DoesNotContain(texts, x => x.StartsWith("Targets:"));
        var runtime = CombatMeter.Client.Plugin.Runtime;
        Assert.Equal((BossTargetFilter.BossOnly, 1.1f), (runtime.Filter.Value, runtime.Scale.Value));
        game.Click(game.Button("CombatMeter Review", "PvP: shown"));
        Assert.DoesNotContain("Newer · 10s", game.Texts("CombatMeter Review"));
        game.Press(KeyCode.Escape);
        Assert.False(game.Window("CombatMeter Review").activeSelf);
    }

    /// <summary>
    /// Two targets of "Chaos Volley" merge into one 300 row, and prefab 501 takes its name and icon
    /// from the registry ("frost" localised as "Frostbolt"). Shares are over 600: 300 gives 50.0 %,
    /// 250 gives 41.7 % and 50 gives 8.3 %.
    /// </summary>
    [Fact]
    public void ClickedPlayerRowOpensRankedSourcesWithMergedTargetsAndRegistryNamesAndAClickOutsideClosesIt()
    {
        using var game = new ClientHarness();
        var icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(.5f, .5f));
        game.World.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry.Register(new PrefabGUID(501), new ManagedAbilityGroupData { Name = new("frost"), Icon = icon });
        Localization.Load(new Dictionary<string, string> { ["frost"] = "Frostbolt" });
        game.Frame();
        game.Accept(EncounterKind.Boss);
        game.Encounter(Fight("Alpha", EncounterKind.Boss, 1, EncounterStatus.Active, Player(1, "Ana", 600), Player(2, "Bo", 300)));
        game.Click(game.Row("CombatMeter HUD", "Ana"));
        var details = game.Window("CombatMeter Damage Sources");
        Assert.True(details.activeSelf);
        var request = game.Received.OfType<SourceRequestPacket>().Last();
        Assert.Equal(("Alpha", DetailActorKind.Player, 1ul), (request.EncounterId, request.ActorKind, request.PlayerId));
        game.AnswerSources(Source("a1", "Chaos Volley Target 1", 200), Source("w", "Sword", 250, DamageSourceKind.Weapon),
            Source("a2", "Chaos Volley Target 2", 100), Source("f", "Spell 501", 50, prefab: 501));
        var texts = game.Texts("CombatMeter Damage Sources");
        // The header shows the actor, the close button, the encounter label with its duration, and
        // the target filter.
        Assert.Equal(["Actor 1", "Close", "Alpha · 10.0s", "Targets: boss + summons"], texts[..4]);
        Assert.Equal(["Chaos Volley", "300 · 50.0 %", "Sword", "250 · 41.7 %", "Frostbolt", "50 · 8.3 %"], texts[^6..]);
        Assert.Contains(details.GetComponentsInChildren<UnityEngine.UI.Image>(), x => x.sprite == icon);
        // A click at (5, 5), outside the window, closes it.
        Input.mousePosition = new Vector3(5, 5);
        game.Press(KeyCode.Mouse0);
        Assert.False(details.activeSelf);
    }

    /// <summary>
    /// Two frames, 0.2 s, of hovering show nothing and send no request. After two more the request
    /// goes out.
    /// </summary>
    [Fact]
    public void HoveringARowForAQuarterSecondShowsItsTopFiveSources()
    {
        using var game = new ClientHarness();
        game.Frame();
        game.Accept(EncounterKind.Boss);
        game.Encounter(Fight("Alpha", EncounterKind.Boss, 1, EncounterStatus.Active, Player(1, "Ana", 600), Player(2, "Bo", 300)));
        game.Point(game.Row("CombatMeter HUD", "Bo"));
        game.Frame(2);
        var tooltip = game.Canvas.TooltipsParent.GetComponentsInChildren<FakeTooltip>(true).Single(x => x.name == "CombatMeter Tooltip");
        Assert.False(tooltip.gameObject.activeSelf);
        Assert.Empty(game.Received.OfType<SourceRequestPacket>());
        game.Frame(2);
        // Seven sources of 10 to 70 total 280. The tooltip lists the top five, down to Source 3,
        // whose 30 is 10.7 %, and counts the other two.
        game.AnswerSources(Enumerable.Range(1, 7).Select(x => Source("s" + x, "Source " + x, x * 10)).ToArray());
        game.Frame();
        var texts = tooltip.GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).ToArray();
        Assert.Equal(("Bo", "Alpha"), (texts[0], texts[1]));
        Assert.StartsWith("<color=#", texts[2]);
        // Five coloured names give five closing colour tags.
        Assert.Equal(5, texts[2].Split("</color>").Length - 1);
        Assert.EndsWith("Source 3</color>: 30 · 10.7 %\n+ 2 more sources\nClick for full breakdown.", texts[2]);
        Input.mousePosition = new Vector3(5, 5);
        game.Frame();
        Assert.False(tooltip.gameObject.activeSelf);
    }
}
