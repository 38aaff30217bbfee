/*
 * Builds the world each probe test runs in and tears it down again. The constructor redirects the
 * console and sets ZNet's server flag and world uid before waking the root's components. It then
 * creates ZDOMan, localization, the HUD crosshair images, the two prefabs and the local player,
 * and only after that loads the plug-in through Chainloader. Frame advances time and pumps updates
 * in a fixed order. Dispose destroys the plug-in's manager object before the world, clears shared
 * instances and key state, and restores the console. Test parallelisation is off for the assembly
 * because the console, Time, Input and the game's static instances are shared by the whole
 * process.
 */
using BepInEx.Bootstrap;
using DiagnosticDamageProbe;
using UnityEngine;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Probe.Tests;

/// <summary>
/// A stand-in world as the game builds it: network objects, a local player owned by this
/// session, the camera, menu and HUD, with the plug-in loaded the way the mod loader loads it.
/// </summary>
internal sealed class ProbeWorld : IDisposable
{
    /// <summary>
    /// The session id handed to ZDOMan.
    /// </summary>
    internal const long Session = 1001;
    /// <summary>
    /// Kept so Dispose can put the real console back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Collects everything written to Console while the world lives; Lines searches it.
    /// </summary>
    internal readonly StringWriter Log = new();
    /// <summary>
    /// All world components sit on one object, so a single SendMessage reaches every one of them.
    /// </summary>
    internal readonly GameObject Root = new("World", typeof(ZNet), typeof(ZNetScene), typeof(Menu), typeof(Hud), typeof(GameCamera), typeof(PlayerController));
    internal readonly ZNet Net;
    internal readonly Player Local;
    internal readonly Plugin Plugin;

    internal ProbeWorld(bool server = true, bool probeLogging = false)
    {
        // Redirected first, so output from Awake and from loading the plug-in is captured.
        Console.SetOut(Log);
        Net = Root.GetComponent<ZNet>();
        Net.m_isServer = server;
        Net.m_worldUID = 4242;
        // The server flag and world uid are set just before this, so the components see them when
        // they wake.
        Root.SendMessage("Awake");
        new ZDOMan(Session);
        Localization.instance = new Localization();
        var hud = Root.GetComponent<Hud>();
        hud.m_crosshair = new GameObject("Crosshair", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hud.m_crosshairBow = new GameObject("CrosshairBow", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        Prefab<Player>("Player", c => c.m_name = "Human");
        Prefab<Humanoid>("Troll", c => c.m_name = "$enemy_troll");
        Local = Spawn<Player>("Player");
        Local.m_playerID = 77; Local.m_playerName = "Ragnar";
        // Set before the plug-in loads, so it starts with a local player present.
        Player.m_localPlayer = Local;
        Plugin = Chainloader.Load<Plugin>();
        // Must follow Load, because the plug-in's Config exists only once it is loaded.
        SetProbeLogging(probeLogging);
    }

    /// <summary>
    /// Binding an existing section and key returns the plug-in's own entry, so setting Value
    /// changes the live setting.
    /// </summary>
    internal void SetProbeLogging(bool on) => Plugin.Config.Bind("Diagnostics", "ProbeLogging", false).Value = on;

    private void Prefab<T>(string name, Action<T> setup) where T : Character
    {
        var prefab = new GameObject(name, typeof(ZNetView), typeof(T));
        // The template stays inactive; Spawn activates each object it creates from it.
        prefab.SetActive(false);
        setup(prefab.GetComponent<T>());
        Root.GetComponent<ZNetScene>().AddPrefab(prefab);
    }

    internal T Spawn<T>(string prefab) where T : Character
    {
        var go = ZNetScene.instance.CreateObject(prefab);
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    /// <summary>
    /// Builds an enemy hit carrying the attacker's ZDOID, so hooks can resolve who struck. The
    /// probe lines report that attacker as AttackerPrefab=Troll.
    /// </summary>
    internal static HitData Hit(Character attacker, float slash) =>
        new() { m_attacker = attacker.GetZDOID(), m_damage = new HitData.DamageTypes { m_slash = slash }, m_hitType = HitData.HitType.EnemyHit };

    /// <summary>One frame: the plug-in's and the game's updates, coroutines, then the connections.</summary>
    internal void Frame(float seconds = 1f / 60)
    {
        // Time advances before any update runs, so every component in this frame sees the new
        // time.
        Time.Advance(seconds);
        // Each queued change is applied once, at the start of the next frame, and the queue is
        // then emptied. A key keeps the state last set until another Press changes it or Dispose
        // releases it.
        foreach (var input in _input) input();
        _input.Clear();
        Chainloader.ManagerObject.SendMessage("Update");
        Root.GetComponent<Menu>().Update();
        Root.GetComponent<Hud>().Update();
        Root.GetComponent<GameCamera>().LateUpdate();
        Root.GetComponent<PlayerController>().FixedUpdate();
        MonoBehaviour.RunCoroutines();
        Net.Update();
    }

    private readonly List<Action> _input = new();
    /// <summary>Input for the next frame: keys pressed or released and the wheel turned in it.</summary>
    internal void Press(KeyCode key, bool held) => _input.Add(() => Input.SetKey(key, held));
    internal void Wheel(float delta) => _input.Add(() => Input.mouseScrollDelta = new Vector2(0, delta));

    /// <summary>
    /// Splits the whole log on '\n' and keeps the lines that contain the marker anywhere.
    /// </summary>
    internal string[] Lines(string marker) => Log.ToString().Split('\n').Where(l => l.Contains(marker)).ToArray();

    /// <summary>The labels of the canvas whose root has this name, by object name.</summary>
    internal static Dictionary<string, Text> Texts(string canvas)
    {
        // Checks only the first Canvas found and asserts it carries the expected name.
        // ToDictionary throws if two labels share a name.
        var root = UnityEngine.Object.FindObjectOfType<Canvas>();
        Assert.True(root && root.name == canvas, canvas + " is missing");
        return root.GetComponentsInChildren<Text>(true).ToDictionary(t => t.name);
    }

    public void Dispose()
    {
        // The plug-in's OnDestroy runs while the world's objects still exist.
        Chainloader.ManagerObject.SendMessage("OnDestroy");
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // Walks a copy of the player list while calling OnDestroy on each player.
        foreach (var player in Player.GetAllPlayers().ToArray()) player.OnDestroy();
        Root.SendMessage("OnDestroy");
        UnityEngine.Object.Destroy(Root);
        // Cleared so the next world starts without a leftover network or localization instance.
        ZNet.instance = null;
        Localization.instance = null;
        foreach (var key in Enum.GetValues<KeyCode>()) Input.SetKey(key, false);
        Console.SetOut(_console);
    }
}
