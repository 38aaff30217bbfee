// Stand-in for TMPro.ShaderUtilities: the face scale that keeps an outlined distance-field glyph inside its padding.
using UnityEngine;

namespace TMPro;

public static class ShaderUtilities
{
    public static void UpdateShaderRatios(Material material)
    {
        // The outline and softness grow outward from the glyph edge; the face shrinks by the same amount.
        var spread = Mathf.Max(0, material.GetFloat("_OutlineWidth")) + Mathf.Max(0, material.GetFloat("_OutlineSoftness"));
        material.SetFloat("_ScaleRatioA", 1 / (1 + spread));
    }
}
