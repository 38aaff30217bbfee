/*
 * Hooks the native health-change method of StatChangeSystem so that RuntimeHost subscribers see
 * each stat change before and after the game applies it. The constructor locates the method's
 * native address and installs the detour. Invoke wraps the original call with the two capture
 * callbacks, and Dispose removes the hook.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using ProjectM;
using ProjectM.Gameplay.Systems;

namespace CombatMeter.Runtime;

/// <summary>Native x64 detour of V Rising's health mutator; reports each stat change before and after it is applied.</summary>
sealed class NativeHealthDetour : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ApplyHealth(nint input, ulong changeEntity, nint change, nint commands, double time, nint balance, nint debug, nint method);
    readonly INativeDetour _detour;
    readonly ApplyHealth _original;

    internal NativeHealthDetour()
    {
        if (!OperatingSystem.IsWindows() || IntPtr.Size != 8) throw new PlatformNotSupportedException("CombatMeter native health capture currently requires Windows x64.");
        // Running the class constructor first fills the static method-info fields that are read
        // next. Single throws if no field matches or several do.
        RuntimeHelpers.RunClassConstructor(typeof(StatChangeSystem).TypeHandle);
        var method = typeof(StatChangeSystem).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(x => x.Name.StartsWith("NativeMethodInfoPtr_ApplyHealthChangeToEntity_", StringComparison.Ordinal));
        var methodInfo = Marshal.ReadIntPtr((nint)method.GetValue(null)!);
        if (methodInfo == IntPtr.Zero) throw new InvalidOperationException("Native health method pointer is unavailable.");
        _detour = INativeDetour.CreateAndApply(methodInfo, Invoke, out _original);
    }

    unsafe void Invoke(nint input, ulong changeEntity, nint changePointer, nint commands, double time, nint balance, nint debug, nint method)
    {
        // The event is copied before the original runs, and callback exceptions are only logged,
        // so the game's call always proceeds. before stays null when capture fails.
        var change = Unsafe.Read<StatChangeEvent>((void*)changePointer);
        float? before = null;
        try { before = RuntimeHost.CaptureBefore(change); }
        catch (Exception exception) { RuntimeHost.Instance.Log.LogWarning($"CombatMeter health capture failed: {exception.Message}"); }
        _original(input, changeEntity, changePointer, commands, time, balance, debug, method);
        try { RuntimeHost.CaptureAfter(change, before); }
        catch (Exception exception) { RuntimeHost.Instance.Log.LogWarning($"CombatMeter resolved damage capture failed: {exception.Message}"); }
    }

    public void Dispose() => _detour.Dispose();
}
