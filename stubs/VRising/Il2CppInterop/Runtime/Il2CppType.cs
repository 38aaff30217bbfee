// Stand-in for Il2CppInterop's Il2CppType: the runtime type object of a managed type.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Type Of<T>() => typeof(T);
}
