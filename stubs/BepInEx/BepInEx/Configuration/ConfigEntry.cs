// Stand-in for BepInEx.Configuration.ConfigEntry: a typed setting; setting its value saves the file.
namespace BepInEx.Configuration;

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        : base(configFile, definition, typeof(T), defaultValue!, description) => _value = (T)DefaultValue;

    public event EventHandler? SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            var clamped = (T)ClampValue(value!);
            if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
            _value = clamped;
            // Raised with empty arguments; BepInEx passes SettingChangedEventArgs naming the
            // changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue { get => Value!; set => Value = (T)value; }
}
