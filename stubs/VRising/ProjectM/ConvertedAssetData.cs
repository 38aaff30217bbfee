// Stand-in for the converted asset record of a prefab: the asset's name.
using Unity.Collections;

namespace ProjectM;

public struct ConvertedAssetData
{
    public FixedString128Bytes AssetName;
}
