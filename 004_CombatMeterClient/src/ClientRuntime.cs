/*
 * Runs the client side of the meter. Config entries are bound once, and a NativeTransport is built
 * whose policy, encounter, source and ready callbacks feed MeterState and SourceDetailState and
 * then refresh the NativeHud. Update is called each frame: it polls the connection, resends
 * registration every 5 s until a policy is accepted, and looks for the HUD canvas every 2 s. It
 * also handles keys, forwards detail requests and refreshes the HUD four times a second.
 * SynchronizeInput pushes a focused input context and frees the cursor while the HUD wants focus,
 * and disables scroll actions while the HUD captures the wheel. Disconnect, HUD loss and Dispose
 * all undo both through the two release methods.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using CombatMeter.Core;
using CombatMeter.Shared;
using ProjectM;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Cursor = UnityEngine.Cursor;
using KeyCode = UnityEngine.KeyCode;

namespace CombatMeter.Client;

internal sealed class ClientRuntime : IDisposable
{
    private readonly Plugin _plugin;
    private NativeHud? _hud;
    private readonly NativeTransport _transport;
    /// <summary>
    /// These timestamps are in realtimeSinceStartup seconds; a value of 0 makes the action due on
    /// the next Update.
    /// </summary>
    private double _nextHudSearch;
    private double _nextRefresh;
    private double _nextRegistration;
    /// <summary>
    /// True only after State.Apply accepted a policy packet. It is cleared on transport ready, on
    /// disconnect and on HUD loss so that registration is sent again.
    /// </summary>
    private bool _registered;
    private InputActionSystem? _focusedSystem;
    private ClientChatSystem.ChatFocusedInputContext? _nativeContext;
    private IInputContext? _inputContext;
    private bool _inputRegistered;
    /// <summary>
    /// Cursor state is captured when the input context is added and restored by ReleaseInput.
    /// </summary>
    private CursorLockMode _oldCursorLock;
    private bool _oldCursorVisible;
    internal bool ReviewOpen => _hud?.ReviewOpen == true;

    internal readonly ConfigEntry<bool> Visible;
    internal readonly ConfigEntry<bool> Locked;
    internal readonly ConfigEntry<float> Scale;
    internal readonly ConfigEntry<float> BackgroundOpacity;
    internal readonly ConfigEntry<float> OffsetX;
    internal readonly ConfigEntry<float> OffsetY;
    internal readonly ConfigEntry<KeyCode> ReviewKey;
    internal readonly ConfigEntry<bool> ShowEnemies;
    internal readonly ConfigEntry<BossTargetFilter> Filter;
    internal readonly Dictionary<EncounterKind, ConfigEntry<bool>> Modes = [];
    internal readonly MeterState State = new();
    internal readonly SourceDetailState Details = new();
    /// <summary>
    /// Holds only the actions this class disabled, so ReleaseScrollInputs re-enables exactly those
    /// and no others.
    /// </summary>
    private readonly List<InputAction> _blockedScrollActions = [];

    internal void SynchronizeInput(InputActionSystem system)
    {
        // The context and the blocked actions belong to the previous system, so they are released
        // there before switching.
        if (!ReferenceEquals(_focusedSystem, system))
        {
            ReleaseScrollInputs();
            ReleaseInput();
            _focusedSystem = system;
        }
        bool wanted = _hud?.WantsInputFocus == true;
        // The context is added only once per focus period, at priority 100, and the cursor is
        // saved before being unlocked so release can put it back.
        if (wanted && !_inputRegistered)
        {
            _nativeContext = new ClientChatSystem.ChatFocusedInputContext();
            _inputContext = _nativeContext.Cast<IInputContext>();
            system.AddInputContext(_inputContext, _nativeContext, 100);
            _inputRegistered = true;
            _oldCursorLock = Cursor.lockState;
            _oldCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else if (!wanted)
        {
            ReleaseInput();
        }
        // Runs on every call, even without focus, because wheel capture is tracked separately from
        // input focus.
        SynchronizeScrollInputs(system);
    }

    private void SynchronizeScrollInputs(InputActionSystem system)
    {
        if (_hud?.CapturesWheel != true)
        {
            ReleaseScrollInputs();
            return;
        }
        var actions = system._AnalogInputActions;
        if (actions == null)
        {
            return;
        }
        var enumerator = actions.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var mapping = enumerator.Current;
            const int ScrollActionMask = 0x21010;
            // An action is blocked when its mapping value shares any bit with the mask and it is
            // currently enabled. Actions that are already disabled are skipped, so a later release
            // does not enable something this class never turned off.
            if (((int)mapping.Value & ScrollActionMask) == 0 || !mapping.Key.enabled)
            {
                continue;
            }
            if (!_blockedScrollActions.Contains(mapping.Key))
            {
                _blockedScrollActions.Add(mapping.Key);
            }
            mapping.Key.Disable();
        }
    }

    private void ReleaseScrollInputs()
    {
        foreach (var action in _blockedScrollActions)
        {
            // A failed Enable is only logged, so the list is still cleared and stale actions are
            // not retried.
            try { action.Enable(); }
            catch (Exception exception) { _plugin.Log.LogDebug($"CombatMeter scroll input was released: {exception.Message}"); }
        }
        _blockedScrollActions.Clear();
    }

    private void ReleaseInput()
    {
        if (!_inputRegistered)
        {
            return;
        }
        // Removal errors are swallowed so the flags are still reset and the cursor is restored
        // even when the system is gone.
        try
        {
            if (_focusedSystem != null && _inputContext != null)
            {
                _focusedSystem.RemoveInputContext(_inputContext);
            }
        }
        catch (Exception exception) { _plugin.Log.LogDebug($"CombatMeter input world was released: {exception.Message}"); }
        _inputRegistered = false;
        _inputContext = null;
        _nativeContext = null;
        Cursor.lockState = _oldCursorLock;
        Cursor.visible = _oldCursorVisible;
    }

    public ClientRuntime(Plugin plugin)
    {
        _plugin = plugin;
        Visible = plugin.Config.Bind(
            "Display", "Visible", true, description: "Show the live meter.");
        Locked = plugin.Config.Bind(
            "Display", "PositionLocked", true,
            description: "Lock the position to disable dragging the meter header.");
        Scale = plugin.Config.Bind(
            "Display", "Scale", 1f,
            new ConfigDescription("Meter scale.", new AcceptableValueRange<float>(.6f, 2f)));
        BackgroundOpacity = plugin.Config.Bind(
            "Display", "BackgroundOpacity", .9f,
            new ConfigDescription(
                "DPS list background opacity. 0 is fully transparent; text, bars, icons, and menus keep their normal opacity.",
                new AcceptableValueRange<float>(0f, 1f)));
        OffsetX = plugin.Config.Bind(
            "Display", "OffsetX", -8f,
            description: "Horizontal offset from the upper right HUD corner.");
        OffsetY = plugin.Config.Bind(
            "Display", "OffsetY", -944f,
            description: "Vertical offset from the upper right HUD corner.");
        var layoutVersion = plugin.Config.Bind(
            "Display", "LayoutVersion", 0,
            description: "Internal layout migration version.");

        // This runs once per config file. Only when both offsets are exactly -24 and -240 are they
        // moved to -8 and -944; any other values are kept. The version is then stored as 1 so the
        // check never repeats.
        if (layoutVersion.Value < 1)
        {
            if (OffsetX.Value == -24f && OffsetY.Value == -240f)
            {
                OffsetX.Value = -8f;
                OffsetY.Value = -944f;
            }
            layoutVersion.Value = 1;
        }
        ReviewKey = plugin.Config.Bind(
            "Controls", "ReviewKey", KeyCode.F8,
            "Open/close review and settings. Escape closes it.");
        ShowEnemies = plugin.Config.Bind(
            "Display", "ShowEnemies", true,
            "Show a separate list of monster and boss damage dealt to players.");
        Filter = plugin.Config.Bind(
            "Display", "BossTargets", BossTargetFilter.BossAndSummons,
            "Count the boss alone or the boss and its summons.");
        // One bool entry per EncounterKind, keyed by the enum name under the Visibility section.
        foreach (var mode in Enum.GetValues<EncounterKind>())
        {
            Modes[mode] = plugin.Config.Bind(
                "Visibility", mode.ToString(), true,
                "Display this mode when server tracking is enabled.");
        }
        // The transport is created last, after State and Details exist, because its callbacks use
        // them.
        _transport = new NativeTransport(OnPolicy, OnEncounter, OnSources, Ready);
    }

    private void Ready()
    {
        // The connection became ready, so registration is sent on the very next Update instead of
        // waiting out the 5 s retry.
        _registered = false;
        _nextRegistration = 0;
    }

    private void OnPolicy(PolicyPacket packet)
    {
        var previousSession = State.SessionId;
        _registered = State.Apply(packet);
        // Detail data is tied to a session, so it is dropped when the policy is rejected or the
        // session id changes.
        if (!_registered || previousSession != State.SessionId)
        {
            Details.Clear();
            _hud?.CloseDetails();
        }
        _plugin.Log.LogInfo(
            $"[CombatMeter:Transport] policy received; accepted={_registered}; " +
            $"session={packet.ServerSessionId}");
        _hud?.Refresh();
    }

    private void OnEncounter(EncounterPacket packet)
    {
        // The HUD is redrawn only when Apply reports a change.
        if (State.Apply(packet))
        {
            _hud?.Refresh();
        }
    }

    private void OnSources(SourceResponsePacket packet)
    {
        if (Details.Apply(packet))
        {
            _hud?.RefreshDetails();
        }
    }

    internal void Inspect(DetailSelection selection)
    {
        // The selection is stamped with the current session and time; the request itself is
        // produced later by Details.Poll inside Update.
        Details.Select(State.SessionId, selection, Time.realtimeSinceStartupAsDouble);
    }

    internal void LogStyle(string text) => _plugin.Log.LogInfo($"[CombatMeter:Style] {text}");

    internal void Update()
    {
        try
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (_transport.PollConnection(now))
            {
                _plugin.Log.LogInfo("[CombatMeter:Transport] native game connection ready");
            }

            // The transport dropped while registered, so all session state, the review panel and
            // any captured input are reset together.
            if (!_transport.IsReady && _registered)
            {
                _registered = false;
                State.Disconnect();
                Details.Clear();
                _hud?.CloseReview();
                ReleaseScrollInputs();
                ReleaseInput();
            }

            // Registration is retried every 5 s until OnPolicy sets _registered.
            if (_transport.IsReady && !_registered && now >= _nextRegistration)
            {
                _nextRegistration = now + 5;
                _transport.Register();
                _plugin.Log.LogInfo("[CombatMeter:Transport] registration sent");
            }

            // The HUD objects were destroyed by the game. Input is released first, then state is
            // reset and registration is forced so a new HUD starts from a fresh policy.
            if (_hud is not null && !_hud.IsAlive)
            {
                ReleaseScrollInputs();
                ReleaseInput();
                _hud.Dispose();
                _hud = null;
                State.Disconnect();
                Details.Clear();
                _registered = false;
                _nextRegistration = 0;
            }

            // The search is throttled to once every 2 s and attaches only when the canvas already
            // has a HUD parent.
            if (_hud is null && now >= _nextHudSearch)
            {
                _nextHudSearch = now + 2;
                var canvas = UnityEngine.Object.FindObjectOfType<UICanvasBase>();
                if (canvas != null && canvas.HUDParent != null)
                {
                    _hud = new NativeHud(this, canvas);
                    _plugin.Log.LogInfo("CombatMeter attached to the native HUD canvas.");
                }
            }

            if (_hud is null)
            {
                return;
            }
            if (Input.GetKeyDown(ReviewKey.Value))
            {
                // Details are closed before toggling, so reopening the review never shows a stale
                // detail panel.
                _hud.CloseDetails();
                _hud.ToggleReview();
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes the innermost panel first: details, then the review.
                if (_hud.DetailsOpen)
                {
                    _hud.CloseDetails();
                }
                else if (ReviewOpen)
                {
                    _hud.CloseReview();
                }
            }
            _hud.UpdateDrag();
            // Detail requests go out only while the policy is accepted and the transport is up;
            // otherwise Poll is not consulted.
            if (_registered && _transport.IsReady)
            {
                var request = Details.Poll(now);
                if (request is not null)
                {
                    _transport.RequestSources(request);
                }
            }
            if (now >= _nextRefresh)
            {
                // This periodic refresh of four times a second is on top of the event-driven
                // refreshes in the callbacks.
                _nextRefresh = now + 0.25;
                _hud.Refresh();
            }
        }
        catch (Exception ex)
        {
            _plugin.Log.LogWarning($"CombatMeter client update failed: {ex.Message}");
            // After any failure the next HUD search is pushed 5 s out.
            _nextHudSearch = Time.realtimeSinceStartupAsDouble + 5;
        }
    }

    internal void RequestHistory()
    {
        // History is requested only once a policy has given a session id and the transport can
        // send.
        if (State.Policy is null || !_transport.IsReady)
        {
            return;
        }
        _transport.RequestHistory(State.SessionId);
    }

    public void Dispose()
    {
        // Input is released before the HUD is disposed, and the transport is closed last.
        ReleaseScrollInputs();
        ReleaseInput();
        _hud?.Dispose();
        _hud = null;
        State.Disconnect();
        Details.Clear();
        _transport.Dispose();
    }
}
