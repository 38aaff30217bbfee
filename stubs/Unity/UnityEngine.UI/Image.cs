// Stand-in for UnityEngine.UI.Image: a sprite graphic with its draw settings.
using UnityEngine;

namespace UnityEngine.UI;

public class Image : MaskableGraphic
{
    public enum Type { Sliced = 1 }

    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public bool fillCenter { get; set; } = true;
    public float pixelsPerUnitMultiplier { get; set; } = 1;
}
