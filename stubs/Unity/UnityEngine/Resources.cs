// Stand-in for UnityEngine.Resources: the engine's built-in assets by name, one instance each.
namespace UnityEngine;

public static class Resources
{
    private static readonly Dictionary<(Type, string), Object> s_builtin = [];

    public static T GetBuiltinResource<T>(string path) where T : Object, new()
    {
        if (!s_builtin.TryGetValue((typeof(T), path), out var asset) || !asset)
            s_builtin[(typeof(T), path)] = asset = new T { name = Path.GetFileNameWithoutExtension(path) };
        return (T)asset;
    }
}
