/*
 * Plugin entry point that installs either the server hooks or the client hooks, depending on the
 * process name. It exposes static events that separately loaded logic subscribes to. A Unity
 * component calls DispatchFrame every frame, and the patches and detour call the input and health
 * dispatchers.
 */
using System;
using CombatMeter.Core;
using CombatMeter.Shared;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using UnityEngine;

namespace CombatMeter.Runtime;

[BepInPlugin("io.combatmeter.runtime", "CombatMeter Runtime", "0.2.1")]
public sealed class RuntimeHost : BasePlugin
{
    internal static RuntimeHost Instance = null!;
    Harmony _harmony = null!;
    NativeHealthDetour? _health;
    public static event Action? Frame;
    public static event Action<InputActionSystem>? Input;
    public static event Func<StatChangeEvent, float?>? BeforeHealth;
    public static event Action<StatChangeEvent, float?>? AfterHealth;
    public static long HealthJobCalls => HealthJobBridge.Calls;

    public override void Load()
    {
        // Instance is set first because the detour and patches log through it.
        Instance = this;
        Log.LogInfo($"CombatMeter stable libraries ready: {typeof(MeterState).Assembly.GetName().Name}, {typeof(Protocol).Assembly.GetName().Name}.");
        _harmony = new Harmony("io.combatmeter.runtime");
        if (System.Diagnostics.Process.GetCurrentProcess().ProcessName == "VRisingServer")
        {
            _health = new NativeHealthDetour();
            // Patching class by class, instead of the whole assembly, applies only the patches
            // belonging to the detected side.
            _harmony.CreateClassProcessor(typeof(ServerTickPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(ServerMessagePatch)).Patch();
        }
        else
        {
            _harmony.CreateClassProcessor(typeof(ReviewInputPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(ClientMessagePatch)).Patch();
        }
        // The type must be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<RuntimeBehaviour>();
        AddComponent<RuntimeBehaviour>();
        Log.LogInfo("CombatMeter persistent runtime ready; client/server logic may subscribe and reload independently.");
    }

    internal static void DispatchFrame()
    {
        if (Frame is null) return;
        // Each handler is invoked on its own, so one throwing subscriber does not stop the rest.
        foreach (Action handler in Frame.GetInvocationList())
        {
            try { handler(); }
            catch (Exception exception) { Instance.Log.LogWarning($"CombatMeter frame callback failed: {exception.Message}"); }
        }
    }

    internal static void DispatchInput(InputActionSystem system)
    {
        try { Input?.Invoke(system); }
        catch (Exception exception) { Instance.Log.LogDebug($"CombatMeter input context unavailable: {exception.Message}"); }
    }

    /// <summary>
    /// With several subscribers, the last one's return value is used; with none, the result is
    /// null.
    /// </summary>
    internal static float? CaptureBefore(StatChangeEvent change) => BeforeHealth?.Invoke(change);
    internal static void CaptureAfter(StatChangeEvent change, float? before) => AfterHealth?.Invoke(change, before);

    public override bool Unload() => false;
}

public sealed class RuntimeBehaviour : MonoBehaviour
{
    public RuntimeBehaviour(System.IntPtr pointer) : base(pointer) { }
    public void Update() => RuntimeHost.DispatchFrame();
}
