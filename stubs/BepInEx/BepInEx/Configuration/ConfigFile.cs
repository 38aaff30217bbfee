// Stand-in for BepInEx.Configuration.ConfigFile: settings kept in memory and in a sectioned "key = value" text file.
namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    // Values read from the file for settings that no plug-in has bound yet.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private bool _loading;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        _loading = true;
        try { if (_orphans.Remove(definition, out var stored)) entry.SetSerializedValue(stored); }
        finally { _loading = false; }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged()
    {
        if (!_loading && SaveOnConfigSet) Save();
    }

    public void Reload()
    {
        _loading = true;
        try
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line[..split].Trim());
                var value = line[(split + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Writes each description after '# ' and then key = value; BepInEx also writes each setting's
    /// type and default value, and marks descriptions with '##'.
    /// </summary>
    public void Save()
    {
        var lines = new List<string>();
        var values = _entries.Values.Select(x => (x.Definition, Text: x.GetSerializedValue(), x.Description.Description))
            .Concat(_orphans.Select(x => (Definition: x.Key, Text: x.Value, Description: "")));
        foreach (var section in values.GroupBy(x => x.Definition.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{section.Key}]");
            foreach (var (definition, text, description) in section.OrderBy(x => x.Definition.Key, StringComparer.Ordinal))
            {
                lines.Add("");
                if (description.Length > 0) lines.Add("# " + description.Replace("\n", "\n# "));
                lines.Add($"{definition.Key} = {text}");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllLines(ConfigFilePath, lines);
    }
}
