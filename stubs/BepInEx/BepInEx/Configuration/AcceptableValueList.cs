// Stand-in for BepInEx.Configuration.AcceptableValueList: a setting limited to listed values.
namespace BepInEx.Configuration;

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues is null || acceptableValues.Length == 0) throw new ArgumentException("At least one value is needed.", nameof(acceptableValues));
        AcceptableValues = acceptableValues;
    }

    public T[] AcceptableValues { get; }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T item && AcceptableValues.Any(x => x.Equals(item));
}
