// The history part of the host program: a history made earlier through the store itself, fights the
// host's encounter engine would hand over in this session, the statistics window and the console command.
using System.Reflection;
using BepInEx;
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.History;
using DiagnosticDamageProbe.Snapshot;
using UnityEngine;

/// <summary>
/// Writes a world's history on disk before the plug-in loads, then drives the loaded plug-in's
/// statistics window and history console command through scripted key, mouse and scroll input.
/// </summary>
internal static class HistoryExample
{
    /// <summary>
    /// Fixed UTC base instant that every fight's finish time is offset from, so the day each fight
    /// lands on does not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 6, 17, 0, 0, TimeSpan.Zero);

    /// <summary>Replaces the world's history with 22 fights over two earlier days, before the plug-in loads.</summary>
    internal static void MakeHistory(long worldUid)
    {
        string root = Path.Combine(Paths.ConfigPath, "CombatMeter"), world = EncounterHistoryStore.WorldKey(worldUid);
        // Deleting the world folder first makes the store start empty, so it ends up with exactly
        // the 22 fights below.
        if (Directory.Exists(Path.Combine(root, world))) Directory.Delete(Path.Combine(root, world), true);
        var epoch = Guid.NewGuid();
        using (var store = new EncounterHistoryStore(root, world))
        {
            // Worked example for i = 13: day 13 / 12 = 1, minute 13 % 12 * 17 = 17, length 40 + 39
            // = 79 s, variant 1, id 14; i 0 to 11 fall on day 0 and i 12 to 21 on day 1.
            for (int i = 0; i < 22; i++) store.AddCompletedEncounter(Fight(epoch, i + 1, Start.AddDays(i / 12).AddMinutes(i % 12 * 17), 40 + i * 3, i % 3));
            // Flush runs inside the using block so the added fights are written before the store
            // is disposed.
            store.Flush();
        }
        Console.WriteLine($"== A history made earlier: 22 fights over 2 days in {world}/state.json");
    }

