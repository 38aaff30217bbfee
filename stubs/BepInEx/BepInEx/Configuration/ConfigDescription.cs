// Stand-in for BepInEx.Configuration.ConfigDescription: a setting's help text and the values it accepts.
namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
}
