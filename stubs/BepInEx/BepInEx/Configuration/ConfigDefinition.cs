// Stand-in for BepInEx.Configuration.ConfigDefinition: the section and key that name one setting.
namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>
    /// Nothing is checked here; BepInEx throws on null, or on characters such as '=' or newlines.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition? other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => $"{Section}.{Key}";
}
