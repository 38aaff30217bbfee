// Stand-in for UnityEngine.Object: instance ids, names, destruction (a destroyed object compares equal to null), cloning and lookup.
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    private int _id = Interlocked.Increment(ref s_nextId);
    private string _name = "";
    internal bool m_Destroyed;

    public Object() { }
    public Object(IntPtr pointer) { }

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public int GetInstanceID() => _id;

    /// <summary>IL2CPP habit: a checked reference cast.</summary>
    public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");

    public static void Destroy(Object obj)
    {
        if (obj is null || obj.m_Destroyed) return;
        // Destroys at once, so the object tests as null straight away; Unity waits until the
        // current Update loop ends.
        obj.OnDestroyed();
    }

    internal virtual void OnDestroyed() => m_Destroyed = true;

    /// <summary>
    /// Empty here; Unity moves the object into a scene that survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T FindObjectOfType<T>() where T : Object =>
        GameObject.s_All.Where(x => x.activeInHierarchy).SelectMany(x => x.GetComponents<T>()).FirstOrDefault();

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var clone = Instantiate(original);
        (clone as GameObject ?? (clone as Component)?.gameObject)?.transform.SetParent(parent, worldPositionStays);
        return clone;
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        // Other objects get a shallow field copy with a new id, so a material's value tables stay
        // shared with the source; Unity's copy is independent.
        if (original is not (GameObject or Component)) return (T)original.CopyForClone();
        var source = original as GameObject ?? ((Component)(object)original).gameObject;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var root = source.CloneTree(map);
        // References between the cloned objects point at their clones, as they do after Unity's copy.
        foreach (var component in map.Values.OfType<Component>())
            for (var type = component.GetType(); type != typeof(Object); type = type.BaseType!)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var held = field.GetValue(component);
                    if (held is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(component, mapped);
                    // Each copy holds its own lists, as each of Unity's copies gets its own serialized lists.
                    else if (held?.GetType() is { IsGenericType: true } list && list.GetGenericTypeDefinition() == typeof(List<>)) field.SetValue(component, Activator.CreateInstance(list, held));
                }
        return original is GameObject ? (T)(Object)root : (T)map[original];
    }

    internal Object CopyForClone()
    {
        var copy = (Object)MemberwiseClone();
        copy.ResetIdentity();
        return copy;
    }

    private void ResetIdentity() => _id = Interlocked.Increment(ref s_nextId);

    public static bool operator ==(Object? x, Object? y)
    {
        bool xNull = x is null || x.m_Destroyed, yNull = y is null || y.m_Destroyed;
        return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
    }

    public static bool operator !=(Object? x, Object? y) => !(x == y);
    public static implicit operator bool(Object? exists) => exists is not null && !exists.m_Destroyed;
    public override bool Equals(object? other) => other is Object o ? this == o : other is null && m_Destroyed;
    public override int GetHashCode() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";
}
