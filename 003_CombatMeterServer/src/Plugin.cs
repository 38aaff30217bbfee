/*
 * Serves as the BepInEx entry point for the dedicated server. Load keeps one ServerRuntime in a
 * static field and hooks its frame and health callbacks to RuntimeHost. Unload unhooks them first
 * and clears the static field, so no callback reaches a runtime that is shutting down. It then
 * tells clients and disposes the runtime.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CombatMeter.Runtime;

namespace CombatMeter.Server;

[BepInPlugin("io.combatmeter.server", "CombatMeter Server", "0.2.1")]
[BepInProcess("VRisingServer.exe")]
[BepInDependency("io.combatmeter.runtime", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    internal static Plugin? Instance;
    internal static ServerRuntime? Runtime;
    public override void Load()
    {
        Instance = this;
        Runtime = new ServerRuntime(this);
        RuntimeHost.Frame += Runtime.Tick;
        RuntimeHost.BeforeHealth += Runtime.BeforeHealth;
        RuntimeHost.AfterHealth += Runtime.AfterHealth;
        Log.LogInfo("CombatMeter server loaded; native damage callbacks attached to persistent runtime.");
    }

    public override bool Unload()
    {
        var runtime = Runtime;
        if (runtime is not null)
        {
            RuntimeHost.Frame -= runtime.Tick;
            RuntimeHost.BeforeHealth -= runtime.BeforeHealth;
            RuntimeHost.AfterHealth -= runtime.AfterHealth;
            Runtime = null;
            runtime.NotifyReload();
            runtime.Dispose();
        }
        Log.LogInfo("CombatMeter server unloaded; collector callbacks and packet handlers released.");
        return true;
    }
}
