// Stand-in for BepInEx.Configuration.AcceptableValueBase: a rule that keeps a setting's value acceptable.
namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    /// <summary>Returns the value when it is acceptable, else the nearest acceptable value.</summary>
    public abstract object Clamp(object value);
}
