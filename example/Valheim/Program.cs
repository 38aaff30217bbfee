// Host program standing in for Valheim and the BepInEx 5 loader: builds a world with a local player,
// loads the CombatMeter plug-in, runs frames with scripted input and prints what its windows show.
using BepInEx.Bootstrap;
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Snapshot;
using UnityEngine;
using UnityEngine.UI;

// Used as the ZDOMan argument and three times in the details snapshot step: as the snapshot's
// first value and as both trailing arguments of Apply.
const long session = 1001;
// One object carries every game-side script, and Frame calls their update methods directly in a
// fixed order.
var world = new GameObject("World", typeof(ZNet), typeof(ZNetScene), typeof(Menu), typeof(Hud), typeof(GameCamera), typeof(PlayerController));
var net = world.GetComponent<ZNet>();
net.m_isServer = true;
net.m_worldUID = 4242;
// AddComponent runs no Awake, so it is called here on each script of World, in the order the types
// are listed, before ZDOMan and the plug-in exist.
world.SendMessage("Awake");
new ZDOMan(session);
Localization.instance = new Localization();
var hud = world.GetComponent<Hud>();
hud.m_crosshair = new GameObject("Crosshair", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
foreach (var (name, type, token) in new[] { ("Player", typeof(Player), "Human"), ("Troll", typeof(Humanoid), "$enemy_troll") })
{
    var prefab = new GameObject(name, typeof(ZNetView), type);
    // Prefabs stay inactive; Spawn activates each copy that ZNetScene.CreateObject makes from
    // them.
    prefab.SetActive(false);
    prefab.GetComponent<Character>().m_name = token;
    world.GetComponent<ZNetScene>().AddPrefab(prefab);
}
var player = Spawn<Player>("Player");
player.m_playerID = 77; player.m_playerName = "Ragnar";
Player.m_localPlayer = player;

HistoryExample.MakeHistory(net.m_worldUID);
Console.WriteLine("== Loading the plug-in");
var plugin = Chainloader.Load<Plugin>();
var pending = new List<Action>();
Frame();

Console.WriteLine("== A troll's blow on the blocking player, with probe logging on");
// Bind with a section and key already bound returns the existing entry, so this changes the
// plug-in's own setting and the false default here is not applied.
plugin.Config.Bind("Diagnostics", "ProbeLogging", false).Value = true;
var troll = Spawn<Humanoid>("Troll");
player.m_blockItem = new ItemDrop.ItemData { m_shared = { m_blockPower = 25 } };
player.UpdateBlocking(true, 0); player.UpdateBlocking(true, .5f);
player.Damage(new HitData { m_attacker = troll.GetZDOID(), m_damage = { m_slash = 40 }, m_hitType = HitData.HitType.EnemyHit });
player.UpdateBlocking(false, 0);
// Setting the value back raises SettingChanged and, with SaveOnConfigSet, rewrites the config
// file; setting an equal value would do neither.
plugin.Config.Bind("Diagnostics", "ProbeLogging", false).Value = false;

// The host's encounter engine is not part of this build; the host program hands the store the
// details snapshot that the engine would send for the finished fight.
var epoch = Guid.NewGuid();
// Worked example for Astrid: 0 + 2140 + 380 gives a total of 2520, 2520 / 95 (the same 95 the
// encounter gets) is about 26.5, and the larger of blunt and slash, 2140, over 4 is 535; the
// nine-value array holds blunt, slash and fire at positions 0, 1 and 3.
DetailsPlayer Member(long id, string name, double blunt, double slash, double fire, int deaths, params DetailsKill[] kills) =>
    new(id, name, blunt + slash + fire, (blunt + slash + fire) / 95, Math.Max(blunt, slash) / 4, deaths, new[] { blunt, slash, 0, fire, 0, 0, 0, 0, 0 },
        blunt + slash + fire, new DetailsDefense(340, 120, 6, 2, 3, 45, 1), kills);
var encounter = new CombatDetailsEncounter(epoch, 3, EncounterState.Finished, 95, false,
    new[]
    {
        Member(12, "Astrid", 0, 2140, 380, 0, new DetailsKill("Greydwarf", 4), new DetailsKill("Troll", 1)),
        Member(31, "Bjorn", 1630, 0, 0, 1, new DetailsKill("Greydwarf", 2)),
        Member(77, "Ragnar", 220, 1480, 0, 0, new DetailsKill("Greydwarf", 3), new DetailsKill("Troll", 1)),
    },
    new[] { new DetailsEnemy("Greydwarf", 11, 9), new DetailsEnemy("Troll", 2, 2) });
Console.WriteLine("Details snapshot: " + Plugin.Details.Apply(new CombatDetailsSnapshot(session, epoch, 1, 77, null, encounter), session, session));

Console.WriteLine("== Holding Left Alt: the details panel");
// Press only queues the change, and the key state flips at the start of the next Frame after the
// clock has advanced.
Press(KeyCode.LeftAlt, true);
Frame();
Show("CombatDetailsCanvas");
Console.WriteLine($"cursor={Cursor.lockState} visible={Cursor.visible} crosshair={hud.m_crosshair.gameObject.activeSelf}");
foreach (var (tab, x) in new[] { ("Defense", 700f), ("Enemies", 1150f) })
{
    Console.WriteLine($"== Clicking the {tab} tab");
    // For the Defense tab this puts the pointer at (950, 600); for Enemies, at (1400, 600).
    Input.mousePosition = new Vector3(x + 250, 1040 - 440);
    // The button is held through one Frame and released in the next, so the press and the release
    // reach separate updates.
    Press(KeyCode.Mouse0, true);
    Frame();
    Press(KeyCode.Mouse0, false);
    Frame();
    Show("CombatDetailsCanvas");
}
Console.WriteLine("== Releasing Left Alt");
Press(KeyCode.LeftAlt, false);
Frame();
Console.WriteLine($"cursor={Cursor.lockState} visible={Cursor.visible} crosshair={hud.m_crosshair.gameObject.activeSelf}");

HistoryExample.Run(plugin, Frame, pending.Add, Show);

Console.WriteLine("== Unloading the plug-in");
// Calls OnDestroy on every script of the manager object, the same way Frame drives Update.
Chainloader.ManagerObject.SendMessage("OnDestroy");
net.Shutdown();

T Spawn<T>(string prefab) where T : Character
{
    var go = ZNetScene.instance.CreateObject(prefab);
    go.SetActive(true);
    return go.GetComponent<T>();
}

void Press(KeyCode key, bool held) => pending.Add(() => Input.SetKey(key, held));

// One frame: input, the plug-in's and the game's updates, coroutines, then the connections.
void Frame()
{
    // Each frame first advances the clock by 1/60 s, so queued input is applied at a new time.
    Time.Advance(1f / 60);
    foreach (var input in pending) input();
    // Clearing after the loop makes each queued action run exactly once.
    pending.Clear();
    Chainloader.ManagerObject.SendMessage("Update");
    world.GetComponent<Menu>().Update();
    hud.Update();
    world.GetComponent<GameCamera>().LateUpdate();
    world.GetComponent<PlayerController>().FixedUpdate();
    MonoBehaviour.RunCoroutines();
    net.Update();
}

// Prints the visible labels of a window in hierarchy order, panel by panel; labels side by side
// on one row are joined left to right.
static void Show(string canvas)
{
    var root = GameObject.Find(canvas);
    // Find matches only objects active in the hierarchy, so a missing canvas, an inactive canvas
    // and a canvas whose first child is inactive all print as hidden.
    if (!root || !root.transform.GetChild(0).gameObject.activeSelf) { Console.WriteLine($"[{canvas} hidden]"); return; }
    var line = new List<Text>();
    // Sorting by x inside a row makes side-by-side labels read left to right, whatever their
    // hierarchy order.
    void Flush() { if (line.Count > 0) Console.WriteLine("  " + string.Join(" | ", line.OrderBy(t => t.transform.position.x).Select(t => t.text))); line.Clear(); }
    // Labels arrive in depth-first hierarchy order, skipping inactive branches and empty strings.
    foreach (var text in root.GetComponentsInChildren<Text>().Where(t => t.text.Length > 0))
    {
        // A label more than 4 units above or below the row's first label starts a new row; labels
        // at y 600, 602 and 610 print as one row of two, then a row of one.
        if (line.Count > 0 && Mathf.Abs(line[0].transform.position.y - text.transform.position.y) > 4f) Flush();
        line.Add(text);
    }
    Flush();
}
