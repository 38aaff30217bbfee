// Stand-in for UnityEngine.Shader: a named shader and the properties it declares (no compilation).
namespace UnityEngine;

public sealed class Shader : Object
{
    internal readonly HashSet<string> Properties;

    /// <summary>Host side: declares a shader by name and property names.</summary>
    public Shader(string name, params string[] properties)
    {
        this.name = name;
        Properties = new(properties, StringComparer.Ordinal);
    }
}
