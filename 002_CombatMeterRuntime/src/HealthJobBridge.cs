/*
 * Swaps the stat-change job's Burst function pointer for a managed bridge that counts executions
 * and runs the job's plain lambda body in its place. Install saves the current delegate as the
 * original and writes the bridge. Restore writes the original back only while the bridge is still
 * installed. Repeated Install calls leave an installed bridge untouched, so it can run on every
 * system update.
 */
using System;
using System.Reflection;
using Unity.Entities.Internal;

namespace CombatMeter.Runtime;

/// <summary>Observes the server's single continuously scheduled damage job without introducing another system sort point.</summary>
static class HealthJobBridge
{
    static InternalCompilerInterface.JobRunWithoutJobSystemDelegate? _original, _bridge;

    internal static long Calls { get; private set; }

    internal static void Install()
    {
        var current = ProjectM.Gameplay.Systems.StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst;
        // Returning when the bridge is already installed keeps _original from being overwritten
        // with the bridge itself, which Restore would otherwise write back.
        if (current is null || (_bridge is not null && current.Pointer == _bridge.Pointer)) return;
        _original = current;
        _bridge ??= (Action<nint>)Run;
        ProjectM.Gameplay.Systems.StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst = _bridge;
        RuntimeHost.Instance.Log.LogInfo("CombatMeter stat-change job bridge installed; native non-Burst damage calculation selected for this job only.");
    }

    static unsafe void Run(nint pointer)
    {
        Calls++;
        if (Calls == 1) RuntimeHost.Instance.Log.LogInfo("CombatMeter stat-change job bridge observed its first execution.");
        (*(ProjectM.Gameplay.Systems.StatChangeSystem.ApplyChanges_Job*)pointer).OriginalLambdaBody();
    }

    internal static void Restore()
    {
        var current = ProjectM.Gameplay.Systems.StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst;
        if (_bridge is not null && _original is not null && current?.Pointer == _bridge.Pointer)
            ProjectM.Gameplay.Systems.StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst = _original;
        _original = _bridge = null;
    }
}
