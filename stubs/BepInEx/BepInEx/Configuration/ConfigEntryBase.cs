// Stand-in for BepInEx.Configuration.ConfigEntryBase: one setting of a config file, typed at run time.
using System.ComponentModel;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? new ConfigDescription("");
        DefaultValue = ClampValue(defaultValue);
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    public string GetSerializedValue() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue) ?? "";

    /// <summary>A text that does not convert leaves the value as it was.</summary>
    public void SetSerializedValue(string value)
    {
        // BepInEx converts through its own TOML converter and logs a warning when parsing fails;
        // this stub uses TypeDescriptor and fails silently.
        try { BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value.Trim())!; }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException) { }
    }
}
