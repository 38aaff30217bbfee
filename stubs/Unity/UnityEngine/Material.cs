// Stand-in for UnityEngine.Material: a shader with property values and keywords.
namespace UnityEngine;

public sealed class Material : Object
{
    private readonly Dictionary<string, float> _floats;
    private readonly Dictionary<string, Color> _colors;
    private readonly HashSet<string> _keywords;

    public Material(Shader shader)
    {
        this.shader = shader;
        _floats = [];
        _colors = [];
        _keywords = [];
    }

    /// <summary>Copies the source's shader, values and keywords.</summary>
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        _floats = new(source._floats);
        _colors = new(source._colors);
        _keywords = new(source._keywords);
    }

    public Shader shader { get; set; }

    public bool HasProperty(string name) => shader.Properties.Contains(name);
    public float GetFloat(string name) => _floats.GetValueOrDefault(name);
    public void SetFloat(string name, float value) { if (HasProperty(name)) _floats[name] = value; }
    public void SetColor(string name, Color value) { if (HasProperty(name)) _colors[name] = value; }
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
}
