// Stand-in for UnityEngine.ScriptableObject: a named data asset that lives outside any GameObject.
namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
}
