// Stand-in for Il2CppInterop's ClassInjector: records the managed types registered with the IL2CPP runtime.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> s_Registered = [];

    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        lock (s_Registered) s_Registered.Add(typeof(T));
    }

    public static bool IsTypeRegisteredInIl2Cpp(Type type)
    {
        lock (s_Registered) return s_Registered.Contains(type);
    }
}