    internal static void Run(Plugin plugin, Action frame, Action<Action> input, Action<string> show)
    {
        // The transport is a private field of Plugin, so reflection reaches it; if the field is
        // missing, the null-forgiving chain throws instead of yielding null.
        var transport = (DamageCommitTransport)typeof(Plugin).GetField("_transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(plugin)!;
        Console.WriteLine("== Two fights finish in this session; the engine hands them to the host's store");
        // These fights use the transport's own HostEpoch and fall on day 2, after the two days of
        // earlier history.
        Console.WriteLine("Stored: " + transport.Store.AddCompletedEncounter(Fight(transport.HostEpoch, 1, Start.AddDays(2), 95, 2)));
        Console.WriteLine("Stored: " + transport.Store.AddCompletedEncounter(Fight(transport.HostEpoch, 2, Start.AddDays(2).AddMinutes(20), 64, 1)));

        // Key-down and key-up happen in separate frames, so the window sees both a press and a
        // release.
        void Press(KeyCode key) { input(() => Input.SetKey(key, true)); frame(); input(() => Input.SetKey(key, false)); frame(); }
        // Converts a point measured from the panel's top-left (y pointing down) into panel space,
        // where (750, 500) maps to the panel's origin.
        void Point(float x, float y) => Input.mousePosition = GameObject.Find("CombatStatisticsCanvas").transform.Find("CombatStatisticsPanel").TransformPoint(new Vector3(x - 750, 500 - y, 0));
        void Click(string what, float x, float y) { Console.WriteLine("== Clicking " + what); Point(x, y); Press(KeyCode.Mouse0); show("CombatStatisticsCanvas"); }

        Console.WriteLine("== Pressing F7: the statistics window");
        Press(KeyCode.F7);
        show("CombatStatisticsCanvas");
        Click("the History tab", 500, 95);
        Click("Load more", 200, 920);
        Console.WriteLine("== Scrolling the list down");
        Point(200, 500);
        for (int i = 0; i < 3; i++) { input(() => Input.mouseScrollDelta = new Vector2(0, -1)); frame(); }
        show("CombatStatisticsCanvas");
        // 174 + 13 * 48 + 20 = 818, which is 20 units into the fourteenth 48-unit row.
        Click("the last encounter", 200, 174 + 13 * 48 + 20);
        Click("the Summary tab", 200, 95);
        Console.WriteLine("== A third fight finishes while the window is open: it refreshes itself");
        transport.Store.AddCompletedEncounter(Fight(transport.HostEpoch, 3, Start.AddDays(2).AddMinutes(41), 30, 0));
        frame();
        show("CombatStatisticsCanvas");
        Console.WriteLine("== Pressing Escape");
        Press(KeyCode.Escape);
        show("CombatStatisticsCanvas");

        var console = new GameObject("Console").AddComponent<Terminal>();
        string identity = transport.Store.GetRecentEncounters(1)[0].Identity;
        foreach (string command in new[] { "help", "session", "metadata", "page 20 5", "detail " + identity, "days", "daily 2026-03-07", "daily 07.03.2026" })
        {
            Console.WriteLine("== Console: combatmeter_history " + command);
            // Clearing the buffer before each command keeps earlier output out of what is printed.
            console.m_chatBuffer.Clear();
            console.TryRunCommand("combatmeter_history " + command);
            foreach (string line in console.m_chatBuffer) Console.WriteLine("  " + line);
        }
    }

    /// <summary>A finished fight of three players against greydwarfs and a troll.</summary>
    private static HistoryEncounter Fight(Guid epoch, long id, DateTimeOffset finished, double seconds, int variant)
    {
        // Total is slash + fire and the per-second rate is total / seconds; for example, 40 s at
        // variant 0 gives Astrid 2500 and 62.5.
        DetailsPlayer Member(long player, string name, double slash, double fire, int deaths, long greydwarfs, long trolls) =>
            new(player, name, slash + fire, (slash + fire) / seconds, slash / 3, deaths, new[] { 0, slash, 0, fire, 0, 0, 0, 0, 0 }, slash + fire,
                new DetailsDefense(40 * seconds / 10, 12 * variant, variant + 1, variant, 2, 15, variant % 2),
                trolls > 0 ? new[] { new DetailsKill("Greydwarf", greydwarfs), new DetailsKill("Troll", trolls) } : new[] { new DetailsKill("Greydwarf", greydwarfs) });
        var players = new List<DetailsPlayer> { Member(12, "Astrid", 900 + 40 * seconds, 180 * variant, 0, 2, variant == 2 ? 1 : 0), Member(77, "Ragnar", 700 + 35 * seconds, 0, variant == 1 ? 1 : 0, 1 + variant, 0) };
        // Variant 0 fights have only two players.
        if (variant > 0) players.Add(Member(31, "Bjorn", 500 + 20 * seconds, 0, 0, 1, 0));
        // Index 0 is always the Greydwarf entry that Member creates, so this sums the greydwarfs
        // each player killed; one more is counted as present than killed.
        long greydwarfsKilled = players.Sum(p => p.KillsByEnemyType[0].Count);
        var enemies = new List<DetailsEnemy> { new("Greydwarf", greydwarfsKilled + 1, greydwarfsKilled) };
        if (variant == 2) enemies.Add(new DetailsEnemy("Troll", 1, 1));
        // Ordering by id lists Astrid (12), then Bjorn (31), then Ragnar (77).
        var details = new CombatDetailsEncounter(epoch, id, EncounterState.Finished, seconds, false, players.OrderBy(p => p.PlayerId).ToList(), enemies);
        return new HistoryEncounter(details, finished.AddSeconds(-seconds), finished, finished.AddSeconds(2), finished.ToString("yyyy-MM-dd"));
    }
}
