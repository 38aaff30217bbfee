// Stand-in for ProjectM's PrefabCollectionSystem: the server's catalog of prefab names and its root prefabs.
using Stunlock.Core;
using Unity.Entities;

namespace ProjectM;

public class PrefabCollectionSystem : SystemBase
{
    public readonly Dictionary<string, PrefabGUID> SpawnableNameToPrefabGuidDictionary = new();
    public RootPrefabCollection RootPrefabs;

    /// <summary>The prefabs the game itself refers to by role.</summary>
    public struct RootPrefabCollection
    {
        public PrefabGUID ContestObserverBuffPrefabGuid;
    }
}
