/*
 * Plugin entry point that creates the client runtime and attaches it to the runtime host's
 * per-frame and input events, then detaches and disposes it on unload.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CombatMeter.Runtime;
using ProjectM;

namespace CombatMeter.Client;

[BepInPlugin("io.combatmeter.client", "CombatMeter Client", "0.2.1")]
[BepInProcess("VRising.exe")]
[BepInDependency("io.combatmeter.runtime", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    internal static Plugin Instance = null!;
    internal static ClientRuntime Runtime = null!;

    public override void Load()
    {
        Instance = this;
        Runtime = new(this);
        // `Runtime` is assigned before the handlers are attached, so the events never see it null.
        RuntimeHost.Frame += Runtime.Update;
        RuntimeHost.Input += Runtime.SynchronizeInput;
        Log.LogInfo("CombatMeter client loaded; native HUD will attach after entering a world.");
    }

    public override bool Unload()
    {
        // The local copy allows the static field to be cleared before `Dispose` runs, and a second
        // unload finds null and skips.
        var runtime = Runtime;
        if (runtime != null)
        {
            RuntimeHost.Frame -= runtime.Update;
            RuntimeHost.Input -= runtime.SynchronizeInput;
            Runtime = null!;
            runtime.Dispose();
        }
        Log.LogInfo("CombatMeter client unloaded; HUD, input and packet handlers released.");
        return true;
    }
}
