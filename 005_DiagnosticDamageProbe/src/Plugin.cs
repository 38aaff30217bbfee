using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiagnosticDamageProbe.Configuration;
using DiagnosticDamageProbe.Snapshot;
using DiagnosticDamageProbe.UI;
using HarmonyLib;
using UnityEngine;

namespace DiagnosticDamageProbe
{
    /// <summary>
    /// The plug-in's start: binds the config, applies every patch class, runs the compatibility
    /// handshake on the game's connections and ticks the details and statistics windows each frame.
    /// </summary>
    [BepInPlugin(PublicIdentity.PluginGuid, PublicIdentity.PluginName, BuildInfo.Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static Plugin _instance;
        private Harmony _harmony;
        private ConfigEntry<bool> _probeLogging;
        private ConfigEntry<KeyCode> _detailsKey;
        private ConfigEntry<KeyCode> _statisticsKey;
        private ConfigEntry<float> _uiScale;
        private CombatDetailsUiController _details;
        private CombatStatisticsUiController _statistics;
        private DamageCommitTransport _transport;
        private readonly DetailsPhysicalHold _detailsHold = new DetailsPhysicalHold();
        /// <summary>
        /// The ZNet of the world the windows and analytics belong to; another instance means the
        /// world changed.
        /// </summary>
        private ZNet _world;
        private int _escapeFrame = -1;

        internal static string ProcessRunId { get; } = Guid.NewGuid().ToString("N");
        internal static ManualLogSource ProbeLog { get; private set; }
        internal static bool LoggingEnabled => _instance != null && _instance._probeLogging.Value;
        /// <summary>
        /// The host's details snapshots for this player; the details panel shows its current encounter.
        /// </summary>
        internal static CombatDetailsStore Details { get; } = new CombatDetailsStore();
        internal static bool UiEditing { get; private set; }
        internal static bool DetailsInputCaptured => _instance?._details?.OwnsCursor == true;
        internal static bool StatisticsInputCaptured => _instance?._statistics?.OwnsCursor == true;
        internal static bool CombatMeterOwnsMouse => DetailsInputCaptured || StatisticsInputCaptured || UiEditing;
        /// <summary>
        /// Hand-over point of the defence observations for the host's encounter analytics, which
        /// this build does not hold.
        /// </summary>
        internal static event Action<long, Analytics.DefenseObservation> DefensePublished;

        private void Awake()
        {
            _instance = this;
            ProbeLog = Logger;
            _probeLogging = Config.Bind("Diagnostics", "ProbeLogging", false,
                "Writes one CombatAnalytics<Family> Probe line for each damage, block, dodge, barrier and death hook.");
            _detailsKey = Config.Bind("Interface", "DetailsKey", KeyCode.LeftAlt, "Hold to show the combat details panel.");
            _statisticsKey = Config.Bind("Interface", "StatisticsKey", KeyCode.F7, "Opens and closes the statistics window.");
            _uiScale = Config.Bind("Interface", "UiScale", 1f,
                new ConfigDescription("Scale of the details and statistics windows.", new AcceptableValueRange<float>(0.5f, 2f)));
            _harmony = new Harmony(PublicIdentity.PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            CombatMeterFirstPersonWheel.Install(_harmony);
            CompatibilityRuntime.Initialize(this);
            _details = new CombatDetailsUiController();
            _statistics = new CombatStatisticsUiController();
            // History lives under the plug-in's config folder, one world-<id> folder per world.
            _transport = new DamageCommitTransport(Path.Combine(Paths.ConfigPath, PublicIdentity.PluginName), Details);
            new Terminal.ConsoleCommand("combatmeter_history", History.HistoryProbeCommand.Help, args =>
                History.HistoryProbeCommand.Execute(args.Args, _instance?._transport, args.Context.AddString, TransportLog, LoggingEnabled));
        }

        private void Update()
        {
            if (!ReferenceEquals(ZNet.instance, _world))
            {
                // Windows close while _world is still the old one, so the cursor is not restored into
                // the new world.
                _details.Destroy();
                _statistics.Destroy();
                AnalyticsRuntime.Reset();
                Details.Clear();
                _detailsHold.Reset();
                _world = ZNet.instance;
            }
            // Starts the host side on a server and binds the server peer once its handshake is ready.
            _transport.Update();
            bool ready = ServerReady();
            var key = _detailsKey.Value;
            bool held = _detailsHold.Update(ZInput.GetKeyDown(key), ZInput.GetKeyUp(key), true, Application.isFocused);
            _details.Tick(Details, ready, held, Menu.IsVisible() || _statistics.Visible,
                HostPlayerIdentity.ResolveLocal(ZDOMan.GetSessionID()) ?? 0, _uiScale.Value,
                key.ToString());
            _statistics.Tick(_transport, ready && _transport.Ready, ZInput.GetKeyDown(_statisticsKey.Value),
                ZInput.GetKeyDown(KeyCode.Escape), Menu.IsVisible(), _uiScale.Value);
        }

        private void OnDestroy()
        {
            _details?.Destroy();
            _statistics?.Destroy();
            _transport?.Dispose();
            CompatibilityRuntime.Shutdown();
            _harmony?.UnpatchAll(_harmony.Id);
            AnalyticsRuntime.Reset();
            Details.Clear();
            if (_instance != this) return;
            _instance = null;
            ProbeLog = null;
        }

        /// <summary>
        /// In a world with a local player, as the host or with the server peer's handshake ready.
        /// </summary>
        private static bool ServerReady()
        {
            var net = ZNet.instance;
            return net && Player.m_localPlayer && (net.IsServer() || CompatibilityRuntime.IsReady(net.GetServerPeer()));
        }

        internal static void Warn(string message) => _instance?.Logger.LogWarning(message);
        internal static void TransportLog(string message) => _instance?.Logger.LogInfo(message);
        internal static void UiLog(string message) => _instance?.Logger.LogDebug(message);
        internal static void PublishDefense(long playerId, Analytics.DefenseObservation observation) => DefensePublished?.Invoke(playerId, observation);

        internal static void ExitUiEditMode(string reason)
        {
            if (!UiEditing) return;
            UiEditing = false;
            UiLog("CombatMeterUiEditExited reason=" + reason);
        }

        /// <summary>
        /// Frees and shows the cursor; the camera patch repeats it after the game's own capture each
        /// frame while a window owns input.
        /// </summary>
        internal static void EnableDetailsCursor()
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        internal static void MaintainDetailsCursor() { if (DetailsInputCaptured) EnableDetailsCursor(); }
        internal static void MaintainStatisticsCursor() { if (StatisticsInputCaptured) EnableDetailsCursor(); }

        /// <summary>
        /// Puts back the cursor state from before the window opened, unless the world or camera
        /// changed, another window still owns input or the game is not focused; then the game's own
        /// capture decides on its next frame.
        /// </summary>
        internal static void RestoreDetailsCursor(DetailsCursorSnapshot snapshot, GameCamera camera)
        {
            bool sameSession = _instance != null && ReferenceEquals(ZNet.instance, _instance._world);
            if (!DetailsCursorRestorePolicy.Previous(sameSession, CombatMeterOwnsMouse, camera && camera == GameCamera.instance, Application.isFocused)) return;
            ZCursor.LockState = (CursorLockMode)snapshot.Lock;
            ZCursor.IsRequested = snapshot.Requested;
            Cursor.visible = snapshot.Visible;
        }

        /// <summary>
        /// Marks this frame's Escape as used by a window, so the game menu skips it.
        /// </summary>
        internal static void MarkUiEscapeConsumed() { if (_instance != null) _instance._escapeFrame = Time.frameCount; }
        internal static bool ShouldConsumeUiEscape() => _instance != null && _instance._escapeFrame == Time.frameCount;

        internal static void CloseStatisticsFromEscape()
        {
            MarkUiEscapeConsumed();
            _instance?._statistics.ForceClose();
        }

        internal static void CloseDetailsForStatistics() => _instance?._details.ForceClose();
    }

    /// <summary>
    /// The game's connection events drive the compatibility handshake: a new peer starts it, a removed
    /// peer drops its state and a shutdown clears them all.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    internal static class CompatibilityConnectedPatch
    {
        [HarmonyPostfix] private static void Postfix(ZNet __instance, ZNetPeer peer) => CompatibilityRuntime.Connected(__instance, peer);
    }

    [HarmonyPatch(typeof(ZNet), "RemovePeer")]
    internal static class CompatibilityDisconnectedPatch
    {
        [HarmonyPrefix] private static void Prefix(ZNet __instance, ZNetPeer peer) => CompatibilityRuntime.Disconnected(__instance, peer);
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class CompatibilityStopPatch
    {
        [HarmonyPrefix] private static void Prefix(ZNet __instance) => CompatibilityRuntime.Stop(__instance);
    }
}
