// Stand-in for UnityEngine.UI.Graphic: a UI element's colour, material and raycast flag (no drawing).
using UnityEngine;

namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public virtual Material material { get; set; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}
