// Stand-in for the game's managed data registry: data objects of each kind, keyed by prefab.
using Stunlock.Core;

namespace ProjectM;

public sealed class ManagedDataRegistry
{
    private readonly Dictionary<(Type Kind, PrefabGUID Prefab), object> _data = [];

    /// <summary>Host side: registers the data of one kind for a prefab.</summary>
    public void Register<T>(PrefabGUID prefab, T data) where T : class => _data[(typeof(T), prefab)] = data;

    public bool TryGetWithoutLogging<T>(PrefabGUID prefab, out T data) where T : class
    {
        data = _data.TryGetValue((typeof(T), prefab), out var found) ? (T)found : null!;
        return data is not null;
    }
}
