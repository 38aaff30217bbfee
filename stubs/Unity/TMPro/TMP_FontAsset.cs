// Stand-in for TMPro.TMP_FontAsset: a font with its default material.
using UnityEngine;

namespace TMPro;

public sealed class TMP_FontAsset : UnityEngine.Object
{
    public Material material { get; set; }
}
