// Stand-in for the prefab asset lookup: finds the converted asset record that the host registered for a prefab.
using Stunlock.Core;
using Unity.Collections;

namespace ProjectM;

public static class PrefabLookupUtility
{
    private static readonly Dictionary<PrefabGUID, ConvertedAssetData> s_Assets = new();

    /// <summary>Host side: records the asset a prefab was converted from.</summary>
    public static void Register(PrefabGUID prefab, string assetName) => s_Assets[prefab] = new ConvertedAssetData { AssetName = new FixedString128Bytes(assetName) };

    public static bool TryGetConvertedAssetDataForPrefab(PrefabGUID prefab, ref ConvertedAssetData data)
    {
        if (!s_Assets.TryGetValue(prefab, out var found)) return false;
        data = found;
        return true;
    }
}
