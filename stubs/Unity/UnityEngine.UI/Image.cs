// Stand-in for UnityEngine.UI.Image: a sprite graphic with its draw settings.
using UnityEngine;

namespace UnityEngine.UI;

public class Image : MaskableGraphic
{
    public enum Type { Simple, Sliced, Tiled, Filled }

    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public bool fillCenter { get; set; } = true;
    public float fillAmount { get; set; } = 1;
    public float pixelsPerUnitMultiplier { get; set; } = 1;
}
