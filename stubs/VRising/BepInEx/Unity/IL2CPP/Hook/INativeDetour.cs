// Stand-in for BepInEx's native detour interface; no native code exists to hook here, so creating one fails.
namespace BepInEx.Unity.IL2CPP.Hook;

public interface INativeDetour : IDisposable
{
    static INativeDetour CreateAndApply<T>(nint from, T to, out T original) where T : Delegate =>
        throw new PlatformNotSupportedException("The stand-in has no native methods to detour.");
}
